/*
 * Holds screen, camera, draw-order, collider and layer values shared across the scene, most fixed
 * and a few adjustable at runtime. Horizon and walk depth are static state changed only through
 * their setter methods, and walk depth follows the horizon until given a non-negative value. Layer
 * indices, their bit masks and the light bias are filled in once by the static constructor, before
 * any static member is first used.
 */
using UnityEngine;

public class WorldConstants {
    public const float NOMINAL_SCREEN_WIDTH = 1024;
    public const float NOMINAL_SCREEN_HEIGHT = 768;

    public const int DEFAULT_ELEMENT_SHOOTABLE_HEIGHT = 0; // should be zero, it's an override!

    public const int IMPULSE_BOUNDS_THICKNESS = 40;

    public const float DEFAULT_CAMERA_TILT = 12.0f;
    public static float CAMERA_TILT {
        // Without a Waa instance the default tilt of 12 is returned.
        get { return (Waa.instance != null) ? Waa.instance.cameraTilt : DEFAULT_CAMERA_TILT; }
    }

    public const float CAMERA_BASELINE_WIDTH = 512.0f;
    public const float DEFAULT_HORIZON_Z = NOMINAL_SCREEN_HEIGHT * 0.5f; // ie. 384.0

    private static float c_zHorizon = DEFAULT_HORIZON_Z;
    public static void SetHorizonDepth(float z) { c_zHorizon = z; }
    public static float HORIZON_Z {
        get { return c_zHorizon; }
    }

    private static float c_zWalk = -1;
    public static void SetWalkDepth(float z) { c_zWalk = z; }
    public static float WALK_Z {
        // Any negative stored walk depth, including the initial -1, makes this return the current
        // horizon depth.
        get { return (c_zWalk < 0) ? HORIZON_Z : c_zWalk; }
    }

    public const float YZ_TO_WORLD_Z = 1.5f;

    public const float SPRITE_PIXELS_PER_UNIT = 3.0f;
    public const float UI_PIXELS_PER_UNIT = 200.0f;

    public const int WAA_HORIZON_DRAW_ORDER = 800;
    public const int WAA_SHADOW_DRAW_ORDER = 900;
    public const int WAA_LETTERBOX_DRAW_ORDER = 32767; // SHRT_MAX 

    // for letterbox quad
    public const float LETTERBOX_WIDTH = 1024.0f;
    public const float LETTERBOX_HEIGHT = 1024.0f;
    
    // for box colliders
    public const float COLLIDER_WIDTH = 1.0f;
    public const float COLLIDER_EXTEND_FORWARD = 10;
    public const float COLLIDER_EXTEND_BACK = 5;
    public const float SLIDE_AROUND_COLLIDER_WIDTH = 20;

    public const float TRIGGER_EXTRA_WIDTH = 10;

    public static float ELEMENT_SPRITE_Y_OFFSET = -5f;
    public const float POPUP_Y_OFFSET = 150f;

    public static float DEFAULT_PARALLAX_OVERLAP = 0.01f;

    // figure out bits from layers
    public static int COLLIDER_LAYER { get; private set; }
    public static int COLLIDER_LAYER_MASK { get; private set; }
    public static int TRIGGER_LAYER { get; private set; }
    public static int TRIGGER_LAYER_MASK { get; private set; }

    static WorldConstants() {
        COLLIDER_LAYER = LayerMask.NameToLayer("colliders");
        // The mask holds one bit at the layer index, so layer 8 gives 1 << 8 = 256.
        COLLIDER_LAYER_MASK = 1 << COLLIDER_LAYER;
        TRIGGER_LAYER = LayerMask.NameToLayer("trigger_volumes");
        TRIGGER_LAYER_MASK = 1 << TRIGGER_LAYER;

        DEFAULT_LIGHT_ZBIAS = 15f;
    }

    /// <summary>
    /// The private setter leaves the static constructor as the only place that assigns this value.
    /// </summary>
    public static float DEFAULT_LIGHT_ZBIAS { get; private set; }
}
