using System.Runtime.InteropServices;

namespace Torrara;

/// <summary>One stamped camera sample.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct McState
{
    /// <summary>
    /// Sequential layout: the field order and types are the byte layout shared with the other
    /// client. Bits match Proto.McInWorld, McScreenOpen and McDead.
    /// </summary>
    public uint Flags;        // bit0 in_world, bit1 screen_open, bit5 dead
    public double X, Y, Z;    // feet
    public float Yaw, Pitch;  // camera direction
    public float EyeHeight;   // above the feet
    public float Sensitivity;
    public uint TeleportAck;
    public uint GuiScale;
    public ulong FrameCounter;// one per presented frame
    public float Fov;         // effective FOV in degrees, 0 = unknown
    public double EyeX, EyeY, EyeZ;
    public long TickQpc;
    public double PrevX, PrevY, PrevZ;
    public double CurX, CurY, CurZ;
    public float TickEyeO, TickEye;
    public float TickMs;
    public uint CameraMode;
    public float CameraDistance;
}

/// <summary>One game event. Type is a uint, not an enum.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct McEvent
{
    /// <summary>
    /// Compared against Proto's uint constants. Unknown values pass through as plain numbers.
    /// </summary>
    public uint Type;
    public uint FormId;
    public uint Flags;
    public uint Weapon;
    public float A, B, C, D;
}

/// <summary>The event vocabulary this side decodes.</summary>
internal static class Proto
{
    /// <summary>
    /// Bit masks for SkyState.Flags.
    /// </summary>
    public const uint SkyInGame = 1;
    public const uint SkyMenuOpen = 2;
    public const uint SkyLoading = 4;
    /// <summary>
    /// Bit masks for McState.Flags: 32 is bit5.
    /// </summary>
    public const uint McInWorld = 1;
    public const uint McScreenOpen = 2;
    public const uint McDead = 32;
    public const ushort InReleaseAll = 6;

    /// <summary>
    /// Largest overlay size accepted: 3840 by 2160.
    /// </summary>
    public const int MaxOverlayW = 3840;
    public const int MaxOverlayH = 2160;

    // Hurt category values.
    public const ushort HurtMelee = 0;
    public const ushort HurtProjectile = 1;
    public const ushort HurtMagic = 2;
    public const ushort HurtOther = 3;
    public const ushort InHurt = 7;
}

internal static class RemoteTuning
{
    // Player delay target: a base plus a share of the measured pacing jitter, clamped.
    public const float DelayBase = 0.06f;
    public const float DelayPerJitter = 2.5f;   // 30 ms pacing jitter -> 135 ms before clamping
    /// <summary>
    /// Example: 100 ms jitter gives 0.06 + 0.25 = 0.31 s, clamped to 0.3.
    /// </summary>
    public const float DelayMin = 0.08f;
    public const float DelayMax = 0.3f;
    // Extrapolation past the newest player sample before holding still.
    public const float ExtrapolateMax = 0.12f;

    // Ease constants shared by the code paths that animate a displayed sample.
    public const float PositionEase = 40f;
    public const float YawEase = 30f;
    public const float VelocityEase = 25f;
    public const float VelocityDamp = 0.04f;

    // Beyond this much vertical difference, the ease is bypassed and the position is taken directly.
    public const float GroundSnapMax = 1.0f;

    // How long an event may wait for its position, measured from the lag estimate.
    public const float EventFallbackWindow = 0.25f;
    // Ceiling on how long the window may grow: stalls inflate the measured lag.
    public const float EventMaxWait = 2.0f;

    // Walk/run animation speed reference.
    public const float RunClipSpeed = 15f;

    // Leg animation rate bounds and smoothing.
    public const float LegSpeedMin = 0.6f;
    public const float LegSpeedMax = 1.8f;
    public const float LegSpeedEase = 10f;
    /// <summary>
    /// Forward chest lean in degrees, used by V1Motion while slamming.
    /// </summary>
    public const float SlamLean = 28f;

    public const float HookArmEase = 12f;
}

/// <summary>One stamped sample from the other client.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SkyState
{
    /// <summary>
    /// Sequential layout like McState. Bits match Proto's Sky constants.
    /// </summary>
    public uint Flags;    // bit0 in_game, bit1 menu_open, bit2 loading
    public uint WorldId;
    public uint Epoch;
    public uint TeleportSeq;
    public uint ViewportW;
    public uint ViewportH;
    public double X, Y, Z;
    public float Yaw;
    public float Pitch;
    public float GameHour;
}
