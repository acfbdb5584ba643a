using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Torrara
{
    // A bad connection, for testing: holds each packet from another player back for a while (with some
    // jitter, so they arrive out of order), or just drops some. Set SimLatencyMs / SimLossPercent in the
    // config and it applies to everything that goes through here.
    internal static class NetSim
    {
        /// <summary>
        /// One packet that is being held back, with the unread rest of its payload.
        /// </summary>
        private struct Held
        {
            public float Due;
            public int From;
            public byte Type;
            public byte[] Data;
        }

        private static readonly List<Held> held = new List<Held>();

        public static bool Active
        {
            // Active stays false until the latency setting exists, so packets pass through before
            // the config is bound.
            get { return Plugin.SimLatencyMs != null && (Plugin.SimLatencyMs.Value > 0 || Plugin.SimLossPercent.Value > 0f); }
        }

        public static int Waiting
        {
            get { return held.Count; }
        }

        // Called on every arriving packet. Yes means: this module keeps it (it's lost or being delayed)
        public static bool Hold(int from, byte type, BinaryReader r)
        {
            if (!Active) return false;
            // A lost packet is swallowed before any of its payload is read, and true tells the
            // caller not to deliver it.
            if (Plugin.SimLossPercent.Value > 0f && Random.value * 100f < Plugin.SimLossPercent.Value) return true; // lost
            // The rest of the payload is copied out so it can be replayed later from a stream of
            // its own.
            int left = (int)(r.BaseStream.Length - r.BaseStream.Position);
            byte[] data = r.ReadBytes(left);
            // Each packet gets ±15% jitter, so 100 ms gives 85–115 ms and a later packet can
            // overtake an earlier one.
            float delay = Plugin.SimLatencyMs.Value * Random.Range(0.85f, 1.15f);
            held.Add(new Held { Due = Time.unscaledTime + delay / 1000f, From = from, Type = type, Data = data });
            return true;
        }

        public static void Frame()
        {
            if (held.Count == 0) return;
            float now = Time.unscaledTime;
            // Sorting by due time makes the packets that are due a prefix, so RemoveRange drops
            // exactly the delivered ones.
            held.Sort(delegate (Held a, Held b) { return a.Due.CompareTo(b.Due); });
            int due = 0;
            while (due < held.Count && held[due].Due <= now)
            {
                Held h = held[due];
                using (BinaryReader r = new BinaryReader(new MemoryStream(h.Data)))
                    RemotePlayers.Deliver(h.From, h.Type, r);
                due++;
            }
            // Removal waits until after delivery. Packets that Deliver causes to be held are
            // appended after the delivered prefix.
            held.RemoveRange(0, due);
        }
    }
}
