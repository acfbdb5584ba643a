/*
 * runs a party mode where one player becomes minos prime and the rest are v1s, either as a round
 * in Level P-1 or as a switch made from the menu in the level everyone is already in. the host's
 * menu settings reach the other clients through SettingsMessage, and RoundMessage sub-types carry
 * a round's start, ready, countdown, go, deaths, verdicts and end. Frame is the per-frame driver:
 * it sends settings and the volunteer flag, then takes either the free path (FreeFrame) or the
 * round path, where the minos client's Run moves the phases and judges deaths and every other
 * client's Watch follows. Begin or StartFree set the shared static state (Active, Free, MinosId,
 * V1s, outIds, phase), and Stop clears it. the nested Hud draws the text and minos prime's target
 * mark.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torrara
{
    /// <summary>
    /// minos prime mode.
    ///
    /// one player is minos prime, every other player is a v1. a round is played in Level P-1;
    /// from the menu a player can also be made minos prime in the level everyone is in.
    /// </summary>
    [HarmonyPatch]
    internal static class MinosMode
    {
        /// <summary>
        /// Handle switches on these ids, and every reader of a message must read its fields in the
        /// same order the sender writes them.
        /// </summary>
        public const byte SettingsMessage = 52; // host → all: {bool selected, byte pick, byte rules, byte lives, int host pick}
        public const byte VolunteerMessage = 53; // anyone → all: {bool}
        public const byte RoundMessage = 54; // host → all
        public const byte StateMessage = 55; // minos → v1s
        public const byte AttackMessage = 56; // minos → v1s

        /// <summary>
        /// compared against SceneHelper.CurrentScene in Frame and Allowed, and handed to
        /// PartyWake.Begin when the host starts a round.
        /// </summary>
        public const string Scene = "Level P-1";

        /// <summary>
        /// the menu clamps the pick to 0..2 and CyclePick steps through it with % 3, so these three
        /// must stay 0, 1 and 2.
        /// </summary>
        public const byte PickHost = 0, PickRandom = 1, PickVolunteer = 2;
        public const byte RulesOneLife = 0, RulesShared = 1;

        // how KillNet.Send passes a message on: to everyone, or to the one player given
        private const byte SendAll = KillNet.ToEveryone, SendOne = KillNet.ToPlayer;

        // RoundMessage sub-types
        private const byte KStart = 0, KReady = 1, KCountdown = 2, KGo = 3, KDied = 4, KVerdict = 5, KEnd = 6,
            KFree = 7, KFreeOff = 8;
        /// <summary>
        /// the winner byte carried by KEnd.
        /// </summary>
        private const byte WinV1 = 0, WinMinos = 1;
        /// <summary>
        /// seconds, all measured against Time.unscaledTime. OverFor is how long the result shows
        /// before everyone goes back to the party. ReadyWait is how long the minos waits for ready
        /// messages before starting the countdown anyway.
        /// </summary>
        private const float CountdownLength = 3f, RespawnAfter = 3f, OverFor = 7f, ReadyWait = 15f;

        // ── settings (applied by the host when it begins) ──
        private static bool selectedHere;
        /// <summary>
        /// the host's last SettingsMessage; the public getters read these whenever this client
        /// isn't Mine.
        /// </summary>
        private static bool heardSelected; private static byte heardPick;
        /// <summary>
        /// sentVolunteer is the value last sent, so SendVolunteer can tell a change, which goes out
        /// at once, from a repeat.
        /// </summary>
        private static bool iVolunteer; private static bool sentVolunteer;

        // ── round ──
        private static byte rules; private static int livesPer;

        /// <summary>
        /// this client owns the settings when no party has been heard, when it's alone, or when
        /// it's the host; the getters below then read the local config instead of what the host
        /// sent.
        /// </summary>
        public static bool Mine => !Party.Heard || Party.Members.Count <= 1 || Party.IAmHost;
        public static bool Selected => Mine ? selectedHere : heardSelected;
        /// <summary>
        /// clamped so a config value out of range still gives a valid mode, e.g. MinosLives 50
        /// reads as 20.
        /// </summary>
        public static byte PickMode => Mine ? (byte)Mathf.Clamp(Plugin.MinosPick.Value, 0, 2) : heardPick;
        public static byte RulesMode => Mine ? (byte)Mathf.Clamp(Plugin.MinosRules.Value, 0, 1) : heardRules;
        public static int LivesSetting => Mine ? Mathf.Clamp(Plugin.MinosLives.Value, 1, 20) : heardLives;

        /// <summary>
        /// int.MinValue means no player is chosen; HostStart then falls back to a random one.
        /// </summary>
        private static int hostChoiceHere = int.MinValue; private static byte heardRules = RulesOneLife; private static int heardLives = 3, heardChoice = int.MinValue;
        /// <summary>
        /// ids of other players who sent VolunteerMessage true; this player's own flag is
        /// iVolunteer, which is why Volunteered checks the id first.
        /// </summary>
        private static readonly HashSet<int> volunteers = new HashSet<int>();
        public static int HostChoice => Mine ? hostChoiceHere : heardChoice;
        public static bool Volunteering => iVolunteer;

        public static bool Volunteered(int id) => id == Room.MyId ? iVolunteer : volunteers.Contains(id);

        /// <summary>
        /// -100 puts the last send far in the past, so the next SendSettings or SendVolunteer call
        /// goes out at once.
        /// </summary>
        private static float settingsSentAt = -100f, volunteerSentAt = -100f;
        /// <summary>
        /// the settings last sent, joined into text; a different key sends straight away instead of
        /// waiting for the 2 s repeat.
        /// </summary>
        private static string sentKey = "";

        // ── minos menu actions ──
        public static void SetSelected(bool on)
        {
            // only the settings owner can change them. resetting settingsSentAt makes the next
            // frame send the new state.
            if (!Mine) return;
            selectedHere = on; settingsSentAt = -100f;
            PartyChat.Event(on ? "<color=#DB5447>MODE: MINOS PRIME</color>" : "MODE: NORMAL");
        }
        public static void CyclePick()
        {
            if (!Mine) return;
            // steps host → random → volunteers and back, e.g. 2 becomes 0.
            Plugin.MinosPick.Value = (Mathf.Clamp(Plugin.MinosPick.Value, 0, 2) + 1) % 3;
            settingsSentAt = -100f;
        }
        public static void CycleRules()
        {
            if (!Mine) return;
            Plugin.MinosRules.Value = Mathf.Clamp(Plugin.MinosRules.Value, 0, 1) == RulesOneLife ? RulesShared : RulesOneLife;
            settingsSentAt = -100f;
        }
        public static void CycleLives()
        {
            if (!Mine) return;
            int l = Mathf.Clamp(Plugin.MinosLives.Value, 1, 20);
            // lives go up by one to 10 and then wrap to 1: 9 becomes 10, and 10, or any stored
            // value above it such as 15, becomes 1.
            Plugin.MinosLives.Value = l >= 10 ? 1 : l + 1;
            settingsSentAt = -100f;
        }
        public static void HostPick(int id)
        {
            if (!Mine) return;
            // picking the player already chosen clears the choice.
            hostChoiceHere = hostChoiceHere == id ? int.MinValue : id;
            settingsSentAt = -100f;
            if (hostChoiceHere != int.MinValue) PartyChat.Event($"<color=#DB5447>{Typing.Escape(Party.NameOf(id).ToUpperInvariant())} WILL BE MINOS PRIME</color>");
        }
        public static void ToggleVolunteer()
        {
            // not gated on Mine: any party member can volunteer. the flag is only sent while the
            // host has the volunteer pick selected.
            iVolunteer = !iVolunteer;
            volunteerSentAt = -100f;
        }
        /// <summary>
        /// any value other than 0 and 1 reads as VOLUNTEERS.
        /// </summary>
        public static string PickName(byte p) => p == PickRandom ? "RANDOM" : p == PickHost ? "HOST PICKS" : "VOLUNTEERS";
        public static string RulesName(byte r) => r == RulesOneLife ? "ONE LIFE" : "SHARED LIVES";
        /// <summary>
        /// the tag shown after a player's name in the party list; empty unless the mode is selected
        /// and the player is the host's pick or a volunteer under that pick.
        /// </summary>
        public static string RowTag(int id) => Selected ? (PickMode == PickHost && HostChoice == id ? "  <color=#DB5447>MINOS</color>"
            : PickMode == PickVolunteer && Volunteered(id) ? "  <color=#DB5447>VOLUNTEER</color>" : "") : "";

        // ── sending settings (host, a few times a second) ──
        private static void SendSettings()
        {
            // only a connected host with at least one other member sends.
            if (!KillNet.Connected || !Party.IAmHost || Party.Members.Count < 2) return;
            string key = $"{selectedHere}|{PickMode}|{RulesMode}|{LivesSetting}|{hostChoiceHere}";
            // an unchanged key is still sent every 2 s, so a client whose copy was lost catches
            // up.
            if (key == sentKey && Time.unscaledTime - settingsSentAt < 2f) return;
            sentKey = key; settingsSentAt = Time.unscaledTime;
            // the write order must match the SettingsMessage reads in Handle. lives fits a byte
            // because LivesSetting is at most 20.
            KillNet.Send(SettingsMessage, SendAll, w =>
            {
                w.Write(selectedHere);
                w.Write(PickMode);
                w.Write(RulesMode);
                w.Write((byte)LivesSetting);
                w.Write(hostChoiceHere);
            }, 0);
        }

        private static void SendVolunteer()
        {
            // sent by anyone, host included, while the volunteer pick is on.
            if (!KillNet.Connected || Party.Members.Count < 2) return;
            if (iVolunteer == sentVolunteer && Time.unscaledTime - volunteerSentAt < 3f) return; // repeat in case one is lost
            sentVolunteer = iVolunteer; volunteerSentAt = Time.unscaledTime;
            KillNet.Send(VolunteerMessage, SendAll, w => w.Write(iVolunteer), 0);
        }

        // ── running, host side ──
        public static bool Active { get; private set; }
        /// <summary>a player made minos prime from the menu, in the level everyone is in.</summary>
        public static bool Free { get; private set; }
        /// <summary>
        /// Round is a Level P-1 round; Free is a switch made from the menu, which skips loading,
        /// waiting and the countdown.
        /// </summary>
        public static bool Round => Active && !Free;
        /// <summary>
        /// seconds between a free minos prime dying and its player going back to v1.
        /// </summary>
        private const float FreeBackAfter = 3f;
        /// <summary>
        /// the serial of the current free switch, sent with KFree and put in the spawned object's
        /// name.
        /// </summary>
        private static int freeSerial;
        public static bool IAmMinos => Active && MinosId == Room.MyId;
        public static bool IsMinos(int id) => Active && id == MinosId;
        /// <summary>
        /// the shared pool of lives under RulesShared; 0 under one life, so Judge never spends one.
        /// </summary>
        public static int LivesLeft { get; private set; }

        /// <summary>who's out this round.</summary>
        private static readonly HashSet<int> outIds = new HashSet<int>();
        /// <summary>
        /// players who have sent KReady this round; Run waits on these before the countdown.
        /// </summary>
        private static readonly HashSet<int> readyIds = new HashSet<int>();
        private static Phase phase;
        private static float startedAt, phaseAt;
        /// <summary>
        /// arenaReady: MinosArena.Setup has succeeded here. sentReady: KReady has gone out once.
        /// awaitingVerdict: a death was reported and the minos hasn't answered yet.
        /// </summary>
        private static bool arenaReady, iAmOut, awaitingVerdict, sentReady;
        private static byte winner;
        /// <summary>
        /// -1 means the moment hasn't happened yet; each is checked with &lt; 0 or &gt; 0 before
        /// use.
        /// </summary>
        private static float sceneAt = -1f, absentSince = -1f, respawnAt = -1f, freeDeadAt = -1f;
        private static string freeScene = "";
        /// <summary>
        /// JoinFree refuses the player whose free switch just ended for 3 s, so a late message
        /// can't turn them back into minos prime.
        /// </summary>
        private static float freeEndedAt = -100f; private static int freeEndedId = int.MinValue;
        /// <summary>
        /// when each absent v1 was first seen missing; Run puts a v1 out once the absence runs too
        /// long.
        /// </summary>
        private static readonly Dictionary<int, float> goneSince = new Dictionary<int, float>();

        public static bool Fighting => Active && phase == Phase.Fight;
        /// <summary>
        /// a v1 of this round who isn't out yet.
        /// </summary>
        public static bool InPlay(int id) => Active && V1s.Contains(id) && !outIds.Contains(id);
        /// <summary>
        /// the v1 ids, filled by Begin or StartFree; its count also scales minos prime's health in
        /// HealthFor.
        /// </summary>
        public static readonly List<int> V1s = new List<int>();

        public static void HostStart()
        {
            // only the host starts a round. it gathers the players, picks the minos, sends KStart,
            // and starts locally too.
            if (!Party.IAmHost) return;
            var players = new List<int>();
            foreach (var m in Party.Members) players.Add(m.Id);
            // the host's own id may be missing from Party.Members.
            if (!players.Contains(Room.MyId)) players.Add(Room.MyId);
            if (players.Count < 2) { PartyChat.System("Minos Prime needs at least 2 players: one Minos, one V1."); return; }

            int minos = int.MinValue;
            switch (PickMode)
            {
                // the host's choice counts only if that player is still in the party.
                case PickHost: if (players.Contains(hostChoiceHere)) minos = hostChoiceHere; break;
                case PickVolunteer:
                    // Volunteered works as the predicate: the host's own flag comes from
                    // iVolunteer, everyone else's from volunteers.
                    var vol = players.FindAll(Volunteered);
                    if (vol.Count > 0) minos = vol[UnityEngine.Random.Range(0, vol.Count)];
                    break;
            }
            if (minos == int.MinValue)
            {
                if (PickMode == PickHost) PartyChat.System("No one picked to be Minos (... on a player, MAKE MINOS): a random player is.");
                else if (PickMode == PickVolunteer) PartyChat.System("No volunteers: a random player is Minos.");
                // fallback for an absent choice or no volunteers. Random.Range on ints excludes
                // its top, so with players [4, 7, 9] it picks index 0, 1 or 2.
                minos = players[UnityEngine.Random.Range(0, players.Count)];
            }
            var v1s = players.FindAll(i => i != minos);
            // copied into locals so the message and the local Begin carry the same values.
            byte r = RulesMode; int lives = LivesSetting;
            KillNet.Send(RoundMessage, SendAll, w =>
            {
                // the order is minos id, rules, lives as a byte, the v1 count, then each v1 id,
                // the same as the KStart reads in HandleRound.
                w.Write(KStart); w.Write(minos); w.Write(r); w.Write((byte)lives); w.Write(v1s.Count);
                foreach (var v in v1s) w.Write(v);
            }, 0);
            // PartyWake.Begin is given the arena scene, Level P-1.
            Begin(minos, r, lives, v1s); PartyWake.Begin(Scene);
        }

        private static void Begin(int minos, byte r, int lives, List<int> v1s)
        {
            // a free switch in progress is ended first, so its spawned body goes away.
            if (Free) EndFree(quiet: true); // a round started by the host wins over a free one
            // lives are kept at 1 or more, whatever the message said.
            Active = true; MinosId = minos; rules = r; livesPer = Mathf.Max(1, lives);
            V1s.Clear(); V1s.AddRange(v1s);
            outIds.Clear(); readyIds.Clear(); goneSince.Clear();
            // e.g. 3 lives a v1 with 2 v1s gives a pool of 6; one life gives 0.
            LivesLeft = rules == RulesShared ? livesPer * V1s.Count : 0;
            // the round stays in Loading until Frame sees the arena set up in the right scene.
            phase = Phase.Loading; startedAt = phaseAt = Time.unscaledTime; sceneAt = -1f; absentSince = -1f;
            sentReady = awaitingVerdict = iAmOut = arenaReady = false; respawnAt = -1f;
            string who = minos == Room.MyId ? "YOU ARE" : $"{Typing.Escape(Party.NameOf(minos).ToUpperInvariant())} IS";
            PartyChat.Event($"<color=#DB5447>{who} MINOS PRIME</color>  ·  {RulesName(rules)}{(rules == RulesShared ? $" ({LivesLeft} LIVES)" : "")}");
            Plugin.Log.LogInfo($"minos: round begun, Minos {minos}, V1s {string.Join(", ", v1s)}, {RulesName(rules)}, {livesPer} a V1");
        }

        // ── messages ──
        public static void Handle(int from, byte type, BinaryReader r)
        {
            switch (type)
            {
                case SettingsMessage:
                    // settings count only from the party host; anyone else's are ignored.
                    if (IsHost(from)) { heardSelected = r.ReadBoolean(); heardPick = r.ReadByte(); heardRules = r.ReadByte(); heardLives = r.ReadByte(); heardChoice = r.ReadInt32(); }
                    break;
                case VolunteerMessage:
                    // accepted from any sender, and kept per sender id.
                    if (r.ReadBoolean()) volunteers.Add(from); else volunteers.Remove(from);
                    break;
                case RoundMessage: HandleRound(from, r); break;
                case StateMessage: MinosControl.HandleState(from, r); break;
                case AttackMessage: MinosControl.HandleAttack(from, r); break;
            }
        }

        private static bool IsHost(int id)
        {
            // true only for a listed party member flagged as host; an unknown id gives false.
            foreach (var m in Party.Members) if (m.Id == id && m.PartyHost) return true;
            return false;
        }

        private static void HandleRound(int from, BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case KStart:
                {
                    int minos = r.ReadInt32(); byte rules = r.ReadByte(); int lives = r.ReadByte();
                    int n = r.ReadInt32(); var v1s = new List<int>();
                    for (int i = 0; i < n; i++) v1s.Add(r.ReadInt32());
                    // a start counts only from the host, and only when this player follows the
                    // host.
                    if (!IsHost(from) || !Plugin.FollowHost.Value) return;
                    Begin(minos, rules, lives, v1s);
                    break;
                }
                case KReady:
                    // every client records ready senders, but only the minos acts on them.
                    readyIds.Add(from);
                    // a player who gets ready after the countdown or the fight began is sent that
                    // phase straight away, to them alone.
                    if (IAmMinos && phase == Phase.Countdown) KillNet.Send(RoundMessage, SendOne, w => { w.Write(KCountdown); }, from); // someone in late: catch them up
                    else if (IAmMinos && phase >= Phase.Fight) KillNet.Send(RoundMessage, SendOne, w => { w.Write(KGo); }, from);
                    break;
                case KCountdown:
                    // Phase is declared Loading, Waiting, Countdown, Fight, Over, so these <
                    // checks only move forward and ignore repeats. the countdown counts only from
                    // the minos.
                    if (Active && from == MinosId && phase < Phase.Countdown) SetPhase(Phase.Countdown);
                    break;
                case KGo:
                    if (Active && from == MinosId && phase < Phase.Fight) Go();
                    break;
                case KDied: // from a v1, heard by the minos
                    // only the minos judges a reported death.
                    if (IAmMinos) Judge(from);
                    break;
                case KVerdict:
                {
                    int who = r.ReadInt32(); bool back = r.ReadBoolean(); int left = r.ReadInt32();
                    // verdicts count only from this round's minos.
                    if (Active && from == MinosId) Verdict(who, back, left);
                    break;
                }
                case KFree:
                {
                    int id = r.ReadInt32(); string scene = r.ReadString();
                    // the serial is optional: if fewer than 4 bytes are left it is 0.
                    int serial = r.BaseStream.Length - r.BaseStream.Position >= 4 ? r.ReadInt32() : 0;
                    if (IsHost(from)) StartFree(id, scene, serial);
                    break;
                }
                case KFreeOff:
                {
                    int id = r.ReadInt32();
                    // ends only the current free switch, and only on the word of that minos or the
                    // host.
                    if (Free && id == MinosId && (from == MinosId || IsHost(from))) EndFree(quiet: true);
                    break;
                }
                case KEnd:
                {
                    byte win = r.ReadByte();
                    // an end counts from the minos, or from anyone when it says the v1s won.
                    if (Active && phase != Phase.Over && (from == MinosId || win == WinV1)) End(win, forfeit: false);
                    break;
                }
            }
        }

        private static void SetPhase(Phase p) { phase = p; phaseAt = Time.unscaledTime; }

        // ── frame ──
        public static void Frame(NewMovement nm, bool inLevel, bool paused)
        {
            // called every frame; SendSettings limits itself to changes and a 2 s repeat.
            SendSettings();
            if (Selected && PickMode == PickVolunteer) SendVolunteer();
            // remembered for CanFree and JoinFree, which run outside Frame.
            inLevelNow = inLevel && nm != null;
            V1HudOff.Frame(Active && IAmMinos && inLevelNow);

            if (!Active) { Hud.Hide(); return; }
            // a free switch has its own frame and none of the round's phases.
            if (Free) { FreeFrame(nm, Time.unscaledTime); return; }
            float now = Time.unscaledTime;
            // a pending scene means a load is under way, during which nothing below counts as
            // having left.
            string scene = SceneHelper.CurrentScene ?? ""; bool loading = SceneHelper.PendingScene != null;

            if (scene != Scene)
            {
                // out of the level once the arena's been up is the round being over for this player;
                // if the wake stopped without the arena ever coming up, the round never started
                if (arenaReady && !loading) { Plugin.Log.LogInfo("minos: out of the arena: the round's over for this player"); Stop(); return; }
                // gives the wake 8 s from the start before deciding the round never began.
                if (!arenaReady && !loading && !PartyWake.Active && now - startedAt > 8f)
                { Plugin.Log.LogInfo("minos: the round never started (the wake stopped)"); Stop(); return; }
                Hud.Hide();
                return;
            }
            // the time this client reached the arena scene; setup waits more than 1 s after it.
            if (sceneAt < 0) sceneAt = now;
            if (!arenaReady)
            {
                if (nm != null && inLevel && !loading && now - sceneAt > 1f)
                {
                    // Setup can fail; it is tried again every frame until it succeeds.
                    arenaReady = MinosArena.Setup(nm);
                    if (arenaReady) SetPhase(Phase.Waiting); // wait up to 15 s for the late ones
                }
                Hud.Show("", "", "LOADING THE ARENA", "");
                return;
            }
            if (!sentReady)
            {
                // once per round: the client marks itself ready and tells everyone.
                sentReady = true; readyIds.Add(Room.MyId);
                KillNet.Send(RoundMessage, SendAll, w => w.Write(KReady), 0);
            }

            if (IAmMinos) { MinosControl.KeepV1Away(nm); Run(now); }
            else Watch(now, nm);

            // only the minos ends the countdown, sending KGo and going at once; every other client
            // waits for that KGo.
            if (phase == Phase.Countdown && now - phaseAt >= CountdownLength && IAmMinos)
            { KillNet.Send(RoundMessage, SendAll, w => w.Write(KGo), 0); Go(); }
            // OverFor seconds after the end, every client leaves for the main menu.
            if (phase == Phase.Over && now - phaseAt > OverFor) { ToParty(); return; }
            // the arena is kept up until the round is over, and told whether the fight is on.
            if (phase != Phase.Over) MinosArena.Keep(phase == Phase.Fight);
            MinosControl.Frame();
            MinosControl.Report(now - phaseAt, phase == Phase.Fight);
            Hud.Update(now);
        }

        private static void Run(float now)
        {
            if (phase == Phase.Waiting)
            {
                // the countdown starts when every v1 is ready or no longer in the room, or after
                // ReadyWait, 15 s, whichever comes first.
                if (V1s.TrueForAll(id => readyIds.Contains(id) || !Present(id)) || now - phaseAt > ReadyWait)
                { KillNet.Send(RoundMessage, SendAll, w => w.Write(KCountdown), 0); SetPhase(Phase.Countdown); }
                return;
            }
            if (phase != Phase.Fight) return;
            // minos prime's death ends the round for the v1s before any absence check.
            if (MinosControl.Dead) { SendEnd(WinV1); return; } // minos prime killed: the v1s win
            foreach (int v in V1s)
            {
                if (outIds.Contains(v)) continue;
                // a v1 in the room again has its absence forgotten.
                if (Present(v)) { goneSince.Remove(v); continue; }
                // the first frame a v1 is missing only records the time.
                if (!goneSince.TryGetValue(v, out float since)) { goneSince[v] = now; continue; }
                // a player still in the party gets longer to come back
                if (now - since > (InParty(v) ? 30f : 5f)) { Plugin.Log.LogInfo($"minos: {v} left: out"); SendVerdict(v, false); }
            }
            // with every v1 out the minos wins; SendEnd ignores the call once the phase is Over.
            if (V1s.TrueForAll(outIds.Contains)) SendEnd(WinMinos);
        }

        private static void Watch(float now, NewMovement nm)
        {
            if (phase == Phase.Fight || phase == Phase.Waiting || phase == Phase.Countdown)
            {
                // a missing minos gets 30 s if still in the party and 6 s if not; after that this
                // client ends the round itself as a v1 win by forfeit.
                if (Present(MinosId)) absentSince = -1f;
                else if (absentSince < 0) absentSince = now;
                else if (now - absentSince > (InParty(MinosId) ? 30f : 6f))
                { Plugin.Log.LogInfo("minos: the Minos player left: the V1s win"); End(WinV1, forfeit: true); return; }
            }
            // a V1 away from the arena before the fight is put back in it
            if ((phase == Phase.Waiting || phase == Phase.Countdown) && nm != null && !nm.dead && MinosArena.Far(nm.transform.position))
            { Plugin.Log.LogInfo($"minos: this V1 was away from the arena (at {nm.transform.position}): put in it"); MinosArena.PlaceV1(nm); }
            // set by a verdict that gave a life back; fires once, then clears.
            if (respawnAt > 0 && now >= respawnAt)
            {
                respawnAt = -1f;
                // Random.Range(0, 8) on ints gives a spawn point index from 0 to 7.
                Spectate.ReviveAt(MinosArena.SpawnPoint(UnityEngine.Random.Range(0, 8)), 90f);
            }
        }

        /// <summary>
        /// present means this client or a peer in the room; party membership isn't checked here.
        /// </summary>
        private static bool Present(int id) => id == Room.MyId || Room.Peers.Contains(id);
        private static bool InParty(int id) => Party.Members.Exists(m => m.Id == id);

        private static void Go()
        {
            // reached by the minos when its countdown runs out, and by other clients when they
            // hear KGo.
            SetPhase(Phase.Fight);
            MinosArena.Wake();
            Plugin.Log.LogInfo("minos: GO");
        }

        #region rounds from the menu

        public static int FreeSerial => freeSerial;
        /// <summary>
        /// only the settings owner, in a level, outside a round, with no scene loading, can make
        /// someone minos prime here.
        /// </summary>
        public static bool CanFree => Mine && inLevelNow && !Round && SceneHelper.PendingScene == null;
        public static void HostFree(int id)
        {
            if (!CanFree) return;
            // picking the current free minos again turns them back.
            if (Free && MinosId == id) { HostUnfree(); return; }
            string scene = SceneHelper.CurrentScene ?? "";
            // the serial mixes Environment.TickCount with the host's id.
            int serial = Environment.TickCount * 31 + Room.MyId;
            // the order is id, scene name, serial, matching the KFree reads in HandleRound.
            KillNet.Send(RoundMessage, SendAll, w => { w.Write(KFree); w.Write(id); w.Write(scene); w.Write(serial); }, 0);
            StartFree(id, scene, serial);
        }
        public static void HostUnfree()
        {
            // sends KFreeOff for the current minos before ending locally, since EndFree clears
            // MinosId.
            if (!Mine || !Free) return;
            int id = MinosId;
            KillNet.Send(RoundMessage, SendAll, w => { w.Write(KFreeOff); w.Write(id); }, 0);
            EndFree(quiet: true);
        }

        private static void StartFree(int id, string scene, int serial)
        {
            // StartFree runs for the host's own pick, for each KFree heard, and from JoinFree.
            if (Free && MinosId == id) return; // a repeat of the same message
            if (Round) return;                 // a round always wins
            // "here" means this client is in the named scene with nothing loading.
            bool here = (SceneHelper.CurrentScene ?? "") == scene && SceneHelper.PendingScene == null;
            NewMovement nm = NewMovement.Instance;
            // the chosen player refuses when dead, out of the level or elsewhere, and tells
            // everyone so the others end it.
            if (id == Room.MyId && !(here && nm != null && !nm.dead && inLevelNow))
            {
                KillNet.Send(RoundMessage, SendAll, w => { w.Write(KFreeOff); w.Write(id); }, 0);
                PartyChat.System("Can't turn into Minos Prime right now (dead, or not in the level).");
                return;
            }
            // a client in another scene doesn't take part.
            if (!here) return;
            if (Free) EndFree(quiet: true); // whoever else had it is a v1 again

            Active = true; Free = true; MinosId = id; freeScene = scene; freeSerial = serial;
            V1s.Clear();
            // every other party member is a v1, plus this client if it isn't the minos.
            foreach (var m in Party.Members) if (m.Id != id && !V1s.Contains(m.Id)) V1s.Add(m.Id);
            if (id != Room.MyId && !V1s.Contains(Room.MyId)) V1s.Add(Room.MyId);
            outIds.Clear(); readyIds.Clear(); goneSince.Clear();
            // a free switch always uses one life with no pool.
            rules = MinosMode.RulesOneLife; livesPer = 1; LivesLeft = 0;
            phase = Phase.Fight; startedAt = phaseAt = Time.unscaledTime;
            // marked done so none of the round's arena or ready steps apply.
            arenaReady = sentReady = true; iAmOut = awaitingVerdict = false;
            absentSince = freeDeadAt = respawnAt = -1f;

            // only the chosen player's own client spawns the body.
            if (id == Room.MyId)
            {
                // standing on the ground below the player, not in the air
                Vector3 at = nm.transform.position;
                // drops the spawn point to the environment below within 40 units, ignoring
                // triggers; with nothing below it stays where the player is.
                if (Physics.Raycast(at, Vector3.down, out var hit, 40f, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                    at = hit.point;
                // facing the way the camera looks
                var cam = nm.cc != null ? nm.cc : MonoSingleton<CameraController>.Instance;
                float lookYaw = cam != null ? cam.transform.eulerAngles.y : nm.transform.eulerAngles.y;
                // if the body can't be made, everyone is told and this client stops.
                if (!Spawn(at, lookYaw)) { KillNet.Send(RoundMessage, SendAll, w => { w.Write(KFreeOff); w.Write(id); }, 0); Stop(); return; }
            }
            string who = id == Room.MyId ? "YOU ARE" : $"{Typing.Escape(Party.NameOf(id).ToUpperInvariant())} IS";
            PartyChat.Event($"<color=#DB5447>{who} MINOS PRIME</color>");
            Plugin.Log.LogInfo($"minos: {id} is Minos Prime in {scene}");
        }

        public static void JoinFree(int from, int sceneHash, int serial)
        {
            // a client not yet in a minos mode joins a free switch from a peer only in the same
            // level, compared by scene hash.
            if (Active) return;
            // the player whose free switch just ended is refused for 3 s, as is a client not in a
            // level.
            if (!inLevelNow || (from == freeEndedId && Time.unscaledTime - freeEndedAt < 3f)) return;
            string scene = SceneHelper.CurrentScene ?? "";
            if (SceneHash(scene) != sceneHash || !Room.Peers.Contains(from)) return;
            StartFree(from, scene, serial);
        }
        /// <summary>
        /// turns a scene name into an int so scenes can be compared without sending the name; null
        /// hashes like an empty name.
        /// </summary>
        public static int SceneHash(string scene) // FNV-1a
        {
            int h = unchecked((int)2166136261);
            string s = scene ?? "";
            // unchecked lets the multiply wrap past int range instead of throwing.
            for (int i = 0; i < s.Length; i++) unchecked { h = (h ^ s[i]) * 16777619; }
            return h;
        }
        public static int FreeSceneHash => SceneHash(freeScene);

        public static bool Spawn(Vector3 at, float yaw)
        {
            try
            {
                GameObject prefab = NetherWorld.PrefabFor(EnemyType.MinosPrime);
                // a missing prefab tells the player and returns false so the caller sends
                // KFreeOff.
                if (prefab == null) { Plugin.Log.LogWarning("minos: no Minos Prime in ULTRAKILL's list of enemies"); PartyChat.System("Couldn't make Minos Prime here (ULTRAKILL's list of enemies isn't loaded)."); return false; }
                var root = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
                // the name carries freeSerial, which StartFree sets before calling Spawn.
                root.name = "Torrara Minos Prime " + freeSerial;
                var minos = root.GetComponentInChildren<MinosPrime>(true);
                // an instance without a MinosPrime component is destroyed at once.
                if (minos == null) { UnityEngine.Object.Destroy(root); Plugin.Log.LogWarning("minos: the Minos Prime made has no MinosPrime"); return false; }
                // freeRoot is kept so EndFree can destroy the whole object.
                freeRoot = root; MinosControl.Body = minos;
                // the prefab may be inactive; the instance has to be active to run.
                if (!root.activeSelf) root.SetActive(true);
                Plugin.Log.LogInfo($"minos: Minos Prime made at {at}");
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"minos: couldn't make Minos Prime ({ex})"); return false; }
        }

        private static UnityEngine.GameObject freeRoot;
        private static bool inLevelNow;

        private static void FreeFrame(NewMovement nm, float now)
        {
            // the level changed or something's loading: back to v1
            if ((SceneHelper.CurrentScene ?? "") != freeScene || SceneHelper.PendingScene != null)
            {
                // leaving the level: the minos tells the others before ending locally.
                if (IAmMinos) { int id = MinosId; KillNet.Send(RoundMessage, SendAll, w => { w.Write(KFreeOff); w.Write(id); }, 0); }
                EndFree(quiet: false); return;
            }
            // peers who joined after the switch are added as v1s.
            foreach (int peer in Room.Peers) if (peer != MinosId && !V1s.Contains(peer)) V1s.Add(peer);
            if (!IAmMinos && !V1s.Contains(Room.MyId)) V1s.Add(Room.MyId);
            if (MinosControl.Body == null)
            {
                // with no body, the minos client ends at once; others give it 8 s from the start
                // to appear.
                if (IAmMinos || now - startedAt > 8f) { Plugin.Log.LogInfo("minos: no Minos Prime: back to V1"); EndFree(quiet: false); }
                else Hud.Hide();
                return;
            }
            if (IAmMinos)
            {
                MinosControl.KeepV1Away(nm);
                if (MinosControl.Dead)
                {
                    // the first dead frame starts the timer; after FreeBackAfter, 3 s, the minos
                    // tells everyone and goes back to v1.
                    if (freeDeadAt < 0) freeDeadAt = now;
                    else if (now - freeDeadAt > FreeBackAfter)
                    { int id = MinosId; KillNet.Send(RoundMessage, SendAll, w => { w.Write(KFreeOff); w.Write(id); }, 0); EndFree(quiet: false); return; }
                }
            }
            else if (Present(MinosId)) absentSince = -1f;
            else if (absentSince < 0f) absentSince = now;
            else if (now - absentSince > 6f) { Plugin.Log.LogInfo("minos: the Minos player left"); EndFree(quiet: true); return; }
            MinosControl.Frame();
            Hud.Update(now);
        }

        private static void EndFree(bool quiet)
        {
            if (!Free) return;
            // recorded for JoinFree's 3 s refusal.
            freeEndedAt = Time.unscaledTime; freeEndedId = MinosId;
            // read before Stop, which resets MinosId to int.MinValue.
            bool wasMine = IAmMinos; string who = wasMine ? "YOU ARE" : $"{Typing.Escape(Party.NameOf(MinosId).ToUpperInvariant())} IS";
            // falls back to the controlled body's object when no root was kept, e.g. on a client
            // that didn't spawn it.
            var root = freeRoot != null ? freeRoot : MinosControl.Body != null ? MinosControl.Body.gameObject : null;
            Stop();
            if (root != null) UnityEngine.Object.Destroy(root);
            if (wasMine)
            {
                // back to their own player, wherever they are in the level
                NewMovement nm = NewMovement.Instance;
                // only a living player is handed control back.
                if (nm != null && !nm.dead) nm.ActivatePlayer();
            }
            PartyChat.Event($"{who} V1 AGAIN");
            Plugin.Log.LogInfo("minos: back to V1");
        }

        #endregion

        #region death and the verdict

        public static void LocalDied(NewMovement nm)
        {
            // counts only in a round, for a v1 who isn't out, has no verdict pending, and only
            // before the end.
            if (!Round || IAmMinos || iAmOut || awaitingVerdict || phase == Phase.Over) return;
            // any error while hiding the death sequence is ignored so the report still goes out.
            try { if (nm.deathSequence != null) nm.deathSequence.gameObject.SetActive(false); } catch { }
            // blocks a second report until the verdict comes back.
            awaitingVerdict = true;
            KillNet.Send(RoundMessage, SendAll, w => w.Write(KDied), 0);
            Plugin.Log.LogInfo("minos: V1 down");
        }

        /// <summary>the minos's judgement: a v1's down and whether there's a life to spend (shared lives) or not.</summary>
        private static void Judge(int id)
        {
            // ignores unknown ids, players already out, and deaths after the end.
            if (!V1s.Contains(id) || outIds.Contains(id) || phase == Phase.Over) return;
            // e.g. shared lives with 2 left: back is true and 1 is left. one life, or an empty
            // pool: the v1 is out.
            bool back = rules == RulesShared && LivesLeft > 0;
            if (back) LivesLeft--;
            SendVerdict(id, back);
            if (V1s.TrueForAll(outIds.Contains)) SendEnd(WinMinos);
        }

        private static void SendVerdict(int id, bool back)
        {
            // captured so the message and the minos's own copy carry the same count.
            int left = LivesLeft;
            KillNet.Send(RoundMessage, SendAll, w =>
            {
                w.Write(KVerdict); w.Write(id); w.Write(back); w.Write(left);
            }, 0);
            // the minos applies its own verdict, because it ignores its own messages here.
            Verdict(id, back, left);
        }

        private static void Verdict(int id, bool back, int left)
        {
            // every client takes the lives count from the minos.
            LivesLeft = left;
            if (!back) outIds.Add(id);
            string who = id == Room.MyId ? "YOU" : $"{Typing.Escape(Party.NameOf(id).ToUpperInvariant())}";
            PartyChat.Event(back ? $"{who} DIED  ·  {left} LIVES LEFT" : $"<color=#DB5447>{who} {(id == Room.MyId ? "ARE" : "IS")} OUT</color>");
            // the rest is for the judged player alone.
            if (id != Room.MyId) return;
            awaitingVerdict = false;
            if (back)
            {
                // back into the arena in a few seconds
                respawnAt = Time.unscaledTime + RespawnAfter;
            }
            else
            {
                iAmOut = true;
                NewMovement nm = NewMovement.Instance;
                // an out player who is still dead is made a spectator.
                if (nm != null && nm.dead) Spectate.BeginFor(nm);
            }
        }

        public static bool Out => Active && iAmOut;
        /// <summary>
        /// -1 when no respawn is due, otherwise the seconds left, never below 0.
        /// </summary>
        public static float RespawnIn => respawnAt > 0 ? Mathf.Max(0f, respawnAt - UnityEngine.Time.unscaledTime) : -1f;
        public static bool WaitingVerdict => awaitingVerdict;

        #endregion

        #region the end

        private static void SendEnd(byte win)
        {
            // only the first end is sent.
            if (phase == Phase.Over) return;
            KillNet.Send(RoundMessage, SendAll, w => { w.Write(KEnd); w.Write(win); }, 0);
            End(win, forfeit: false);
        }

        private static void End(byte win, bool forfeit)
        {
            // the first end wins; later ones, whatever their winner, are ignored.
            if (phase == Phase.Over) return;
            winner = win; SetPhase(Phase.Over); respawnAt = -1f;
            Plugin.Log.LogInfo($"minos: round over, {(win == WinV1 ? "the V1s" : "Minos")} won{(forfeit ? " (Minos left)" : "")}");
            PartyChat.Event(win == WinV1 ? "<color=#DB5447>MINOS PRIME HAS FALLEN</color>" : "<color=#DB5447>MINOS PRIME WINS</color>");
        }

        public static bool Over => Active && phase == Phase.Over;
        public static bool V1sWon => winner == WinV1;
        /// <summary>
        /// int.MinValue means nobody.
        /// </summary>
        public static int MinosId { get; private set; } = int.MinValue;

        private static void ToParty()
        {
            Stop();
            // the party menu opens on arrival only when SteamNet.InLobby is true.
            PartyMenu.OpenOnMenu = SteamNet.InLobby;
            Party.LoadQuiet("Main Menu");
        }

        private static void Stop()
        {
            // does nothing when no mode is running. readyIds and goneSince are left as they are,
            // and Begin and StartFree clear them.
            if (!Active) return;
            MinosControl.Release();
            MinosArena.Forget();
            Active = false;
            Free = false; freeRoot = null; MinosId = int.MinValue;
            V1s.Clear(); outIds.Clear();
            Hud.Hide();
        }

        #endregion

        #region keeping their game to the run

        /// <summary>
        /// Harmony skips the original method when a prefix returns false, so these three restarts
        /// are refused during a round in the arena.
        /// </summary>
        [HarmonyPatch(typeof(OptionsMenuToManager), nameof(OptionsMenuToManager.RestartCheckpoint)), HarmonyPrefix]
        private static bool NoCheckpoint() => Allowed();
        [HarmonyPatch(typeof(OptionsMenuToManager), nameof(OptionsMenuToManager.RestartMission)), HarmonyPrefix]
        private static bool NoRestart() => Allowed();
        [HarmonyPatch(typeof(OptionsMenuToManager), nameof(OptionsMenuToManager.RestartMissionNoConfirm)), HarmonyPrefix]
        private static bool NoRestartNow() => Allowed();

        private static bool Allowed()
        {
            // allowed outside a round, and in a round when not in the arena scene.
            if (!Round || SceneHelper.CurrentScene != Scene) return true;
            PartyChat.System("Not during a Minos Prime round (QUIT MISSION leaves it).");
            return false;
        }

        #endregion

        #region hands and health

        /// <summary>minos prime's health is scaled by the number of v1s.</summary>
        public static bool HealthFor(EnemyIdentifier eid, out float times)
        {
            times = 1f;
            // any enemy other than minos prime, or no mode running, keeps a multiplier of 1 and
            // returns false.
            if (!Active || eid == null || eid.enemyType != EnemyType.MinosPrime) return false;
            // e.g. 3 v1s give 3 times the health; with no v1s the multiplier stays 1.
            times = Mathf.Max(1, V1s.Count);
            return true;
        }

        #endregion

        #region hud

        /// <summary>
        /// the &lt; and &gt;= checks on phase rely on this order.
        /// </summary>
        private enum Phase { Loading, Waiting, Countdown, Fight, Over }
        /// <summary>
        /// the big text last shown; SetBig restarts its pop whenever it changes.
        /// </summary>
        private static string bigWas = "";

        private static class Hud
        {
            /// <summary>
            /// made once by Build, the first time Show or Update runs.
            /// </summary>
            private static Canvas canvas;
            private static TMPro.TextMeshProUGUI top, sub, big, help, status;
            private static RectTransform reticle;
            private static readonly RectTransform[] chevrons = new RectTransform[4];
            /// <summary>
            /// the target key last marked; long.MinValue makes the first target start a fresh
            /// lock-on.
            /// </summary>
            private static long reticleOn = long.MinValue;
            private static float reticleSince;
            private static Sprite chevron;
            /// <summary>
            /// made on first use and cached.
            /// </summary>
            private static Sprite Chevron => chevron ? chevron : (chevron = MakeChevron());

            /// <summary>a smooth white chevron, anti-aliased, with alpha.</summary>
            private static Sprite MakeChevron()
            {
                // a 48 by 48 texture drawn with no mipmaps.
                const int size = 48;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color32[size * size];
                // the V runs from a down to b and back up to c.
                var a = new Vector2(5f, 34f); var b = new Vector2(24f, 13f); var c = new Vector2(43f, 34f);
                for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float d = Mathf.Min(Seg(p, a, b), Seg(p, b, c)); // distance to the V's two strokes
                    // coverage is full within 4 px of a stroke and falls to nothing at 5 px: d =
                    // 4.5 gives alpha 0.5, which smooths the edge.
                    float cov = Mathf.Clamp01(4.5f - d + 0.5f); px[y * size + x] = new Color32(255, 255, 255, (byte)(cov * 255));
                }
                tex.SetPixels32(px); tex.Apply();
                // also stores the sprite in chevron.
                return chevron = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            }
            private static float Seg(Vector2 p, Vector2 a, Vector2 b)
            {
                // t is where p projects onto the segment, clamped so a point past b measures to b
                // itself.
                var v = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, v) / v.sqrMagnitude);
                return Vector2.Distance(p, a + v * t);
            }

            public static void Hide() { if (canvas != null && canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false); }

            private static void Build()
            {
                // built once; later calls return straight away.
                if (canvas != null) return;
                canvas = Ui.Canvas("Torrara Minos Prime", 60, true);
                var t = canvas.transform;

                top = Ui.Text(t, "", 30f, Color.white, TMPro.TextAlignmentOptions.Center, 360f, 118f, 1200f, 40f);
                sub = Ui.Text(t, "", 22f, new Color(0.85f, 0.85f, 0.85f), TMPro.TextAlignmentOptions.Center, 360f, 158f, 1200f, 32f);
                big = Ui.Text(t, "", 120f, Color.white, TMPro.TextAlignmentOptions.Center, 160f, 380f, 1600f, 160f);
                // the big text may spill past its box instead of being cut.
                big.overflowMode = TMPro.TextOverflowModes.Overflow;
                status = Ui.Text(t, "", 26f, Ui.Red, TMPro.TextAlignmentOptions.Center, 360f, 940f, 1200f, 36f);
                help = Ui.Text(t, "", 19f, Color.white, TMPro.TextAlignmentOptions.Center, 160f, 982f, 1600f, 70f);
                help.enableWordWrapping = true;

                // the mark on minos prime's target: a dot in the middle and four chevrons around it
                reticle = Ui.Rect(t, "Target", 0f, 0f, 0f, 0f);
                reticle.pivot = new Vector2(0.5f, 0.5f);
                reticle.sizeDelta = Vector2.zero;
                for (int i = 0; i < 4; i++)
                {
                    var c = Ui.Rect(reticle, "Chevron", 0f, 0f, 22f, 22f);
                    c.pivot = c.anchorMin = c.anchorMax = new Vector2(0.5f, 0.5f);
                    c.sizeDelta = new Vector2(22f, 22f);
                    // a dark shade under the red chevron, nudged by 1.5 px
                    var shade = Ui.Picture(Ui.Fill(c, "Shade", 0), Chevron, new Color(0f, 0f, 0f, 0.75f)); ((RectTransform)shade.transform).offsetMin = new Vector2(1.5f, -1.5f); ((RectTransform)shade.transform).offsetMax = new Vector2(1.5f, -1.5f);
                    // the red mark is added after the shade, so it draws on top.
                    Ui.Picture(Ui.Fill(c, "Mark", 0), Chevron, Ui.Red);
                    chevrons[i] = c;
                }
                var dot = Ui.Rect(reticle, "Dot", 0f, 0f, 5f, 5f);
                dot.pivot = dot.anchorMin = dot.anchorMax = new Vector2(0.5f, 0.5f);
                dot.sizeDelta = new Vector2(5f, 5f);
                dot.anchoredPosition = Vector2.zero;
                Ui.Picture(dot, Ui.CircleFill, new Color(1f, 1f, 1f, 0.85f));
                reticle.gameObject.SetActive(false);

                // Ui.Refont is run once over the whole canvas, after all of its text exists.
                Ui.Refont(t);
            }

            public static void Show(string t, string s, string b, string st)
            {
                Build();
                if (!canvas.gameObject.activeSelf) canvas.gameObject.SetActive(true);
                // Show is used while loading: the help text and the target mark are cleared.
                top.text = t; sub.text = s; SetBig(b); status.text = st; help.text = "";
                reticle.gameObject.SetActive(false);
            }

            /// <summary>the big text pops in large and settles to its size when it changes.</summary>
            private static void SetBig(string b)
            {
                // a change restarts the pop; the same text keeps easing.
                if (b != bigWas) { bigWas = b; bigAt = Time.unscaledTime; }
                big.text = b;
                float f = Mathf.Clamp01((Time.unscaledTime - bigAt) / 0.5f);
                // an ease-out cubic from 1.4 to 1 over 0.5 s: 0.25 s in, f = 0.5 eases to 0.875
                // and the scale is 1.05.
                big.transform.localScale = Vector3.one * Mathf.Lerp(1.4f, 1f, 1f - Mathf.Pow(1f - f, 3f));
            }
            private static float bigAt;

            public static void Update(float now)
            {
                Build();
                if (!canvas.gameObject.activeSelf) canvas.gameObject.SetActive(true);
                string boss = IAmMinos ? "YOU" : $"{Typing.Escape(Party.NameOf(MinosMode.MinosId).ToUpperInvariant())}";
                // the v1s still in play, for the count shown under the title.
                int inPlayAlive = V1s.FindAll(InPlay).Count;
                top.text = IAmMinos ? "<color=#DB5447>YOU ARE MINOS PRIME</color>" : $"MINOS PRIME: <color=#DB5447>{boss}</color>";
                // a free switch shows no count or lives; only its minos gets a line.
                sub.text = Free ? (IAmMinos ? "BACK TO V1 WHEN HE DIES (OR THE HOST SAYS)" : "") : $"V1S LEFT {inPlayAlive}/{V1s.Count}" + (rules == RulesShared ? $"  ·  LIVES {LivesLeft}" : "  ·  ONE LIFE");
                string b = "", st = "";
                switch (phase)
                {
                    case Phase.Waiting: b = ""; st = "WAITING FOR EVERYONE"; break;
                    // e.g. 0.2 s in shows 3, 2.5 s shows 1; Max keeps it at 1 or more until KGo.
                    case Phase.Countdown: b = Mathf.Max(1, Mathf.CeilToInt(CountdownLength - (now - phaseAt))).ToString(); break;
                    // the fight word flashes for the first 1.2 s; a v1 in a free switch gets none.
                    case Phase.Fight: b = now - phaseAt < 1.2f ? (IAmMinos ? "JUDGEMENT" : Free ? "" : "FIGHT") : ""; break;
                    case Phase.Over: b = V1sWon ? "V1 WINS" : "MINOS PRIME WINS"; st = $"BACK TO THE PARTY IN {Mathf.Max(0, Mathf.CeilToInt(OverFor - (now - phaseAt)))}"; break;
                }
                if (phase == Phase.Fight && !IAmMinos)
                {
                    // a due respawn wins over a pending verdict, which wins over being out.
                    if (RespawnIn >= 0f) st = $"BACK IN {Mathf.CeilToInt(RespawnIn)}";
                    else if (awaitingVerdict) st = "DOWN...";
                    else if (iAmOut) st = "YOU'RE OUT: SPECTATING";
                }
                // after a free death the minos sees the seconds left until v1; otherwise it sees
                // whether MinosControl.Tired.
                if (phase == Phase.Fight && IAmMinos) st = Free && freeDeadAt > 0 ? $"BACK TO V1 IN {Mathf.Max(1, Mathf.CeilToInt(FreeBackAfter - (now - freeDeadAt)))}" :
                    MinosControl.Tired ? "CATCHING HIS BREATH" : "";
                SetBig(b);
                status.text = st;

                // the controls are shown to the minos only from waiting to the fight, and not
                // after a free death.
                help.text = IAmMinos && !(Free && freeDeadAt > 0) && (phase == Phase.Fight || phase == Phase.Countdown || phase == Phase.Waiting)
                    ? $"GROUND:  LEFT CLICK COMBO  ·  RIGHT CLICK PROJECTILE  ·  PUNCH UPPERCUT  ·  SLIDE DROPKICK  ·  JUMP\n" +
                      $"AIR:  LEFT CLICK DOWN SWING  ·  RIGHT CLICK RIDER KICK  ·  SLIDE DROP ATTACK  ·  " +
                      (MinosControl.TeleportLeft > 0f ? $"<color=#888888>DASH TELEPORT {MinosControl.TeleportLeft:0.0}</color>" : "DASH TELEPORT") +
                      $"  ·  {UkThirdPerson.KeyName()} {(MinosControl.FirstPerson ? "BEHIND HIM" : "HIS EYES")}"
                    : "";

                Reticle();
            }

            private static void Reticle()
            {
                // the mark shows only for the minos, in the fight, with a target.
                bool has = MinosControl.TargetHead(out Vector3 world);
                bool show = IAmMinos && phase == Phase.Fight && has;
                Camera cam = MonoSingleton<CameraController>.Instance != null ? MonoSingleton<CameraController>.Instance.cam : null;
                if (!show || cam == null) { reticle.gameObject.SetActive(false); return; }
                // aimed one unit below the head.
                Vector3 sp = cam.WorldToScreenPoint(world - Vector3.up * 1f);
                // a point behind the camera gets no mark.
                if (sp.z <= 0) { reticle.gameObject.SetActive(false); return; }
                var canvasRect = (RectTransform)canvas.transform;
                // screen pixels are scaled to canvas units, with the mark anchored at the canvas's
                // bottom-left corner.
                float x = sp.x / Screen.width * canvasRect.rect.width, y = sp.y / Screen.height * canvasRect.rect.height;
                reticle.anchorMin = reticle.anchorMax = Vector2.zero;
                reticle.anchoredPosition = new Vector2(x, y);
                reticle.gameObject.SetActive(true);

                float now = Time.unscaledTime;
                // a new target starts the lock-on again
                long target = MinosControl.TargetKey;
                // a different target key restarts the lock-on.
                if (target != reticleOn) { reticleOn = target; reticleSince = now; }
                float t = Mathf.Clamp01((now - reticleSince) / 0.22f);
                float k = 1f - (1f - t) * (1f - t) * (1f - t); // settle in fast, then a little breathing
                // the spacing shrinks with depth, 900 / depth held between 22 and 54, starts 2.6
                // times wider, and wobbles by 2.5 once locked: at depth 20 it settles around 45.
                float dist = Mathf.Clamp(900f / Mathf.Max(sp.z, 1f), 22f, 54f) * Mathf.Lerp(2.6f, 1f, k) + Mathf.Sin(now * 5f) * 2.5f * k;
                // the whole mark turns from 90 degrees to 0 as it locks on.
                float spin = Mathf.Lerp(90f, 0f, k);
                reticle.localEulerAngles = new Vector3(0, 0, spin);
                for (int i = 0; i < 4; i++)
                {
                    // the chevrons sit at 0, 90, 180 and 270 degrees; i = 1 gives dir (1, 0), to
                    // the right.
                    float az = i * 90f;
                    var dir = new Vector2(Mathf.Sin(az * Mathf.Deg2Rad), Mathf.Cos(az * Mathf.Deg2Rad));
                    chevrons[i].anchoredPosition = dir * dist;
                    chevrons[i].localEulerAngles = new Vector3(0, 0, -az); // arrows point at the target
                    chevrons[i].localScale = Vector3.one * Mathf.Lerp(1.4f, 1f, k);
                }
            }
        }

        #endregion
    }
}
