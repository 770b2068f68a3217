using UnityEngine;

// Navigation direction
public enum NavDirection {
    /// <summary>
    /// Until and Count bracket the values for loops; None is 0, so a default value means no direction.
    /// </summary>
    Until = -1,
    None,
    Up,
    Left,
    Down,
    Right,
    Count
}

public static class NavDirectionMethods {
    /// <summary>
    /// Up is +y, the same as Unity's Vector2.up; Until, Count and any other value give a zero
    /// vector.
    /// </summary>
    public static Vector2 ToNormal(this NavDirection nav) {
        switch (nav) {
            case NavDirection.Up       : return Vector2.up;
            case NavDirection.Left     : return Vector2.left;
            case NavDirection.Down     : return Vector2.down;
            case NavDirection.Right    : return Vector2.right;
            default                    : return Vector2.zero;
        }
    }
}
