/*
 * Represents a string slice as a backing string plus a start offset and a length, so Substring,
 * Trim and Split return new views over the same backing string instead of building new strings.
 * Constructors clamp the range into the backing string, and most members turn slice positions into
 * backing positions by adding m_iCh0. Equality, hashing and Compare look only at the slice's
 * characters, and the hash is cached in m_gHash once computed. Replace, ToUpper, ToLower and
 * StrAssemble build new strings, which convert back implicitly. A null backing string is a
 * separate null state that Compare orders before every non-null value.
 */
using UnityEngine;
using System.Collections.Generic;
public struct speedstr : System.IEquatable<speedstr> {
// Immutable
private string m_str;
/// <summary>
/// Start offset of the slice inside m_str; every slice-relative index is added to this before m_str
/// is read.
/// </summary>
private int m_iCh0;
/// <summary>
/// Slice length in characters; it is zero for a null backing string.
/// </summary>
private int m_cCh;
/// <summary>
/// Cached hash; zero means not computed yet, so a slice whose hash really is zero is rehashed on
/// each call.
/// </summary>
private int m_gHash;

// Ctor
public speedstr(string str) {
    m_str = str;
    m_iCh0 = 0;
    m_cCh = str != null ? str.Length : 0;
    m_gHash = 0;
}
/// <summary>
/// iCh0 and cCh are positions in the backing string, not in any slice; out-of-range values are
/// clamped rather than rejected, e.g. "hello" with iCh0 7 and cCh 3 gives iCh0 5 and cCh 0, an
/// empty slice at the end.
/// </summary>
public speedstr(string str, int iCh0, int cCh) {
    m_str = str;
    if (str == null) {
        m_iCh0 = 0;
        m_cCh = 0;
        m_gHash = 0;
        return;
    }
    if (iCh0 < 0 || iCh0 > m_str.Length) {
        iCh0 = iCh0 < 0 ? 0 : m_str.Length;
    }
    if (cCh < 0 || cCh > m_str.Length - iCh0) {
        cCh = cCh < 0 ? 0 : (m_str.Length - iCh0);
    }
    m_iCh0 = iCh0;
    m_cCh = cCh;
    m_gHash = 0;
}

// Implicit conversions to string
public static implicit operator string(speedstr sstr) { return sstr.ToString(); }
/// <summary>
/// Wraps the whole string by storing its reference; a null string yields the null-backed state.
/// </summary>
public static implicit operator speedstr(string str) { return new speedstr(str); }

// Equality operators
public static bool operator ==(speedstr sstr, string str) { return sstr.Equals((speedstr)str); }
public static bool operator !=(speedstr sstr, string str) { return !sstr.Equals((speedstr)str); }
public static bool operator ==(string str, speedstr sstr) { return sstr.Equals((speedstr)str); }
public static bool operator !=(string str, speedstr sstr) { return !sstr.Equals((speedstr)str); }
public static bool operator ==(speedstr sstr, speedstr str) { return sstr.Equals(str); }
public static bool operator !=(speedstr sstr, speedstr str) { return !sstr.Equals(str); }

// Index
public char this[int i] { get { return m_str[m_iCh0 + i]; } }

// Concatenation
public static string StrAssemble(speedstr strA, speedstr strB) {
    // When one operand is null or empty, the other is returned converted to string, so the result
    // is null when the remaining operand is null-backed.
    if (IsNullOrEmpty(strA)) return strB;
    if (IsNullOrEmpty(strB)) return strA;
    int cChStrA = strA.Length;
    int cChStrB = strB.Length;
    // Copies both slices through the indexer into one buffer, with strB starting at offset
    // cChStrA, e.g. "ab" + "cde" fills indexes 0–1, then 2–4.
    char[] rg = new char[cChStrA + cChStrB];
    for (int i = 0; i < strA.Length; i++) {
        rg[i] = strA[i];
    }
    for (int i = 0; i < strB.Length; i++) {
        rg[cChStrA + i] = strB[i];
    }
    return new string(rg);
}
/// <summary>
/// Drops null or empty operands first and falls back to the two-operand overload, so the three-way
/// copy below only runs when all three have characters.
/// </summary>
public static string StrAssemble(speedstr strA, speedstr strB, speedstr strC) {
    bool fIsNullOrEmptyStrA = IsNullOrEmpty(strA);
    bool fIsNullOrEmptyStrB = IsNullOrEmpty(strB);
    bool fIsNullOrEmptyStrC = IsNullOrEmpty(strC);
    if (fIsNullOrEmptyStrA) {
        if (fIsNullOrEmptyStrB) return strC;
        if (fIsNullOrEmptyStrC) return strB;
        return StrAssemble(strB, strC);
    }
    if (fIsNullOrEmptyStrB) {
        if (fIsNullOrEmptyStrC) return strA;
        return StrAssemble(strA, strC);
    }
    if (fIsNullOrEmptyStrC) {
        return StrAssemble(strA, strB);
    }
    int cChStrA = strA.Length;
    int cChStrB = strB.Length;
    int cChStrC = strC.Length;
    char[] rg = new char[cChStrA + cChStrB + cChStrC];
    for (int i = 0; i < strA.Length; i++) {
        rg[i] = strA[i];
    }
    for (int i = 0; i < strB.Length; i++) {
        rg[cChStrA + i] = strB[i];
    }
    for (int i = 0; i < strC.Length; i++) {
        rg[cChStrA + cChStrB + i] = strC[i];
    }
    return new string(rg);
}

// Equality
public override bool Equals(object obj) {
    if (obj == null) return false;
    // Matches a boxed speedstr; any other object must be a string, which is compared over its
    // whole length.
    if (typeof(speedstr).IsAssignableFrom(obj.GetType())) {
        return Equals((speedstr)obj);
    }

    string str = obj as string;
    return str != null && CompareInternal(m_str, m_iCh0, m_cCh, str, 0, str.Length) == 0;
}
/// <summary>
/// Ordinal comparison of two ranges: returns the difference of the first differing UTF-16 units, or
/// the length difference when one is a prefix, e.g. "ab" vs "abc" gives 2 - 3 = -1.
/// </summary>
private static int CompareInternal(string strLeft, int iCh0Left, int cChLeft, string strRight, int iCh0Right, int cChRight) {
    int cChMin = cChLeft < cChRight ? cChLeft : cChRight;
    for (int i = 0; i < cChMin; i++) {
        int chDiff = strLeft[iCh0Left + i] - strRight[iCh0Right + i];
        if (chDiff != 0) return chDiff;
    }
    return cChLeft - cChRight;
}
private static int CompareInternalIgnoreCase(string strLeft, int iCh0Left, int cChLeft, string strRight, int iCh0Right, int cChRight) {
    int cChMin = cChLeft < cChRight ? cChLeft : cChRight;
    for (int i = 0; i < cChMin; i++) {
        // Each character goes through char.ToUpper, which uses the current culture, before
        // subtracting.
        char chLeft = System.Char.ToUpper(strLeft[iCh0Left + i]);
        char chRight = System.Char.ToUpper(strRight[iCh0Right + i]);
        int chDiff = chLeft - chRight;
        if (chDiff != 0) return chDiff;
    }
    return cChLeft - cChRight;
}

public bool Equals(speedstr sstr) {
    // A length mismatch settles it early, and an equal start on the same backing reference means
    // the same characters without a scan. A null backing and an empty slice both have length 0, so
    // they compare equal here.
    if (m_cCh != sstr.m_cCh) return false;
    if (m_iCh0 == sstr.m_iCh0 && (object)m_str == (object)sstr.m_str) return true;

    return CompareInternal(m_str, m_iCh0, m_cCh, sstr.m_str, sstr.m_iCh0, sstr.m_cCh) == 0;
}

// Hechsherize
public override int GetHashCode() {
    // Null-backed and empty slices all hash to 0, in line with Equals treating them as equal.
    if (m_str == null || m_cCh <= 0) return 0;
    if (m_gHash != 0) return m_gHash;

    unchecked {
        int iHash = 5831; int jHash = 5831; int i;
        // Walks the characters in pairs: odd slice positions feed iHash and even ones feed jHash,
        // e.g. "abc" mixes 'b' into iHash and 'a' into jHash, then the odd length adds 'c' to
        // iHash below. Each step is hash*33 XOR char, and unchecked lets the arithmetic wrap.
        for (i = 1; i < m_cCh; i += 2) {
            iHash = ((iHash << 5) + iHash) ^ m_str[m_iCh0 + i];
            jHash = ((jHash << 5) + jHash) ^ m_str[m_iCh0 + i - 1];
        }
        if (m_cCh % 2 != 0) iHash = ((iHash << 5) + iHash) ^ m_str[m_iCh0 + m_cCh - 1];
        m_gHash = iHash + (jHash * 1566083941);
        return m_gHash;
    }
}

// Substring
public speedstr Substring(int iCh0, int cCh) {
    // iCh0 is relative to this slice; a start past Length returns a null-backed value rather than
    // throwing.
    if (m_str == null) return (speedstr)(string)null;
    if (iCh0 < 0 || iCh0 > m_cCh) return (speedstr)(string)null;

    // A non-positive count gives an empty slice at that position, and larger counts are clamped to
    // the slice end, e.g. on "world" Substring(1, 10) yields "orld" over the same backing string.
    if (cCh <= 0) return new speedstr(this.m_str, this.m_iCh0 + iCh0, 0);
    if (cCh > m_cCh - iCh0) cCh = m_cCh - iCh0;

    return new speedstr(this.m_str, this.m_iCh0 + iCh0, cCh);
}
public speedstr Substring(int iCh0) {
    // The count passed on can exceed what remains, but the two-argument overload clamps it to
    // Length - iCh0.
    return Substring(iCh0, m_iCh0 + m_cCh - iCh0);
}

// Split
public speedstr[] Split(char ch) {
    if (m_str == null) return new speedstr[0];

    speedstr[] aStrOut;
    return FTrySplit(ch, out aStrOut) ? aStrOut : new speedstr[] { this };
}
public bool FTrySplit(char ch, out speedstr[] aStrOut) {
    if (m_str == null) {
        aStrOut = null;
        return false;
    }

    // Separators are counted first, so the result array is allocated once at its exact size: n
    // separators give n + 1 parts.
    int cStrOut = 1;    

    for (int i = 0; i < m_cCh; i++) {
        if (m_str[m_iCh0 + i] == ch) cStrOut++;
    }

    // With no separator there is no array; Split then returns a one-element array holding this
    // slice.
    if (cStrOut == 1) {
        aStrOut = null;
        return false;
    }
    aStrOut = new speedstr[cStrOut];

    int iStrOut = 0;        
    int iCh0Begin = 0;

    // Each separator closes the part that began after the previous one, so adjacent separators
    // yield empty parts, e.g. "a,,b" gives "a", "", "b".
    for (int i = 0; i < m_cCh; i++) {
        if (m_str[m_iCh0 + i] == ch) {
            aStrOut[iStrOut] = Substring(iCh0Begin, i - iCh0Begin);
            iStrOut++;
            iCh0Begin = i+1;
        }
    }
    // The text after the last separator becomes the final part, which is empty when the slice ends
    // with the separator.
    aStrOut[aStrOut.Length-1] = Substring(iCh0Begin);

    return true;
}

// Trim
public speedstr Trim() {
    if (m_str == null) return this;

    // Works in backing-string positions, which is why the result is built with the constructor
    // instead of Substring.
    int iCh0Begin = m_iCh0, iCh0End = m_iCh0 + m_cCh;
    while (iCh0Begin < iCh0End && char.IsWhiteSpace(m_str[iCh0Begin])) { iCh0Begin++; }
    while (iCh0End > iCh0Begin && char.IsWhiteSpace(m_str[iCh0End - 1])) { iCh0End--; }

    int cCh = iCh0End - iCh0Begin;
    // When nothing was trimmed, this slice is returned unchanged.
    if (iCh0Begin == m_iCh0 && cCh == m_cCh) return this;
    return new speedstr(m_str, iCh0Begin, cCh);
}

// Replace
public speedstr Replace(string strA, string strB) {
    if (speedstr.IsNullOrEmpty(this)) return this;
    if (string.IsNullOrEmpty(strA)) return this;

    // Searches only inside the slice, and the first match decides whether any new string is built
    // at all.
    int iCh0Next = m_str.IndexOf(strA, m_iCh0, m_cCh);
    if (iCh0Next < 0) return this;
    // Seeds the output with the text before the first match plus strB; a null strB acts as
    // deletion.
    string strOut = m_iCh0 < iCh0Next ? (m_str.Substring(m_iCh0, iCh0Next - m_iCh0) + strB) : (strB != null ? strB : "");

    // Each round appends the gap between matches and one strB, and matches never overlap because
    // searching resumes after strA's end. E.g. "a-b-c" with "-" to "+" gives "a+", then "b+", then
    // the tail "c".
    while (true) {
        int iCh0Cur = iCh0Next + strA.Length;
        iCh0Next = m_str.IndexOf(strA, iCh0Cur, (m_iCh0 + m_cCh) - iCh0Cur);
        if (iCh0Next < 0) {
            // No text is left after the last match, so there is nothing more to append.
            if (iCh0Cur >= m_iCh0 + m_cCh) break;
            strOut += m_str.Substring(iCh0Cur, (m_iCh0 + m_cCh) - iCh0Cur);
            break;
        }

        if (iCh0Next > iCh0Cur) strOut += m_str.Substring(iCh0Cur, iCh0Next - iCh0Cur);
        if (strB != null) strOut += strB;
    }

    // The built string converts back through the implicit operator into a new full-length slice.
    return strOut;
}

// To char array
public char[] ToCharArray() {
    // Empty slices give null, not an empty array; ToUpper and ToLower check for this before
    // calling.
    if (m_str == null || m_cCh <= 0) return null;
    return m_str.ToCharArray(m_iCh0, m_cCh);
}
// To upper
public speedstr ToUpper() {
    if (m_str == null || m_cCh <= 0) return this;

    // Maps each UTF-16 unit with char.ToUpper under the current culture, and the result is a new
    // string with its own backing.
    char[] rgCh = ToCharArray();
    for (int i = 0; i < m_cCh; i++) {
        rgCh[i] = char.ToUpper(rgCh[i]);
    }

    return new string(rgCh);
}
// To lower
public speedstr ToLower() {
    if (m_str == null || m_cCh <= 0) return this;

    // Same steps as ToUpper, using char.ToLower.
    char[] rgCh = ToCharArray();
    for (int i = 0; i < m_cCh; i++) {
        rgCh[i] = char.ToLower(rgCh[i]);
    }

    return new string(rgCh);
}

// Maps a backing-string position to a slice position, keeping -1 for not found.
private int SliceIndex(int iCh) { return iCh < 0 ? -1 : iCh - m_iCh0; }

// Indexof
public int IndexOf(char ch) {
    if (m_str == null) return -1;

    return SliceIndex(m_str.IndexOf(ch, m_iCh0, m_cCh));
}
/// <summary>
/// iCh0 is slice-relative, and the search covers the rest of the slice, m_cCh - iCh0 characters.
/// </summary>
public int IndexOf(char ch, int iCh0) {
    if (m_str == null) return -1;

    return SliceIndex(m_str.IndexOf(ch, m_iCh0 + iCh0, m_cCh - iCh0));
}

// LastIndexOf
public int LastIndexOf(char ch) {
    if (m_str == null || m_cCh == 0) return -1;

    // Starts at the last slice character and scans back over the whole slice.
    return SliceIndex(m_str.LastIndexOf(ch, m_iCh0 + m_cCh-1, m_cCh));
}
public int LastIndexOf(char ch, int iCh0) {
    if (m_str == null) return -1;

    // Scans backwards from slice position iCh0 to the slice start, covering iCh0 + 1 characters.
    return SliceIndex(m_str.LastIndexOf(ch, m_iCh0 + iCh0, (iCh0 + 1)));
}

// IndexOf string
public int IndexOf(speedstr str) {
    if (m_str == null) return -1;

    // The argument goes through ToString, so a null-backed argument becomes null, which
    // String.IndexOf rejects with ArgumentNullException.
    return SliceIndex(m_str.IndexOf((string)str, m_iCh0, m_cCh));
}
public int IndexOf(speedstr str, int iCh0) {
    if (m_str == null) return -1;

    return SliceIndex(m_str.IndexOf((string)str, m_iCh0 + iCh0, m_cCh - iCh0));
}

// Reflection overrides
public int Length { get { return m_cCh; } }
public bool StartsWith(char ch) {
    if (m_str == null || m_cCh <= 0) return false;
    if (m_str[m_iCh0] == ch) return true;
    return false;
}
/// <summary>
/// Both characters go through char.ToUpper before comparing.
/// </summary>
public bool StartsWithIgnoreCase(char ch) {
    if (m_str == null || m_cCh <= 0) return false;
    if (char.ToUpper(m_str[m_iCh0]) == char.ToUpper(ch)) return true;
    return false;
}
public bool EndsWith(char ch) {
    if (m_str == null || m_cCh <= 0) return false;
    if (m_str[m_iCh0 + m_cCh - 1] == ch) return true;
    return false;
}
/// <summary>
/// An empty prefix matches any non-null slice, and a prefix longer than the slice never matches.
/// </summary>
public bool StartsWith(string str) {
    if (m_str == null || str == null) return false;
    if (str.Length > m_cCh) return false;

    for (int i = 0; i < str.Length; i++) {
        if (m_str[m_iCh0 + i] != str[i]) return false;
    }
    return true;
}
public bool StartsWithIgnoreCase(string str) {
    if (m_str == null || str == null) return false;
    if (str.Length > m_cCh) return false;

    for (int i = 0; i < str.Length; i++) {
        if (char.ToUpper(m_str[m_iCh0 + i]) != char.ToUpper(str[i])) return false;
    }
    return true;
}
/// <summary>
/// The prefix is read through its indexer, so its own offset applies.
/// </summary>
public bool StartsWith(speedstr str) {
    if (m_str == null || str.m_str == null) return false;
    if (str.Length > m_cCh) return false;

    for (int i = 0; i < str.Length; i++) {
        if (m_str[m_iCh0 + i] != str[i]) return false;
    }
    return true;
}
public bool StartsWithIgnoreCase(speedstr str) {
    if (m_str == null || str.m_str == null) return false;
    if (str.Length > m_cCh) return false;

    for (int i = 0; i < str.Length; i++) {
        if (char.ToUpper(m_str[m_iCh0 + i]) != char.ToUpper(str[i])) return false;
    }
    return true;
}

/// <summary>
/// A null backing gives null instead of an empty string.
/// </summary>
public override string ToString() {
    if (m_str == null) return null;

    return m_str.Substring(m_iCh0, m_cCh);
}
// Smarts
public bool TryParseInt(out int n) { return MData.FTryParseInt(this, out n); }
public bool TryParseLong(out long n) { return MData.FTryParseLong(this, out n); }
public bool TryParseFloat(out float g) { return MData.FTryParseFloat(this, out g); }
public bool TryParseDouble(out double g) { return MData.FTryParseDouble(this, out g); }

// Inquering Imp
public static bool IsNullOrEmpty(speedstr sstr) {
    // Zero length counts as empty even when the backing string is not empty.
    if (sstr.m_cCh <= 0) return true;

    return (string.IsNullOrEmpty(sstr.m_str)) ? true : false;
}
/// <summary>
/// Only the backing reference is checked, so a zero-length slice of a real string is not null.
/// </summary>
public static bool IsNull(speedstr str) {
    return (str.m_str == null) ? true : false;
}
// Compare
public static int Compare(speedstr sstrA, speedstr sstrB) {
    // Null sorts before every non-null value, including empty ones, and two nulls are equal.
    if (IsNull(sstrA)) {
        return !IsNull(sstrB) ? -1 : 0;
    }
    if (IsNull(sstrB)) {
        return 1;
    }
    
    return CompareInternal(sstrA.m_str, sstrA.m_iCh0, sstrA.m_cCh, sstrB.m_str, sstrB.m_iCh0, sstrB.m_cCh);
}
public static int CompareIgnoreCase(speedstr sstrA, speedstr sstrB) {
    if (IsNull(sstrA)) {
        return !IsNull(sstrB) ? -1 : 0;
    }
    if (IsNull(sstrB)) {
        return 1;
    }
    return CompareInternalIgnoreCase(sstrA.m_str, sstrA.m_iCh0, sstrA.m_cCh, sstrB.m_str, sstrB.m_iCh0, sstrB.m_cCh);
}

/// <summary>
/// Uses Compare, so unlike Equals it keeps null and empty distinct; both still hash to 0, so equal
/// values always share a hash.
/// </summary>
public class speedstr_equality_comparer : IEqualityComparer<speedstr> {
public bool Equals(speedstr a, speedstr b) { return speedstr.Compare(a, b) == 0; }
public int GetHashCode(speedstr str) { return str.GetHashCode(); }
}
}
