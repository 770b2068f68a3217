using UnityEngine;

/// <summary>
/// Extension methods for TFN (TFN.cs).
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
        if( tfn == TFN.False )
            return false;
        // Reached for T and also for any cast number outside the enum, such as 5, so unknown
        // values resolve to true.
        return true;
    }

    // fTrue wins over fFalse; neither gives Nil.
    public static TFN Create( bool fTrue, bool fFalse )
    {
        return fTrue ? TFN.True : fFalse ? TFN.False : TFN.Nil;
    }
}
