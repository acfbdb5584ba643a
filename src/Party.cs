/*
 * Keeps the party's roster and the Minecraft world's status as peers report them, and moves the
 * party between levels together. HandleParty and HandleWorld replace the shared static state from
 * incoming messages and stamp when each was heard, which Heard and McWorldKnown turn into
 * freshness checks. IAmHost and FromHost read that roster to decide who may lead. The Starting
 * prefix on SceneHelper.LoadScene sends a Go when the host starts a level, and HandleGoing loads a
 * level chosen by the host through LoadQuiet, whose flag lets that load pass the prefix untouched.
 * Kicks, host changes and Minecraft actions are only written out through KillNet.Send.
 */
using HarmonyLib;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Torrara
{
    [HarmonyPatch]
    internal static class Party
    {
        public const byte PartyMessage = 101; // host -> the party, about once a second
        public const byte GoingMessage = 102; // host -> the party, when it starts a level
        public const byte WorldMessage = 203; // host -> the world's members, about once a second
        private const byte Kick = 4; // any member -> the party: remove a member
        private const byte Lead = 5; // host -> the party: make someone the party host
        private const byte Go = 6; // a member -> the party: take everyone to a level

        public sealed class Member
        {
            public int Id;
            public Guid Uuid;
            public string Name = "";
            public string Scene = "";
            public bool WorldHost;
            public bool PartyHost;
            public bool Nether;
        }

        public static readonly List<Member> Members = new List<Member>();
        /// <summary>
        /// Starting far in the past makes Heard false until the first party status arrives.
        /// </summary>
        private static float heardAt = -100f; // last party status from the party host
        private static float worldAt = -100f; // last world status

        public static bool McInWorld { get; private set; } // Minecraft's loaded in one of my worlds
        public static bool McOwnWorld { get; private set; } // the loaded world is mine
        public static bool McOpen { get; private set; } // my world takes outside players
        public static string McLink { get; private set; } = "";
        public static long McUuidMsb;
        public static long McUuidLsb;
        private static string mcName = "";
        private static readonly Regex WorldLink = new Regex(@"^[a-z0-9-]+(\.[a-z0-9-]+)*\.e4mc\.link$", RegexOptions.IgnoreCase);

        // Is this a real world address? Anyone could send one
        public static bool IsWorldLink(string link)
        {
            // The length cap keeps an oversized string from a peer out of the regex; null and
            // empty fail before it.
            return !string.IsNullOrEmpty(link) && link.Length < 200 && WorldLink.IsMatch(link);
        }

        public static bool McWorldKnown
        {
            // The world status counts as current for 4 seconds after HandleWorld last ran; at
            // start, worldAt of -100 keeps this false.
            get { return Time.unscaledTime - worldAt < 4f; }
        }

        public static bool WorldKnown
        {
            get { return ServerList.SteamUp; }
        }

        public static bool OwnWorld
        {
            // Outside a lobby the world is always counted as mine; inside one, only the lobby
            // owner owns it.
            get { return !SteamNet.InLobby || SteamNet.IAmOwner; }
        }

        public static bool Open
        {
            get { return SteamNet.InLobby; }
        }

        public static string MyName
        {
            get
            {
                try { return Steamworks.SteamClient.Name; }
                catch { return mcName; }
            }
        }

        public static bool Heard
        {
            // Status is fresh for 6 seconds, and never outside a lobby, whatever was heard before.
            get { return SteamNet.InLobby && Time.unscaledTime - heardAt < 6f; }
        }

        public static Member Me
        {
            get
            {
                // An id of 0 means no room id yet, so no member matches and the result is null.
                foreach (Member m in Members)
                    if (m.Id == Room.MyId && Room.MyId != 0) return m;
                return null;
            }
        }

        // I'm the party host if the party says so (or, before we've heard a status, if I own the lobby)
        public static bool IAmHost
        {
            get
            {
                Member me = Me;
                if (me == null) return !SteamNet.InLobby || SteamNet.IAmOwner || !Heard || Members.Count <= 1;
                return me.PartyHost;
            }
        }

        public static bool IAmWorldHost
        {
            get
            {
                Member me = Me;
                if (me == null) return OwnWorld;
                return me.WorldHost;
            }
        }

        public static void HandleParty(BinaryReader r)
        {
            // A negative count reads no members; counts above 200 stop at 200 and leave the rest
            // of the stream unread.
            int count = r.ReadInt32();
            // Members are read into a separate list, so a read that throws partway leaves the
            // current roster untouched.
            List<Member> next = new List<Member>();
            for (int i = 0; i < count && i < 200; i++)
            {
                Member m = new Member();
                m.Id = r.ReadInt32();
                long msb = r.ReadInt64();
                long lsb = r.ReadInt64();
                m.Uuid = ToGuid(msb, lsb);
                m.Name = r.ReadString();
                m.Scene = r.ReadString();
                byte flags = r.ReadByte();
                m.WorldHost = (flags & 1) != 0;
                m.PartyHost = (flags & 2) != 0;
                m.Nether = (flags & 4) != 0;
                next.Add(m);
            }
            // The host is captured before the swap, so the change can be detected afterwards.
            string before = HostName();
            int beforeId = HostId();
            Members.Clear();
            Members.AddRange(next);
            heardAt = Time.unscaledTime;
            string after = HostName();
            // A roster with no member flagged as host yields an empty name, which is not reported
            // as a change.
            if (before != after && after != "")
            {
                Plugin.Log.LogInfo("party: " + after + " is the party host (" + Members.Count + " in the world)");
                // PartyRules is told whether the old host only lost the role or left the party
                // entirely.
                bool stillHere = Members.Exists(delegate (Member m) { return m.Id == beforeId; }); // the old host is still in the party
                PartyRules.HostChanged(before, stillHere, after, HostId() == Room.MyId);
            }
        }

        // ---- kicking and making the party host ----

        public static int HostId()
        {
            foreach (Member m in Members) if (m.PartyHost) return m.Id;
            return 0;
        }

        private static string HostName()
        {
            foreach (Member m in Members) if (m.PartyHost) return m.Name;
            return "";
        }

        public static void HandleWorld(BinaryReader r)
        {
            byte flags = r.ReadByte();
            McInWorld = (flags & 1) != 0;
            McOwnWorld = (flags & 2) != 0;
            McOpen = (flags & 4) != 0;
            McLink = r.ReadString();
            mcName = r.ReadString();
            // The UUID is optional: with fewer than 16 bytes left, the previous McUuidMsb and
            // McUuidLsb stay as they were.
            if (r.BaseStream.Length - r.BaseStream.Position >= 16)
            {
                McUuidMsb = r.ReadInt64();
                McUuidLsb = r.ReadInt64();
            }
            // Stamping after every read means a message that throws partway doesn't refresh
            // McWorldKnown.
            worldAt = Time.unscaledTime;
        }

        private static Guid ToGuid(long msb, long lsb)
        {
            byte[] bytes = new byte[16];
            for (int i = 0; i < 8; i++)
            {
                // Byte 0 takes msb's top byte (shift 56) and byte 7 its lowest (shift 0); lsb
                // fills bytes 8 to 15 the same way.
                bytes[i] = (byte)(msb >> (56 - 8 * i));
                bytes[8 + i] = (byte)(lsb >> (56 - 8 * i));
            }
            return new Guid(bytes);
        }

        // ---- everyone to a level ----

        public static void HandleGoing(int from, BinaryReader r)
        {
            string scene = r.ReadString();
            // The scene is read before the sender is checked, so the reader is consumed either
            // way.
            if (!FromHost(from)) return;
            string who = NameOf(from);
            if (!Plugin.FollowHost.Value)
            {
                Plugin.Log.LogInfo("party: " + who + " took everyone to " + scene + "; staying here (FollowPartyHost off)");
                ChatLines.Add(who + " took the party to " + LevelName(scene) + " (you're not following: the party screen)");
                return;
            }
            // Non-levels, the level already loaded, a scene PartyWake just loaded, and any while it counts down (it loads its own) are ignored.
            if (!IsLevel(scene) || scene == SceneHelper.CurrentScene || PartyWake.JustLoaded(scene) || PartyWake.Active) return;
            string here = SceneHelper.CurrentScene ?? "";
            if (Versus.KeepsPlaying(here)) // a versus one: finish it first
            {
                Plugin.Log.LogInfo("party: " + who + " went on to " + scene + "; still racing " + here);
                ChatLines.Add(who + " went on to " + LevelName(scene) + ": finish yours, then you follow");
                return;
            }
            Profiles.Info host = Profiles.Of(from);
            if (IsLevel(here) && host.Scene != here) // this one has their own level going
            {
                Plugin.Log.LogInfo("party: " + who + " started " + scene + "; staying in " + here + " (playing alone)");
                ChatLines.Add(who + " started " + LevelName(scene) + " (you're in a level of your own: SPECTATE them from the party menu)");
                return;
            }
            Plugin.Log.LogInfo("party: " + who + " took everyone to " + scene + ": going");
            ChatLines.Add(who + " took the party to " + LevelName(scene));
            Load(scene);
        }

        public static bool FromHost(int id)
        {
            bool anyHost = false;
            // When some member holds the host flag only that id passes; with none flagged, every
            // sender passes.
            foreach (Member m in Members) if (m.PartyHost) { anyHost = true; if (m.Id == id) return true; }
            return !anyHost; // the party isn't up yet: trust the host of the lobby
        }

        public static string NameOf(int id)
        {
            foreach (Member m in Members) if (m.Id == id) return m.Name;
            return "player " + id;
        }

        public static void KickOut(Member m)
        {
            Plugin.Log.LogInfo("party: kicking " + m.Name + " (" + m.Id + ")");
            // Only a request is sent; Members changes when the next party status arrives.
            KillNet.Send(Kick, KillNet.ToServer, delegate (BinaryWriter w) { w.Write(m.Id); }, 0);
        }

        public static void MakeHost(Member m)
        {
            Plugin.Log.LogInfo("party: making " + m.Name + " (" + m.Id + ") the party host");
            KillNet.Send(Lead, KillNet.ToServer, delegate (BinaryWriter w) { w.Write(m.Id); }, 0);
        }

        public static void TakeEveryone(string scene)
        {
            if (!IsLevel(scene)) return;
            Plugin.Log.LogInfo("party: taking everyone to " + scene);
            KillNet.Send(Go, KillNet.ToServer, delegate (BinaryWriter w) { w.Write(scene); }, 0);
            // The host loads the level itself unless already in it; the Go it sent makes the
            // others follow.
            if (scene != SceneHelper.CurrentScene) Load(scene);
        }

        private static void Load(string scene)
        {
            LoadQuiet(scene);
        }

        public static void SendGo(string scene)
        {
            KillNet.Send(Go, KillNet.ToServer, delegate (BinaryWriter w) { w.Write(scene); }, 0);
        }

        private static bool quietLoad;

        public static void LoadQuiet(string scene)
        {
            // The flag is cleared in finally, so a load that throws can't leave the prefix
            // bypassed for later loads.
            quietLoad = true;
            try { SceneHelper.LoadScene(scene, false); }
            catch (Exception ex) { Plugin.Log.LogWarning("party: couldn't load " + scene + " (" + ex.Message + ")"); }
            finally { quietLoad = false; }
        }

        // The next level is played alone, while the rest of the party stays in theirs
        public static bool PlayAlone;

        // When the host starts a level: take the party along
        [HarmonyPatch(typeof(SceneHelper), nameof(SceneHelper.LoadScene))]
        [HarmonyPrefix]
        private static bool Starting(string sceneName)
        {
            try
            {
                // Loads from LoadQuiet, including those made on a received Go, pass straight
                // through and send nothing.
                if (quietLoad) return true;
                bool alone = PlayAlone;
                // PlayAlone is used up only by a level load; menu loads leave it set for the next
                // level.
                if (IsLevel(sceneName)) PlayAlone = false;
                // From the main menu a party host may start a PartyWake countdown instead;
                // returning false skips the game's load, since the countdown does the loading.
                if (!alone && PartyWake.ForParty && IsLevel(sceneName) && SceneHelper.CurrentScene == "Main Menu" && SteamNet.InLobby && IAmHost)
                {
                    if (!PartyWake.Active) PartyWake.Begin(sceneName);
                    return false;
                }
                // The load goes ahead with no Go sent when playing alone, offline, not the host,
                // with no one else in the roster, not a level, or reloading the current scene.
                if (alone || !KillNet.Connected || !IAmHost || Members.Count < 2 || !IsLevel(sceneName) || sceneName == SceneHelper.CurrentScene)
                {
                    if (alone && IsLevel(sceneName)) Plugin.Log.LogInfo("party: playing " + sceneName + " alone");
                    return true;
                }
                // While a countdown runs, a second level load is blocked rather than sent.
                if (PartyWake.Active) return false;
                Plugin.Log.LogInfo("party: the party host started " + sceneName + ": taking everyone");
                // The Go goes out before the host's own load proceeds by returning true below.
                KillNet.Send(Go, KillNet.ToServer, delegate (BinaryWriter w) { w.Write(sceneName); }, 0);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("party: couldn't take the party along (" + ex.Message + ")"); }
            // Any exception above still lets the game's load run.
            return true;
        }

        // Level select and the panel both quit through here: come back on the party menu, not the lobby list
        [HarmonyPatch(typeof(OptionsManager), nameof(OptionsManager.QuitMission))]
        [HarmonyPrefix]
        private static void QuittingMission()
        {
            // Only a quit from inside a lobby sets this flag.
            if (SteamNet.InLobby) PartyMenu.OpenOnMenu = true;
        }

        // ---- ways into a Minecraft world ----

        public static void OpenWorld()
        {
            ServerList.CreateParty();
        }

        // ---- the party Minecraft does ----

        private const byte Action = 204; // a member -> the host-of-the-world, a button on their behalf
        private const byte ActionHost = 1;
        private const byte ActionJoin = 2;
        private const byte ActionLeave = 3;

        // Leave the party world, back to your own
        public static void LeaveToOwnWorld()
        {
            ServerList.LeaveParty(false);
        }

        public static void OpenMinecraftWorld()
        {
            SendAction(ActionHost, "");
        }

        public static void JoinMinecraftWorld(string link)
        {
            if (!IsWorldLink(link)) return;
            Plugin.Log.LogInfo("party: Minecraft joining " + link);
            SendAction(ActionJoin, link);
        }

        public static void LeaveMinecraftWorld()
        {
            SendAction(ActionLeave, "");
        }

        private static void SendAction(byte action, string arg)
        {
            // A null argument is written as an empty string, so the receiver always finds a string
            // after the action byte.
            KillNet.Send(Action, KillNet.ToMinecraft, delegate (BinaryWriter w) { w.Write(action); w.Write(arg ?? ""); }, 0);
        }

        // The levels that exist, in order, as (scene, line shown): built once from ULTRAKILL's own list
        private static List<System.ValueTuple<string, string>> levels;

        public static bool IsLevel(string scene)
        {
            // Levels are scenes beginning "Level " plus the Sandbox and Cyber Grind scenes; the
            // main menu is not one.
            return !string.IsNullOrEmpty(scene) && (scene.StartsWith("Level ", StringComparison.Ordinal)
                || scene == "uk_construct" || scene == "Endless");
        }

        public static string LevelName(string scene)
        {
            if (string.IsNullOrEmpty(scene)) return "the menu";
            if (scene == "uk_construct") return "the Sandbox";
            if (scene == "Endless") return "the Cyber Grind";
            if (scene == "Main Menu") return "the menu";
            // Any other scene name is looked up in Levels(); e.g. a level's scene yields its
            // "number: name" line, and an unknown name comes back unchanged.
            foreach ((string, string) entry in Levels())
            {
                string s = entry.Item1, line = entry.Item2;
                if (s == scene) return line;
            }
            return scene;
        }

        // ULTRAKILL's own levels, in order, with their numbers and names
        public static List<(string, string)> Levels()
        {
            // The list is built on the first call and cached after, even if reading the game's
            // levels failed and only the two entries below made it in.
            if (levels != null) return levels;
            List<(string, string)> list = new List<(string, string)>();
            try
            {
                foreach (int number in GetMissionName.EnumerateMissionNumbers())
                {
                    string scene = GetMissionName.GetSceneName(number);
                    string num = GetMissionName.GetMissionNumberOnly(number);
                    string name = GetMissionName.GetMissionNameOnly(number);
                    if (!string.IsNullOrEmpty(scene) && scene != "Main Menu") list.Add((scene, num + ": " + name));
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("party: couldn't list ULTRAKILL's levels (" + ex.Message + ")"); }
            // Sandbox and Cyber Grind always come last, after every level the game lists.
            list.Add(("uk_construct", "Sandbox"));
            list.Add(("Endless", "The Cyber Grind"));
            levels = list;
            return list;
        }
    }
}
