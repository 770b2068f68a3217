/*
 * Fixed list of fourteen sound bank names, kept with their exact spacing, dots and capitalisation.
 */
using UnityEngine;

public static class SoundBankNames
{
    public static readonly string[] names =
    {
        "ambience",
        "bosses",
        "combat",
        "Enemies",
        "Enemy Vo",
        "legacy",
        "Master",
        "Master.strings",
        "Multi-Use",
        "music",
        "shoes",
        "transitions",
        "UI",
        "waa sounds",
    };
}
