using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Steamworks;
using Steamworks.Data;
using Object = UnityEngine.Object;

namespace Torrara
{
    /// <summary>
    /// KillNet's transport: a star over Steam's P2P sockets, or over the LAN link when that is wanted.
    ///
    /// The party's owner is the switch. Every member sends to the owner, and the owner relays each
    /// frame by its scope: to the sender's room, to everyone, to the room's authority, to one id, or
    /// to itself. The owner is Steam's lobby owner (or id 1 on LAN), so every machine agrees on it.
    /// </summary>
    internal static class SteamNet
    {
        private const int Channel = 41, MaxFrame = 30000;

        public const byte KickedMessage = 103;
        private const byte Presence = 1;
        private const byte Kick = 4;
        private const byte Lead = 5;
        private const byte Go = 6;
        private static bool roomsChanged, hooked;

        public static event Action<ulong> ConnectionFailed;

        private static bool Local { get { return LocalLink.Wanted; } }

        /// <summary>
        /// Someone to play with, and able to hear: a Steam party, or the LAN link being up.
        /// </summary>
        public static bool InLobby
        {
            get { return Local ? LocalLink.Up : ServerList.InParty; }
        }

        public static bool IAmOwner
        {
            get { return Local ? LocalLink.IAmOwner : ServerList.PartyOwner; }
        }

        private static ulong Me
        {
            get
            {
                if (Local) return LocalLink.Me;
                // 0 when Steam can't give an id.
                try { return SteamClient.SteamId.Value; }
                catch { return 0UL; }
            }
        }

        /// <summary>
        /// Steam's lobby owner: the same on every machine, with no callback order to race.
        /// </summary>
        private static ulong OwnerId
        {
            get
            {
                if (Local) return 1UL;
                // 0 when there is no party or the lobby can't be read.
                try { return ServerList.Party.HasValue ? ServerList.Party.Value.Owner.Id.Value : 0UL; }
                catch { return 0UL; }
            }
        }

        private static string NameOf(ulong id)
        {
            // On LAN, id 1 is the owner and takes the Steam name when Steam is up.
            if (Local) return id == 1 && ServerList.SteamUp ? SteamClient.Name : "Player " + id;
            try { return new Friend(new SteamId { Value = id }).Name ?? "?"; }
            catch { return "?"; }
        }

        private static void Transmit(ulong to, byte[] data, P2PSend how)
        {
            if (Local) { LocalLink.Send(to, data); return; }
            SteamNetworking.SendP2PPacket(new SteamId { Value = to }, data, data.Length, Channel, how);
        }

        private static bool Next(out ulong from, out byte[] data)
        {
            if (Local) return LocalLink.TryReceive(out from, out data);
            from = 0;
            data = null;
            uint size;
            // SteamUp is checked before any SteamNetworking call.
            if (!ServerList.SteamUp || !SteamNetworking.IsP2PPacketAvailable(out size, Channel)) return false;
            P2Packet? packet = SteamNetworking.ReadP2PPacket(Channel);
            if (!packet.HasValue) return false;
            from = packet.Value.SteamId.Value;
            data = packet.Value.Data;
            return true;
        }

        private sealed class Member
        {
            public SteamId Steam;
            public int Id;
            /// <summary>
            /// Room -1 means in no room; Since orders room entries.
            /// </summary>
            public long Room = -1, Since;
            public string Scene = "";
            public float HeardAt;
            /// <summary>
            /// Both zero means the uuid has not been reported.
            /// </summary>
            public long UuidMsb, UuidLsb;
        }

        private static readonly Dictionary<ulong, Member> members = new Dictionary<ulong, Member>();

        /// <summary>
        /// Ids the owner has thrown out. Their frames are no longer routed.
        /// </summary>
        private static readonly HashSet<ulong> kicked = new HashSet<ulong>();

        private static readonly HashSet<ulong> inLobby = new HashSet<ulong>();
        private static readonly List<ulong> left = new List<ulong>();
        /// <summary>
        /// -100 makes the first check run at once.
        /// </summary>
        private static float roomsAt = -100, lobbyReadAt = -100;

        public static float OwnerHeardAt { get; private set; } = -100;

        /// <summary>This machine's short id.</summary>
        public static int MyId { get { return IdOf(Me); } }

        /// <summary>
        /// An id a player can READ: FNV-1a over the id's eight bytes, folded to 1..900000.
        /// Both ends of a relay compute it, so the destination survives the hop.
        /// </summary>
        public static int IdOf(ulong steam)
        {
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < 8; i++) { h ^= (steam >> (8 * i)) & 0xff; h *= 1099511628211UL; }
            // h % 900000 is 0..899999, so ids are 1..900000. They never equal 0 (no authority) or
            // -1 (the owner's marker). Two players may still share one.
            return (int)(h % 900000UL) + 1;
        }

        private static void WriteUuid(BinaryWriter w, Member m)
        {
            // A peer that has not sent its uuid yet gets its steam id and a fixed marker instead.
            if (m.UuidMsb != 0 || m.UuidLsb != 0) { w.Write(m.UuidMsb); w.Write(m.UuidLsb); }
            else { w.Write((long)m.Steam.Value); w.Write(2397415033287756873L); }
        }

        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            if (Local) { LocalLink.Start(); return; }
            SteamNetworking.OnP2PSessionRequest += id =>
            {
                // Only a party we have joined, and only from a player standing in it. The lobby is
                // the proof of consent and it is already in our memory.
                if (InLobby && IsInLobby(id.Value)) SteamNetworking.AcceptP2PSessionWithUser(id);
                else Plugin.Log.LogInfo(string.Format("KillNet: ignored a Steam connection from {0} (not in the party)", id.Value));
            };
            SteamNetworking.OnP2PConnectionFailed += (id, error) =>
            {
                Plugin.Log.LogWarning(string.Format("KillNet: Steam couldn't reach {0} ({1})", new Friend(id).Name, error));
                if (ConnectionFailed != null) ConnectionFailed(id.Value);
            };
            SteamMatchmaking.OnLobbyMemberJoined += (l, f) => { roomsChanged = true; };
            SteamMatchmaking.OnLobbyMemberLeave += (l, f) => Gone(f.Id.Value);
            SteamMatchmaking.OnLobbyMemberDisconnected += (l, f) => Gone(f.Id.Value);
        }

        private static void Gone(ulong steam)
        {
            members.Remove(steam);
            roomsChanged = true;
            // Closing can throw when Steam is down; the member is gone either way.
            try { SteamNetworking.CloseP2PSessionWithUser(new SteamId { Value = steam }); } catch { }
        }

        private static bool IsInLobby(ulong steam) { ReadLobby(); return inLobby.Contains(steam); }

        private static void ReadLobby(bool now = false)
        {
            // Re-read at most once a second unless now is set. The per-packet check in IsInLobby
            // uses a list up to a second old.
            if (!now && Time.unscaledTime - lobbyReadAt < 1f) return;
            lobbyReadAt = Time.unscaledTime;
            inLobby.Clear();
            if (Local)
            {
                foreach (ulong id in LocalLink.Members) inLobby.Add(id);
                return;
            }
            Lobby? l = ServerList.Party;
            if (!l.HasValue) return;
            // A failed read leaves the set partial or empty until the next read.
            try { foreach (Friend f in l.Value.Members) inLobby.Add(f.Id.Value); } catch { }
        }

        /// <summary>The party became somebody else's: its members' machines are gone.</summary>
        public static void PartyChanged()
        {
            members.Clear();
            kicked.Clear();
            inLobby.Clear();
            // Forces the next ReadLobby to read at once.
            lobbyReadAt = -100;
            roomsChanged = true;
            // Makes the next owner Frame log and resend the rosters.
            routedFor = 0;
            // Restarts the owner's silence clock for the new party.
            OwnerHeardAt = Time.unscaledTime;
        }

        private static ulong routedFor;
        private static long sinceCounter;

        private static P2PSend HowFor(byte type, int length)
        {
            // These short messages go out at once; everything else goes reliably.
            bool perishable = type == KillNet.PlayerState || type == V1Body.Moves || type == EnemySync.Snapshot || type == Voice.VoiceMessage || type == MinosMode.StateMessage;
            // The length here includes the 4-byte origin when relayed. A 1100-byte type-2 frame
            // goes to the owner unreliably, then travels on reliably as 1104 bytes.
            return perishable && length <= 1100 ? P2PSend.UnreliableNoDelay : P2PSend.Reliable;
        }

        public static void Send(byte[] data)
        {
            // Every frame needs at least a type and a scope byte.
            if (!InLobby || data.Length < 2) return;
            Hook();
            if (IAmOwner) Route(Me, data);
            else
            {
                ulong owner = OwnerId;
                // Never transmit to an unknown owner (0) or to this machine.
                if (owner == 0 || owner == Me) return;
                Transmit(owner, data, HowFor(data[0], data.Length));
            }
        }

        /// <summary>
        /// What a member hears is [origin's id: 4 bytes, little-endian][type][scope][payload].
        /// The origin is set by the owner, which knows who sent it.
        /// </summary>
        private static void SendTo(Member to, int fromId, byte[] d)
        {
            byte[] w = new byte[4 + d.Length];
            // The origin is written low byte first, so -1 becomes four 0xff bytes.
            w[0] = (byte)fromId; w[1] = (byte)(fromId >> 8); w[2] = (byte)(fromId >> 16); w[3] = (byte)(fromId >> 24);
            Buffer.BlockCopy(d, 0, w, 4, d.Length);
            if (to.Steam.Value == Me) { Arrived(w); return; }
            Transmit(to.Steam.Value, w, HowFor(d[0], w.Length));
        }

        ///<summary>Once a frame, before the game applies anything it heard.</summary>
        public static void Frame()
        {
            if (!Local && !ServerList.SteamUp) return;
            Hook();
            // At most 2000 packets are handled per frame. The rest stay queued for the next frame.
            for (int i = 0; i < 2000; i++)
            {
                ulong from;
                byte[] d;
                if (!Next(out from, out d)) break;
                // Packets are still drained while out of a party, and simply dropped.
                if (!InLobby) continue;
                if (IAmOwner)
                {
                    // A kicked id must not be re-admitted by a send still in flight.
                    if (d.Length >= 2 && d.Length <= MaxFrame && !kicked.Contains(from) && IsInLobby(from)) Route(from, d);
                }
                // Only the party's owner may be heard.
                else if (OwnerId == from)
                {
                    // Anything shorter than origin + type + scope is ignored and does not count as
                    // hearing the owner.
                    if (d.Length >= 6) { OwnerHeardAt = Time.unscaledTime; Arrived(d); }
                }
            }
            if (!InLobby) return;

            if (IAmOwner)
            {
                // The Steam lobby's id: a new lobby is a separate switch, so its roster is sent afresh.
                ulong lobbyId = Local ? 1UL : ServerList.Party.Value.Id.Value;
                if (routedFor != lobbyId)
                {
                    routedFor = lobbyId;
                    Plugin.Log.LogInfo("KillNet: this player runs the party (the Steam lobby's owner)");
                    roomsChanged = true;
                }
                ReadLobby();
                left.Clear();
                // Collected first and removed after, because removing from a Dictionary while
                // enumerating its keys throws.
                foreach (ulong steam in members.Keys) if (!inLobby.Contains(steam)) left.Add(steam);
                foreach (ulong steam in left) { members.Remove(steam); roomsChanged = true; }

                // Rosters go out on any change, and every 2 seconds regardless.
                if (roomsChanged || Time.unscaledTime - roomsAt > 2f)
                {
                    roomsChanged = false; roomsAt = Time.unscaledTime;
                    SendRooms();
                }
            }
            else routedFor = 0;
            // Nothing to do for a non-owner: whoever IS the owner relays their frames to them.
        }

        /// <summary>
        /// Where a frame for this machine lands. A kick from the owner is handled here;
        /// everything else goes on to KillNet.
        /// </summary>
        private static void Arrived(byte[] withFrom)
        {
            // A kick is trusted only with origin -1. Member ids run 1..900000, so only the owner's
            // own SendTo with -1 produces it, and non-owners hear nobody but the owner.
            if (withFrom.Length >= 6 && withFrom[4] == KickedMessage && BitConverter.ToInt32(withFrom, 0) == -1)
            {
                Plugin.Log.LogInfo("KillNet: kicked out of the party");
                PartyChat.System("You were kicked out of the party.");
                if (!Local) ServerList.LeaveParty(false);
                return;
            }
            KillNet.Deliver(withFrom);
        }

        // --- the owner, and nobody else -----------------------------------------------

        private static Member MemberOf(ulong steam)
        {
            Member m;
            if (!members.TryGetValue(steam, out m))
            {
                // A new member marks the rosters for resending. Every call refreshes HeardAt.
                m = new Member { Steam = new SteamId { Value = steam }, Id = IdOf(steam) };
                members[steam] = m;
                roomsChanged = true;
            }
            m.HeardAt = Time.unscaledTime;
            return m;
        }

        private static void Route(ulong fromSteam, byte[] d)
        {
            Member m = MemberOf(fromSteam);
            int type = d[0], scope = d[1];
            switch (scope)
            {
                case KillNet.ToRoom:
                    // Their own room only.
                    if (m.Room < 0) return;
                    foreach (Member r in members.Values)
                    {
                        if (ReferenceEquals(r, m) || r.Room != m.Room) continue;
                        SendTo(r, m.Id, d);
                    }
                    break;
                case KillNet.ToEveryone:
                    foreach (Member r in members.Values) if (!ReferenceEquals(r, m)) SendTo(r, m.Id, d);
                    break;
                case KillNet.ToAuthority:
                    Member a = Authority(m.Room);
                    // If the sender is the authority itself, the frame goes nowhere.
                    if (a != null && !ReferenceEquals(a, m)) SendTo(a, m.Id, d);
                    break;
                case KillNet.ToPlayer:
                    if (d.Length >= 6)
                    {
                        // The target id sits right after type and scope, at bytes 2..5.
                        int id = BitConverter.ToInt32(d, 2);
                        foreach (Member r in members.Values)
                            if (r.Id == id && !ReferenceEquals(r, m)) SendTo(r, m.Id, d);
                    }
                    break;
                // Scopes above 4 are dropped.
                case KillNet.ToServer: Server(m, type, d); break;
            }
        }

        private static void Server(Member m, int type, byte[] d)
        {
            // Reads start after type and scope.
            using (BinaryReader r = new BinaryReader(new MemoryStream(d, 2, d.Length - 2)))
            {
                try
                {
                    if (type == Presence && d.Length >= 7)
                    {
                        uint low = r.ReadUInt32();
                        byte f = r.ReadByte();
                        // Bit 4 means "in a room" and bit 2 adds 2^32 to the low word. Low 5 with
                        // flags 6 gives 4294967301; flags without bit 4 give -1 whatever the low
                        // word is.
                        long room = (f & 4) == 0 ? -1 : (f & 2) != 0 ? (long)low | 0x100000000L : low;
                        string scene = r.BaseStream.Position < r.BaseStream.Length ? r.ReadString() : "";
                        if (scene != m.Scene) { m.Scene = scene; roomsChanged = true; }
                        // Every room change takes a fresh, larger Since. Authority's "first in" is
                        // the smallest Since in the room.
                        if (room != m.Room) { m.Room = room; m.Since = ++sinceCounter; roomsChanged = true; }
                        // Optional trailer: a byte 1, then the uuid as two longs.
                        if (r.BaseStream.Position < r.BaseStream.Length && r.ReadByte() == 1)
                        { m.UuidMsb = r.ReadInt64(); m.UuidLsb = r.ReadInt64(); }
                    }
                    else if ((type == Kick || type == Lead) && d.Length >= 6 && m.Steam.Value == Me)
                    {
                        int target = r.ReadInt32();
                        Member t = null;
                        foreach (Member x in members.Values) if (x.Id == target) t = x;
                        // No member with that id, or the owner naming itself: nothing happens.
                        if (t == null || ReferenceEquals(t, m)) return;
                        if (type == Lead)
                        {
                            // On LAN the owner is fixed at id 1, so there is no hand-off.
                            if (Local) return;
                            Plugin.Log.LogInfo("KillNet: handing the party to " + NameOf(t.Steam.Value));
                            // Assigning Owner asks Steam to change the lobby owner. OwnerId then
                            // follows on every machine.
                            Lobby l = ServerList.Party.Value; l.Owner = new Friend(t.Steam);
                        }
                        else
                        {
                            Plugin.Log.LogInfo("KillNet: kicking " + NameOf(t.Steam.Value) + " out of the party");
                            // Marked kicked before removal, so a frame still in flight is dropped
                            // instead of re-creating the member through MemberOf. The mark lasts
                            // until PartyChanged.
                            kicked.Add(t.Steam.Value);
                            // Origin -1 is the kick signature that Arrived checks for.
                            SendTo(t, -1, new byte[] { KickedMessage, 0 });
                            members.Remove(t.Steam.Value);
                            roomsChanged = true;
                        }
                    }
                    else if (type == Go && d.Length > 2 && m.Steam.Value == Me)
                    {
                        // A Go goes to everyone but the one who sent it, as GoingMessage.
                        byte[] same = (byte[])d.Clone(); same[0] = Party.GoingMessage; same[1] = 0;
                        foreach (Member x in members.Values) if (!ReferenceEquals(x, m)) SendTo(x, m.Id, same);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning(string.Format("KillNet: bad message {0} for the party's owner ({1})", type, e.Message)); }
            }
        }

        /// <summary>Whoever entered the room first wins it, so authority doesn't ping-pong
        /// as the rest of the room moves in. The owner itself has priority.</summary>
        private static Member Authority(long room)
        {
            if (room < 0) return null;
            Member best = null; bool bestMine = false;
            ulong me = Me;
            foreach (Member x in members.Values)
            {
                if (x.Room != room) continue;
                bool mine = x.Steam.Value == me;
                // && binds before ||. The owner beats any non-owner; otherwise the earlier Since
                // wins, and on a tie the lower Id wins.
                if (best == null || mine && !bestMine || mine == bestMine && (x.Since < best.Since || (x.Since == best.Since && x.Id < best.Id)))
                {
                    best = x; bestMine = mine;
                }
            }
            return best;
        }

        private static void SendRooms()
        {
            // Puts the owner in the roster even if it has sent nothing yet.
            MemberOf(Me);
            foreach (Member to in members.Values)
            {
                List<Member> sees = new List<Member>();
                // Each member gets only its own room's list, itself included; outside a room the
                // list is empty.
                if (to.Room >= 0) foreach (Member x in members.Values) if (x.Room == to.Room) sees.Add(x);
                Member auth = Authority(to.Room);
                byte[] d;
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    // Type 100, scope 0, the recipient's id, then the authority's id or 0 for
                    // none.
                    w.Write(KillNet.Room); w.Write((byte)0); w.Write(to.Id); w.Write(auth != null ? auth.Id : 0);
                    w.Write(sees.Count);
                    foreach (Member x in sees) { w.Write(x.Id); WriteUuid(w, x); }
                    w.Write((byte)(Plugin.PvP.Value ? 1 : 0));
                    // Damage is capped at 0.1..3 before it leaves the owner.
                    w.Write(Mathf.Clamp(Plugin.PvpDamage.Value, .1f, 3f));
                    w.Write((byte)(Plugin.WithMinecraft ? 1 : 0));
                    w.Write((byte)(Plugin.PlayerCollision.Value ? 1 : 0));
                    w.Flush(); d = ms.ToArray();
                }
                SendTo(to, -1, d);
            }
            SendParty();
        }

        /// <summary>
        /// Everyone readable: id, uuid, name, scene and flags, sent to every member.
        /// </summary>
        private static void SendParty()
        {
            List<Member> who = new List<Member>(members.Values);
            // Sorted by id so every member gets the same order.
            who.Sort((a, b) => a.Id.CompareTo(b.Id));
            ulong me = Me;
            byte[] d;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Party.PartyMessage); w.Write((byte)0); w.Write(who.Count);
                foreach (Member x in who)
                {
                    w.Write(x.Id); WriteUuid(w, x);
                    string nm = NameOf(x.Steam.Value);
                    // Names are cut to 64 characters.
                    w.Write(nm.Length > 64 ? nm.Substring(0, 64) : nm);
                    w.Write(x.Room >= 0 ? x.Scene : "");
                    bool isOwner = x.Steam.Value == me;
                    // Bit 2 for a room that does not fit in 32 bits.
                    w.Write((byte)((isOwner ? 3 : 0) | ((x.Room >= 0 && (x.Room >> 32) != 0) ? 4 : 0)));
                }
                w.Flush(); d = ms.ToArray();
            }
            foreach (Member x in who) SendTo(x, -1, d);
        }
    }

    /// <summary>
    /// The parry blast: a harmless super explosion scaled by the chain, and for the parrier
    /// a camera shake and style points.
    /// </summary>
    internal static class UltraParry
    {
        public const float Window = .45f;
        private const string StyleId = "torrara.ultraparry";
        private static StyleHUD registeredOn;

        /// <summary>Torrara's own parry, or a peer's.</summary>
        public static void Boom(Vector3 at, int chain, bool mine)
        {
            // Chain 3 gives mult 2: scale 2.5, shake 2.5, 5000 points and " x2". The scale stops
            // at 4 from mult 5 on; the shake and the points keep growing.
            int mult = Mathf.Max(1, chain - 1);
            try
            {
                GameObject prefab = MonoSingleton<DefaultReferenceManager>.Instance.superExplosion;
                if (prefab != null)
                {
                    GameObject blast = Object.Instantiate(prefab, at, Quaternion.identity);
                    blast.transform.localScale *= Mathf.Min(1.5f + .5f * mult, 4f);
                    foreach (Explosion explosion in blast.GetComponentsInChildren<Explosion>(true))
                    {
                        // Flagged harmless, so the blast deals no damage.
                        explosion.harmless = true;
                        explosion.maxSize *= Mathf.Min(1.5f + .5f * mult, 4f);
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("ultraparry: no blast (" + ex.Message + ")"); }
            // A peer's parry shows only the blast.
            if (!mine) return;
            try { MonoSingleton<CameraController>.Instance.CameraShake(1.5f + .5f * mult); } catch { }
            try
            {
                StyleHUD hud = MonoSingleton<StyleHUD>.Instance;
                // Registered once per HUD; a rejected registration is ignored.
                if (!ReferenceEquals(registeredOn, hud))
                {
                    registeredOn = hud;
                    try { hud.RegisterStyleItem(StyleId, "<color=#ff2020>ULTRA</color>PARRY"); }
                    catch (ArgumentException) { }
                }
                hud.AddPoints(2500 * mult, StyleId, null, null, -1, "", mult > 1 ? string.Format(" x{0}", mult) : "");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("ultraparry: no style (" + ex.Message + ")"); }
        }
    }
}
