/*
 * Holds a launch state that other threads can read; StartMinecraft does nothing.
 */
namespace Torrara;

internal static class Launcher
{
    public enum Status { Off, Starting, SignIn, Running, NoLauncher, Failed }
    public static volatile Status State;

    public static void StartMinecraft()
    {
    }
}
