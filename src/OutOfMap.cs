/*
 * Watches the local player and, once they have fallen fast for four seconds with no environment
 * surface anywhere below, moves them back onto solid ground. Frame runs each frame but samples at
 * most every 0.25 s of unscaled time. Static state holds the scene name, the last grounded spot
 * and the time the fall was first seen. Grounded samples refresh the saved spot, and a rescue uses
 * that spot or else asks the current checkpoint to respawn the player.
 */
using UnityEngine;

namespace Torrara
{
    // Walking off the edge of the world can drop you through the geometry with no
    // ground below. Rescue the live player back to the last solid ground they stood
    // on, or to their checkpoint.
    internal static class OutOfMap
    {
        static string scene = "";
        static Vector3 safe;
        static bool haveSafe;
        static float lostAt = -1f;
        static float checkAt;

        public static void Frame(NewMovement nm, bool inLevel, bool ultrakillDrives)
        {
            var s = SceneHelper.CurrentScene ?? "";
            // A new scene drops the saved spot, since it belongs to the previous level's geometry.
            if (s != scene) { scene = s; haveSafe = false; lostAt = -1f; }

            // Any disqualifying condition also clears the fall clock, so a rescue needs four fresh
            // seconds once play resumes.
            if (!Plugin.OutOfMapRescue.Value || !SteamNet.InLobby || !inLevel
                || !ultrakillDrives || nm == null || nm.dead || nm.rb == null
                || nm.rb.isKinematic || Replay.Playing
                || Profiles.Mine.State == Profiles.StateDone) { lostAt = -1f; return; }
            if (Time.unscaledTime - checkAt < 0.25f) return;
            checkAt = Time.unscaledTime;

            var pos = nm.transform.position;
            int g = (int)LayerMaskDefaults.Get(LMD.Environment);
            if (nm.gc != null && nm.gc.onGround)     // standing on something: remember it
            {
                // Standing counts only with environment within 4 units below; the saved spot is
                // lifted 0.1 units above where the player stood.
                if (Physics.Raycast(pos, Vector3.down, 4f, g, QueryTriggerInteraction.Ignore))
                { safe = pos + Vector3.up * 0.1f; haveSafe = true; }
                lostAt = -1f;
                return;
            }
            // Rising, falling slower than 5 units/s, or having environment anywhere within 5000
            // units below means not lost, and the clock resets.
            if (nm.rb.velocity.y > -5f || Physics.Raycast(pos, Vector3.down, 5000f, g,
                    QueryTriggerInteraction.Ignore)) { lostAt = -1f; return; }
            if (lostAt < 0f) lostAt = Time.unscaledTime;
            if (Time.unscaledTime - lostAt < 4f) return;   // give it a chance to land
            lostAt = -1f;

            if (haveSafe)
            {
                Plugin.Log.LogWarning($"KillNet: V1 fell out of the level at {pos}; back on solid ground at {safe}");
                nm.rb.velocity = Vector3.zero;
                nm.rb.position = safe;
                nm.transform.position = safe;
                PartyChat.System("You fell out of the map: put back on solid ground.");
                return;
            }
            // With no saved spot, the StatsManager's current checkpoint is used; without one,
            // nothing happens.
            var cp = MonoSingleton<StatsManager>.Instance != null
                ? MonoSingleton<StatsManager>.Instance.currentCheckPoint : null;
            if (cp != null)
            {
                Plugin.Log.LogWarning($"KillNet: V1 fell out of the level at {pos}; back to checkpoint {cp.name}");
                cp.OnRespawn();
                PartyChat.System("You fell out of the map: back to your checkpoint.");
            }
        }
    }
}
