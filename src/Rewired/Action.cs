/*
 * Defines named integer constants for twenty-four controller inputs: face buttons, stick clicks,
 * shoulders, triggers, plus and minus, the four dpad directions, and four directions on each
 * stick. Each constant carries an ActionIdFieldInfo attribute with category Default and a friendly
 * name that repeats the comment above it. Callers use them as plain ints. Because they are const,
 * their values are copied into calling code at compile time, so changing a value needs a rebuild
 * of every user.
 */
namespace Rewired {
    using UnityEngine;
using Rewired.Dev;

    /// <summary>
    /// Values run from 0 to 19 and then from 23 to 26, so no constant here uses 20, 21 or 22. The
    /// dpad members are not numbered in the order they are written: LEFT is 12, DOWN 13, RIGHT 14
    /// and UP 15. Code that steps through the dpad by value therefore meets them in that order.
    /// Each stick group rises left, up, right, down, for example STICKRLEFT 23 through STICKRDOWN
    /// 26. All values are distinct, so each one picks out a single input.
    /// </summary>
    public static class Action {
        
        // A confirm button
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "A confirm button")]
        public const int A = 0;
        
        // B cancel button
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "B cancel button")]
        public const int B = 1;
        
        // X secondary action button
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "X secondary action button")]
        public const int X = 2;
        
        // Y tertiary action button
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Y tertiary action button")]
        public const int Y = 3;
        
        // Left stick click
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Left stick click")]
        public const int STICKL = 4;
        
        // Right stick click
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Right stick click")]
        public const int STICKR = 5;
        
        // Left shoulder
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Left shoulder")]
        public const int L = 6;
        
        // Right shoulder
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Right shoulder")]
        public const int R = 7;
        
        // Left trigger
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Left trigger")]
        public const int ZL = 8;
        
        // Right trigger
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Right trigger")]
        public const int ZR = 9;
        
        // Plus start button
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Plus start button")]
        public const int PLUS = 10;
        
        // Minus back button
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Minus back button")]
        public const int MINUS = 11;
        
        // Left dpad
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Left dpad")]
        public const int LEFT = 12;
        
        // Up dpad
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Up dpad")]
        public const int UP = 15;
        
        // Right dpad
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Right dpad")]
        public const int RIGHT = 14;
        
        // Down dpad
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Down dpad")]
        public const int DOWN = 13;
        
        // Left stick left
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Left stick left")]
        public const int STICKLLEFT = 16;
        
        // Left stick up
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Left stick up")]
        public const int STICKLUP = 17;
        
        // Left stick right
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Left stick right")]
        public const int STICKLRIGHT = 18;
        
        // Left stick down
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Left stick down")]
        public const int STICKLDOWN = 19;
        
        // Right stick left
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Right stick left")]
        public const int STICKRLEFT = 23;
        
        // Right stick up
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Right stick up")]
        public const int STICKRUP = 24;
        
        // Right stick right
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Right stick right")]
        public const int STICKRRIGHT = 25;

        // Right stick down
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Right stick down")]
        public const int STICKRDOWN = 26;
    }
}
