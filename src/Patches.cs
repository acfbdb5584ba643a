using HarmonyLib;
using UnityEngine;

namespace Torrara
{
    /// <summary>
    /// Flags other modules read while they patch the game, and the patches that only fit here.
    /// </summary>
    internal static partial class Patches
    {
        /// <summary>True when another part moves the player's body (never in this build).</summary>
        public static bool OwnsPlayer => false;

        /// <summary>Set while a PvP hit is applied to this player.</summary>
        public static bool PvpHit;

        /// <summary>True while the second part's screen is open (never in this build).</summary>
        public static bool McScreenOpen => false;
    }
}
