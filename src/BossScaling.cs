using HarmonyLib;
using UnityEngine;

namespace Torrara
{
    /// <summary>
    /// Scales bosses up and everything up for a party, after ULTRAKILL has sized them.
    /// Needs a patch: an enemy's hit points are her own figure, not multiplied from outside.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.UpdateModifiers))]
    internal static class BossScaling
    {
        private static void Postfix(EnemyIdentifier __instance)
        {
            if (__instance == null) return;
            // Where the mode sets this enemy's figure, the host's setting does not add on top.
            if (MinosMode.HealthFor(__instance, out float times)) { __instance.totalHealthModifier *= times; return; }
            // Alone the game is itself, and a PvP peer is left as it is.
            if (!Room.Shared || Pvp.Is(__instance)) return;
            // Applied once per spawn, when UpdateModifiers sets the figure: hp does not move with the count after.
            float health = __instance.isBoss ? PartyRules.BossHealth : PartyRules.EnemyHealth;
            // Zero or less leaves the figure alone. With EnemyHealth 0.5 and three peers, health
            // is multiplied by 2.5.
            if (health > 0f) __instance.totalHealthModifier *= 1f + health * Room.Peers.Count;
        }
    }

}
