/*
 * LocalLink reports no link, no owner, id 0 and no members, Send discards its data, and TryReceive
 * always returns false with empty outputs. ModeChoice never has a pending choice and Decide
 * returns false, while the hooks and Install do nothing.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Torrara;

internal static class LocalLink
{
    public static bool Wanted => false;

    public static bool IAmOwner => false;

    public static ulong Me => 0;

    public static bool Up => false;

    public static IEnumerable<ulong> Members
    {
        get
        {
            yield break;
        }
    }

    public static void Start()
    {
    }

    public static void Send(ulong to, byte[] data)
    {
    }

    public static bool TryReceive(out ulong from, out byte[] data)
    {
        from = 0;
        data = null!;
        return false;
    }
}

internal static class ModeChoice
{
    public static bool Pending => false;

    public static bool Decide()
    {
        return false;
    }

    public static void Hook()
    {
    }

    public static void Frame(bool mainMenu, bool loading)
    {
    }
}

internal static class OwnFolders
{
    public static void Install(Harmony harmony)
    {
    }
}
