namespace Torrara
{
    /// <summary>Game units per block: V1's 4.6 units are 2.3 blocks.</summary>
    internal static class Coords
    {
        public const float U = 2f;
    }

    /// <summary>Message types that have no module constant of their own.</summary>
    internal static class Channel
    {
        public const byte Animation = V1Body.Moves;
    }

    /// <summary>Routes by purpose.</summary>
    internal static class Ch
    {
        // A wake starts on the main menu, where the sender has no room yet.
        public const byte Party = KillNet.ToEveryone;
    }
}
