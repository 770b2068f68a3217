using UnityEngine;

//Three(Optional) Field Names
/// <summary>
/// TFN <para></para>
/// By default we want set values to be resolve to false.
/// <para></para>
/// But in some cases you may prefer resolving values to true by default.
/// <para></para>
/// i.e. When a response condition has not been set but is checked.
/// <para></para>
/// See the extension method in the
/// <para></para>
/// TFNMethods class below.
/// </summary>
public enum TFN
{
    /// <summary>
    /// True
    /// </summary>
    T = 1,
    /// <summary>
    /// False
    /// </summary>
    F = 0,
    /// <summary>
    /// Not Specified
    /// </summary>
    Nil = 2
}
/// <summary>
/// Extension method for TFN class above.
/// </summary>
public static class TFNMethods
{
    /// <summary>
    /// Resolves the TFN to true or false.
    /// </summary>
    /// <param name="tfn">The value assigned in the Inspector</param>
    /// <param name="fDefault">Value to resolve Nil to.</param>
    /// <returns>The resolved value.</returns>
    public static bool Resolve( this TFN tfn, bool fDefault )
    {
        // Nil is the only value that falls back to fDefault.
        if( tfn == TFN.Nil )
            return fDefault;
        if( tfn == TFN.F )
            return false;
        // Reached for T and also for any cast number outside the enum, such as 5, so unknown
        // values resolve to true.
        return true;
    }
}
