using System;
using System.Collections.Generic;
using System.IO;

namespace Torrara
{
    internal static class Room
    {
        public static int ReplayAuthority = int.MinValue; // while you watch a recording, that recording is who makes the enemies

        public static int MyId { get; private set; }
        public static int AuthorityId
        {
            // During a replay the recording's id stands in, whatever the last room message said.
            get { return ReplayAuthority == int.MinValue ? authorityId : ReplayAuthority; }
            private set { authorityId = value; }
        }
        public static bool Pvp { get; private set; }
        public static float PvpDamage { get; private set; } = 1f;
        public static bool HostMinecraft { get; private set; } = true; // the party host's call: with or without Minecraft
        public static bool Collision { get; private set; } = true;     // also the host's call: players bump into each other
        public static readonly List<int> Peers = new List<int>();                // everyone else here

        // Each player's Minecraft identity, as the last room message listed it.
        public static readonly Dictionary<int, Guid> Uuids = new Dictionary<int, Guid>();

        private static int authorityId;
        private static float heardAt = -100f;
        private static float presenceAt = -100f;
        private static uint lastLevel;
        private static byte lastFlags = 255;

        /// <summary>
        /// Shared holds for 5 seconds after the last room message, the same window after which
        /// Frame empties Peers. A replay always counts as shared; Versus never does.
        /// </summary>
        public static bool Shared               // are we standing in one room together?
            => ReplayAuthority != int.MinValue
            || (Peers.Count > 0 && UnityEngine.Time.unscaledTime - heardAt < 5f && !Versus.On);
        // Versus: the others' characters are here to be seen, but each of us plays their own world.
        public static bool Ghosts
            => Versus.On && ReplayAuthority == int.MinValue && Peers.Count > 0 && UnityEngine.Time.unscaledTime - heardAt < 5f;
        /// <summary>
        /// Being alone counts as authority. During a replay this is always false.
        /// </summary>
        public static bool IAmAuthority          // the one who makes the enemies
            => ReplayAuthority == int.MinValue && (!Shared || MyId == AuthorityId);
        public static bool Sharing              // do we send anything out on our own: live play, or the note of a replay we are taking
            => Shared || Replay.Recording;

        // Where we are, for the rest of the party. Called around whichever scene is loaded, in or out of a level.
        public static void Frame(uint level, bool inLevel, bool ultrakillMode, bool nether)
        {
            // Bits: 1 is Ultrakill mode, 2 the nether, 4 in a level. In a level and in the nether
            // gives 6. lastFlags starts at 255, which no combination reaches, so the first call
            // always sends.
            byte flags = (byte)((ultrakillMode ? 1 : 0) | (nether ? 2 : 0) | (inLevel ? 4 : 0));
            // Sent on any change, and otherwise once a second as a heartbeat.
            if (level != lastLevel || flags != lastFlags || UnityEngine.Time.unscaledTime - presenceAt > 1f)
            {
                lastLevel = level;
                lastFlags = flags;
                presenceAt = UnityEngine.Time.unscaledTime;
                string scene = SceneHelper.CurrentScene ?? "";
                KillNet.Send(KillNet.Presence, KillNet.ToServer, w =>
                {
                    w.Write(level); w.Write(flags); w.Write(scene);
                    bool mc = Plugin.WithMinecraft && (Party.McUuidMsb != 0 || Party.McUuidLsb != 0);
                    w.Write((byte)(mc ? 1 : 0));
                    if (mc) { w.Write(Party.McUuidMsb); w.Write(Party.McUuidLsb); }
                });
            }
            // Five silent seconds empty the peer list, matching the window in Shared.
            if (UnityEngine.Time.unscaledTime - heardAt > 5f && Peers.Count > 0) Peers.Clear();
        }

        /// <summary>
        /// Layout: my id, the authority's id, a count, then an id and two longs of identity for
        /// each player, then an optional tail. Length and Position are read, so the stream must
        /// know its length.
        /// </summary>
        public static void Handle(BinaryReader r)
        {
            int me = r.ReadInt32();
            int authority = r.ReadInt32();
            int count = r.ReadInt32();
            var peers = new List<int>();
            // Rebuilt whole on every message, our own entry included. A player no longer listed
            // loses theirs.
            Uuids.Clear();
            for (int i = 0; i < count; i++)
            {
                int who = r.ReadInt32();
                long msb = r.ReadInt64(), lsb = r.ReadInt64();
                Uuids[who] = ToGuid(msb, lsb);
                if (who != me) peers.Add(who);
            }

            bool pvp = false; float dmg = 1f;
            // Five bytes are the PvP byte and the damage float. A shorter tail leaves PvP off at
            // damage 1.
            if (r.BaseStream.Length - r.BaseStream.Position >= 5)
            {
                pvp = r.ReadByte() != 0;
                // Damage is held between 0.1 and 3, so 5 from the host becomes 3.
                dmg = UnityEngine.Mathf.Clamp(r.ReadSingle(), 0.1f, 3f);
            }
            // The host's setting rules; an old host says nothing, and then it has Minecraft
            bool mc = true;
            if (r.BaseStream.Length - r.BaseStream.Position >= 1) mc = r.ReadByte() != 0;
            if (mc != HostMinecraft) Plugin.Log.LogInfo("KillNet: the party is played " + (mc ? "with" : "without") + " Minecraft");
            HostMinecraft = mc;
            // and whether the players bump into each other
            bool bump = true;
            if (r.BaseStream.Length - r.BaseStream.Position >= 1) bump = r.ReadByte() != 0;
            if (bump != Collision) Plugin.Log.LogInfo("KillNet: players " + (bump ? "bump into" : "go through") + " each other (the party host's setting)");
            Collision = bump;
            if (pvp != Pvp || UnityEngine.Mathf.Abs(dmg - PvpDamage) > 0.01f)
                Plugin.Log.LogInfo("KillNet: PvP " + (pvp ? $"on (damage {dmg:0.00})" : "off") + " in this world");
            Pvp = pvp;
            PvpDamage = dmg;

            // This only decides whether to log; the lists are replaced either way.
            bool changed = me != MyId || authority != authorityId || peers.Count != Peers.Count
                         || !peers.TrueForAll(Peers.Contains);
            MyId = me;
            AuthorityId = authority;
            Peers.Clear();
            Peers.AddRange(peers);
            heardAt = UnityEngine.Time.unscaledTime;

            if (changed)
            {
                string who = Peers.Count == 0 ? "nobody" : string.Join(", ", Peers);
                string role = Peers.Count == 0 ? "alone" : MyId == AuthorityId
                    ? "running the enemies" : $"{AuthorityId} runs the enemies";
                Plugin.Log.LogInfo($"KillNet: in this level with {who} (I'm {MyId}, {role})");
            }
        }

        private static Guid ToGuid(long msb, long lsb)
        {
            var b = new byte[16];
            // The msb goes in big-endian as bytes 0 to 7 and the lsb as bytes 8 to 15, so msb
            // 0x0102030405060708 gives bytes 01 to 08.
            for (int i = 0; i < 8; i++) { b[i] = (byte)(msb >> (56 - 8 * i)); b[8 + i] = (byte)(lsb >> (56 - 8 * i)); }
            return new Guid(b);
        }

        public static void WriteUuid(BinaryWriter w, Guid g)
        {
            // ToByteArray hands back the bytes the Guid was built from, so this undoes ToGuid
            // exactly and both longs survive a round trip.
            var b = g.ToByteArray();
            long msb = 0, lsb = 0;
            for (int i = 0; i < 8; i++) { msb = (msb << 8) | b[i]; lsb = (lsb << 8) | b[8 + i]; }
            w.Write(msb); w.Write(lsb);
        }
    }
}
