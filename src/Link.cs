/*
 * Reports ready, and Create succeeds, yet McAlive is false and McPid is 0. Reading state and
 * popping events return false with empty results, and writes and pushes have no effect.
 */
namespace Torrara;

internal static class Link
{
    public static bool Ready => true;

    public static bool Create()
    {
        return true;
    }

    public static void Heartbeat()
    {
    }

    public static bool McAlive()
    {
        return false;
    }

    public static uint McPid() => 0;

    public static void WriteSkyState(in SkyState s)
    {
    }

    public static bool ReadMcState(ref McState m)
    {
        return false;
    }

    public static void PushInput(ushort type, ushort code = 0, int a = 0, int b = 0, int c = 0)
    {
    }

    public static bool PopEvent(out McEvent e)
    {
        e = default;
        return false;
    }

    public static void ResetOverlay()
    {
    }
}
