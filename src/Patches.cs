using HarmonyLib;
using UnityEngine;

namespace Torrara
{
    /// <summary>
    /// Flags other modules read while they patch the game, and the patches that only fit here.
    /// </summary>
    internal static class Patches
    {
        /// <summary>True when another part moves the player's body (never in this build).</summary>
        public static bool OwnsPlayer => false;

        /// <summary>Set while a PvP hit is applied to this player.</summary>
        public static bool PvpHit;

        /// <summary>True while the second part's screen is open (never in this build).</summary>
        public static bool McScreenOpen => false;

        /// <summary>The player's HP before a hurt, and what it lost, for PvP's killer and the blood the
        /// others see.</summary>
        [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHurt))]
        private static class Hurt
        {
            private static void Prefix(NewMovement __instance) => Pvp.HpBefore = __instance.hp;

            private static void Postfix(NewMovement __instance)
            {
                int lost = Pvp.HpBefore - __instance.hp;
                if (lost > 0) Pvp.Bleed(lost, __instance.transform.position, Pvp.HitBy);
            }
        }

        /// <summary>A punch thrown: the parry window opens and the others' shots near it are taken.</summary>
        [HarmonyPatch(typeof(Punch), "PunchStart")]
        private static class Punching
        {
            private static void Postfix() => Pvp.Punched();
        }

        /// <summary>A beam of the player's, told to the room.</summary>
        [HarmonyPatch(typeof(RevolverBeam), "Start")]
        private static class Beam
        {
            private static void Postfix(RevolverBeam __instance) => Shots.Beam(__instance);
        }

        /// <summary>An explosion of the player's, told to the room.</summary>
        [HarmonyPatch(typeof(Explosion), "Start")]
        private static class Blast
        {
            private static void Postfix(Explosion __instance) => Shots.Explosion(__instance);
        }
    }
}
