using UnityEngine;

namespace Torrara
{
    /// <summary>
    /// Other players are solid: while it's on, you're pushed out to a body's width from any of them, your speed into
    /// them taken away, the shove kept small each frame and stopped short of walls. The host sets it for the party.
    /// Client side.
    /// </summary>
    internal static class PlayerCollision
    {
        /// <summary>
        /// Apart is the horizontal distance kept between players. Players more than Tall apart
        /// vertically don't collide.
        /// </summary>
        private const float Apart = 1.25f;
        private const float Tall = 2.8f;

        /// <summary>True where the rule is mine to set: I'm not in a lobby, or I host it (its value spreads to the rest when it changes).</summary>
        public static bool Mine => !SteamNet.InLobby || SteamNet.IAmOwner;

        public static bool On => Mine ? Plugin.PlayerCollision.Value : Room.Collision;

        /// <summary>Setting it, if it's yours to set; otherwise telling why it can't.</summary>
        public static void Set(bool on)
        {
            if (Mine) { Plugin.PlayerCollision.Value = on; return; }
            PartyChat.System("Only the party host can turn player collision on or off.");
        }

        /// <summary>If I'm within a body's width of another player, my speed towards them is taken away and I'm shoved
        /// out along the gap, no further than a wall allows.</summary>
        public static void Frame(NewMovement nm, bool inLevel, bool ultrakillDrives)
        {
            if (!On || !inLevel || !ultrakillDrives || nm == null || nm.dead || nm.rb == null || nm.rb.isKinematic
                || !Room.Shared || Replay.Playing || Time.deltaTime <= 0) return;
            var mine = nm.transform.position - Vector3.up * 1.5f;
            var push = Vector3.zero;
            foreach (var other in RemotePlayers.Bodies())
            {
                if (Mathf.Abs(mine.y - other.y) > Tall) continue;
                var d = mine - other;
                // The gap is measured across the ground only.
                d.y = 0;
                var gap = d.magnitude;
                if (gap >= Apart) continue;
                // When both stand on the same spot, id parity picks a side, so ids of different
                // parity push opposite ways.
                var outward = gap > 0.01f ? d / gap : (Room.MyId % 2 == 0 ? Vector3.right : Vector3.left);
                // The overlaps add up, each as deep as it is.
                push += outward * (Apart - gap);
            }
            if (push.sqrMagnitude < 0.0001f) return;
            var dir = push.normalized;
            var v = nm.rb.velocity;
            var into = Vector3.Dot(new Vector3(v.x, 0f, v.z), -dir); // how fast I'm moving into them
            // Only the part of my speed into them is removed; moving away is left alone.
            if (into > 0) nm.rb.velocity = v + dir * into;
            // A 0.5 overlap at 60 fps gives 0.5 × 0.5 × 0.25 = 0.0625 per frame, and never more
            // than 0.5.
            var shove = Mathf.Min(push.magnitude * .5f * Mathf.Min(1f, 15f * Time.deltaTime), .5f); // half the overlap, eased per frame: never a leap
            // The shove stops 0.05 short of anything in the way.
            if (nm.rb.SweepTest(dir, out var wall, shove + .05f, QueryTriggerInteraction.Ignore)) shove = Mathf.Max(0, wall.distance - .05f);
            if (shove > .0001f) { nm.rb.position += dir * shove; nm.transform.position += dir * shove; }
        }
    }
}
