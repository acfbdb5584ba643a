/*
 * Records a level run as a stream of timestamped events and saves it as a replay with a JSON
 * summary and a picture, then lists, loads and deletes saved replays. Frame, called once per
 * frame, starts a run on entering a level and ends it on leaving, while Write appends each event
 * to a temp file: input changes, authority changes, marks, hits and the network messages passed in
 * through Heard and Sent. Harmony patches on kills, style points, checkpoints, bosses, arenas and
 * the level's end fill the run's summary. Save builds the header and summary, then queues the
 * compression onto one ordered task chain, guarded by fileLock, and End later queues the temp
 * file's deletion behind it. Load reads the gzip file back as a header plus a list of Rec records.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;

namespace Torrara
{
    [HarmonyPatch]
    internal static class Replay
    {
        /// <summary>
        /// Type bytes for the records the recorder writes itself, always with a sender of -1. Load
        /// returns every record by its type byte alone, so a reader can only tell these apart from
        /// the passed-through network channels by these values.
        /// </summary>
        public const byte AuthorityEvent = 250, RestartEvent = 251, CheckpointEvent = 252, MarkEvent = 253, HitEvent = 249, InputEvent = 248;
        /// <summary>
        /// Load rejects a file whose leading string differs from this, and any file whose version
        /// number is above Version; older versions are still read.
        /// </summary>
        private const string Magic = "KCR1";
        private const int Version = 1;
        /// <summary>
        /// One player's identity and colours as stored in a replay header. ColorIndex is -1 when no
        /// colour was recorded, and an empty colour string means none was set.
        /// </summary>
        [System.Serializable]
        public sealed class PlayerMeta
        {
            public int Id;
            public string Name = "";
            public string SteamId = "";
            public string Body = "", Lights = "", Wings = "";
            public int ColorIndex = -1;
        }

        /// <summary>
        /// The JSON header at the start of every replay file. Players is not serialized; it travels
        /// as the parallel Player* arrays, so Pack must run before ToJson and Unpack after
        /// FromJson.
        /// </summary>
        [System.Serializable]
        public sealed class Header
        {
            public string Scene = "";
            public int Me, Authority;
            public float Length;
            public int[] PlayerIds = new int[0], PlayerColors = new int[0];
            public string[] PlayerNames = new string[0], PlayerSteam = new string[0], PlayerBody = new string[0], PlayerLights = new string[0], PlayerWings = new string[0];
            [NonSerialized] public PlayerMeta[] Players = new PlayerMeta[0];

            /// <summary>
            /// Flattens Players into one array per field, all of the same length, turning null
            /// strings into "".
            /// </summary>
            public void Pack()
            {
                int n = Players.Length;
                PlayerIds = new int[n]; PlayerColors = new int[n];
                PlayerNames = new string[n]; PlayerSteam = new string[n];
                PlayerBody = new string[n]; PlayerLights = new string[n]; PlayerWings = new string[n];
                for (int i = 0; i < n; i++)
                {
                    PlayerMeta p = Players[i];
                    PlayerIds[i] = p.Id; PlayerColors[i] = p.ColorIndex;
                    PlayerNames[i] = p.Name ?? ""; PlayerSteam[i] = p.SteamId ?? "";
                    PlayerBody[i] = p.Body ?? ""; PlayerLights[i] = p.Lights ?? ""; PlayerWings[i] = p.Wings ?? "";
                }
            }
            /// <summary>
            /// Rebuilds Players from the arrays, with the count taken from PlayerIds alone. Shorter
            /// or missing arrays fill the gaps with defaults: with 3 ids and 2 colours, the third
            /// player gets ColorIndex -1.
            /// </summary>
            public void Unpack()
            {
                int n = PlayerIds != null ? PlayerIds.Length : 0;
                Players = new PlayerMeta[n];
                for (int i = 0; i < n; i++)
                    Players[i] = new PlayerMeta
                    {
                        Id = PlayerIds[i],
                        ColorIndex = At(PlayerColors, i, -1),
                        Name = At(PlayerNames, i), SteamId = At(PlayerSteam, i),
                        Body = At(PlayerBody, i), Lights = At(PlayerLights, i), Wings = At(PlayerWings, i)
                    };
            }
            /// <summary>
            /// Yields "" for a null array, an index past its end or a null element.
            /// </summary>
            private static string At(string[] a, int k) { return a != null && k < a.Length && a[k] != null ? a[k] : ""; }
            private static int At(int[] a, int k, int or) { return a != null && k < a.Length ? a[k] : or; }
        }

        /// <summary>
        /// One record read back from a file: the run clock in seconds, the sender id (-1 for the
        /// recorder's own events), the type byte and the payload.
        /// </summary>
        public struct Rec { public float T; public int From; public byte Type; public byte[] Data; }

        /// <summary>
        /// The summary saved as the .json next to each .kcr, which List reads to fill the replays
        /// page. Arrays with one entry per item run in parallel, for example Weapons, WeaponSeconds
        /// and WeaponColors.
        /// </summary>
        [System.Serializable]
        public sealed class Info
        {
            public string File = "";
            public string Scene = "", Level = "", Difficulty = "";
            public string[] Players = new string[0];
            public float Length, Seconds, Style;
            public int Kills;
            public long Date;
            public string Rank = "", TimeRank = "", KillsRank = "", StyleRank = "";
            public bool Finished;
            public int Restarts;
            public int LowestHp = 100;
            public int SecretsFound, SecretsTotal;
            public bool TookDamage, MajorUsed;
            public int[] TimeRanks = new int[0], KillRanks = new int[0], StyleRanks = new int[0];
            public int[] Hp = new int[0];
            public float[] MarkTimes = new float[0];
            public string[] MarkLabels = new string[0];
            public float[] Bookmarks = new float[0];
            public float[] KillTimes = new float[0];
            public string[] KillTypes = new string[0], KillWeapons = new string[0];
            public string[] Weapons = new string[0];
            public float[] WeaponSeconds = new float[0];
            public int[] WeaponColors = new int[0];
            public string[] StyleNames = new string[0];
            public int[] StyleCounts = new int[0], StylePoints = new int[0];
            public string UserTags = "";

            /// <summary>
            /// Date holds the ticks of the run's local start time, so this rebuilds that moment.
            /// </summary>
            public DateTime When { get { return new DateTime(Date, DateTimeKind.Local); } }
            /// <summary>
            /// The file name without its folder or extension. Find matches replays by this key, and
            /// the .png and .json share it.
            /// </summary>
            public string Key { get { return Path.GetFileNameWithoutExtension(File); } }
            public string Picture { get { return Path.ChangeExtension(File, ".png"); } }
            public string Meta { get { return Path.ChangeExtension(File, ".json"); } }
        }

        /// <summary>
        /// All state of the run now being recorded. Clock counts seconds of unpaused play, and
        /// every event timestamp and summary time is measured on it.
        /// </summary>
        private sealed class Run
        {
            public DateTime Start;
            public string Scene = "", Name = "", TmpPath = "";
            public StatsManager Stats;
            public FileStream Tmp;
            public BinaryWriter W;
            public readonly List<int> Ids = new List<int>();
            /// <summary>
            /// PictureAt is the run clock at which the picture is taken. HpAt is the clock at which
            /// the next health sample is due.
            /// </summary>
            public float Clock, PictureAt = 6f, HpAt;
            /// <summary>
            /// Stays below zero until the level's end sets it; after that, Frame saves once Clock
            /// passes it.
            /// </summary>
            public float FinishAt = -1f;
            /// <summary>
            /// Both start at -1, which no real input can match, so the first frame always writes an
            /// input record.
            /// </summary>
            public int InputBits = -1, InputArm = -1;
            public bool Pictured, SavedOnce, Done;
            public int Checkpoints;
            /// <summary>
            /// Starts at int.MinValue so the first frame writes an authority record. Save also
            /// treats this value as "never written".
            /// </summary>
            public int LastAuthority = int.MinValue;
            public int LowestHp = 100;
            public readonly List<int> Hp = new List<int>();
            public readonly List<float> MarkTimes = new List<float>();
            public readonly List<float> Bookmarks = new List<float>();
            public readonly List<float> KillTimes = new List<float>();
            public readonly List<string> MarkLabels = new List<string>();
            public readonly List<string> KillTypes = new List<string>();
            public readonly List<string> KillWeapons = new List<string>();
            public readonly Dictionary<string, float> WeaponSeconds = new Dictionary<string, float>();
            public readonly Dictionary<string, int> WeaponColors = new Dictionary<string, int>();
            public readonly Dictionary<string, int> StyleCounts = new Dictionary<string, int>(), StylePoints = new Dictionary<string, int>();
            public string Rank = "";
            public bool Finished;
        }

        /// <summary>
        /// The single run being recorded, or null. Frame, the patches and Save all read this field.
        /// </summary>
        private static Run run;
        /// <summary>
        /// Level name and length of the most recent save, shown by LastSavedLabel.
        /// </summary>
        private static string lastSaved;
        /// <summary>
        /// Reads FistControl's private field currentVarNum directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<FistControl, int> armNum = AccessTools.FieldRefAccess<FistControl, int>("currentVarNum");
        public static int ArmOf(FistControl fc)
        {
            // Clamped so that a valid arm fits in a byte below 255. The value 255 means the field
            // could not be read, and Frame uses it as well when there is no FistControl.
            try { return Mathf.Clamp(armNum(fc), 0, 254); } catch { return 255; }
        }
        #region Marks
        // Owner's id, the enemy's path in that level, the part and the force and the point struck there.
        public static void EnemyHit(uint id, string part, Vector3 force, Vector3 point, float multiplier, float crit, byte flags, string hitter)
        {
            // The fields go out in this fixed order, with strings length-prefixed by BinaryWriter.
            // The result becomes one HitEvent record with sender -1.
            if (!Recording) return;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(id); w.Write(part ?? "");
                w.Write(force.x); w.Write(force.y); w.Write(force.z);
                w.Write(point.x); w.Write(point.y); w.Write(point.z);
                w.Write(multiplier); w.Write(crit); w.Write(flags);
                w.Write(hitter ?? "");
                w.Flush();
                byte[] data = ms.ToArray();
                Write(-1, HitEvent, data, 0, data.Length);
            }
        }

        // ============================================================
        //  Where the files live, and when to record at all
        // ============================================================

        public static string Folder
        {
            // Sits under BepInEx's plugin folder. Replays, summaries, pictures and temp files all
            // share this one folder.
            get { return Path.Combine(Paths.PluginPath, "Torrara", "replays"); }
        }

        /// <summary>
        /// False once the run is done (its final save has been made) and while a replay is being
        /// played or about to be, so nothing is recorded during playback.
        /// </summary>
        public static bool Recording { get { return run != null && !run.Done && !ReplayPlayer.Active && !ReplayPlayer.Pending; } }
        public static bool Playing { get { return ReplayPlayer.Active; } }
        public static string RunClock { get { return run != null ? Clock(run.Clock) : "--:--"; } }
        public static string LastSavedLabel { get { return !string.IsNullOrEmpty(lastSaved) ? lastSaved : "NO REPLAY SAVED YET"; } }
        public static string MarksLabel
        {
            get
            {
                // Bookmarks are numbered from 1 with the clock format, for example "MARK 2  ·
                // 1:05".
                if (run == null || run.Bookmarks.Count == 0) return "No marks yet.";
                List<string> lines = new List<string>();
                for (int i = 0; i < run.Bookmarks.Count; i++) lines.Add(string.Format("MARK {0}  ·  {1}", i + 1, Clock(run.Bookmarks[i])));
                return string.Join("\n", lines);
            }
        }
        // The channels that ride along into the file, so it opens the way the room was played.
        public static bool Keeps(byte type)
        {
            // Heard and Sent pass a network message into the file only when its channel is listed
            // here.
            switch (type)
            {
                case KillNet.PlayerState: case V1Body.Moves: case EnemySync.Snapshot: case EnemySync.Died: case EnemySync.Woken: case Shots.Fired: case WorldSync.Broke:
                case Voice.VoiceMessage: case Profiles.ProfileMessage: case Profiles.StatusMessage: case RemotePlayers.HeldMessage: case LevelEvents.Message: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Covers every channel Keeps accepts except the voice and profile messages, and adds enemy
        /// damage and reset, PvP, spectate and sandbox messages.
        /// </summary>
        public static bool LevelType(byte type)
        {
            switch (type)
            {
                case KillNet.PlayerState: case V1Body.Moves: case EnemySync.Snapshot: case EnemySync.Damage: case EnemySync.Died: case EnemySync.Woken: case EnemySync.Reset:
                case Shots.Fired: case WorldSync.Broke: case Pvp.HitMessage: case Pvp.ParriedMessage: case Pvp.BledMessage: case Pvp.ShotParriedMessage:
                case Spectate.CheckpointMessage: case Spectate.ReviveMessage: case Spectate.LetInMessage: case RemotePlayers.HeldMessage: case SandboxSync.Placed: case SandboxSync.Place:
                case SandboxSync.Removed: case SandboxSync.Moved: case SandboxSync.Want: case SandboxSync.Changed: case LevelEvents.Message:
                    return true;
                default: return false;
            }
        }
        #endregion

        #region Recording
        /// <summary>
        /// Runs once per frame. Its order matters: an ended run is closed before a new one may
        /// begin, so a scene change ends the old run and can start the next in the same frame.
        /// </summary>
        public static void Frame(bool inGame, bool loading, bool paused, NewMovement nm)
        {
            try
            {
                // During playback, or just before it, any live run is ended (and saved if it
                // qualifies) and nothing else happens.
                if (ReplayPlayer.Active || ReplayPlayer.Pending) { if (run != null) End(); return; }
                string scene = SceneHelper.CurrentScene ?? "";
                StatsManager st = inGame ? MonoSingleton<StatsManager>.Instance : null;

                // Run-ending checks are skipped while loading, so a load screen never cuts a run
                // short on its own.
                if (run != null && !loading)
                    if (scene != run.Scene || !inGame || st != run.Stats || !Plugin.ReplaysOn.Value) End();

                if (run == null && inGame && !loading && nm != null && st != null && Plugin.ReplaysOn.Value
                    && Party.IsLevel(scene))
                    Begin(scene, st);

                // While paused or loading, the clock does not advance and nothing is sampled. A
                // done run also stops here each frame until End clears it.
                if (run == null || run.Done || paused || loading) return;

                // Uses unscaled time, so slow motion does not stretch the replay clock. The cap
                // stops one long hitch from adding more than maximumDeltaTime.
                run.Clock += Mathf.Min(Time.unscaledDeltaTime, Time.maximumDeltaTime);
                // Buttons held and the arm in use, written only when they change.
                try
                {
                    InputManager im = MonoSingleton<InputManager>.Instance;
                    PlayerInput pin = im != null ? im.InputSource : null;
                    if (pin != null)
                    {
                        // Bit flags: Fire1 1, Fire2 2, Punch 4, Hook 8. Holding Fire1 and Hook
                        // gives 9, sent as the first byte of a two-byte record with the arm byte
                        // second.
                        int bits = (pin.Fire1.IsPressed ? 1 : 0) | (pin.Fire2.IsPressed ? 2 : 0)
                            | (pin.Punch.IsPressed ? 4 : 0) | (pin.Hook.IsPressed ? 8 : 0);
                        FistControl fc = MonoSingleton<FistControl>.Instance;
                        int arm = fc != null ? ArmOf(fc) : 255;
                        if (bits != run.InputBits || arm != run.InputArm)
                        {
                            run.InputBits = bits; run.InputArm = arm;
                            Write(-1, InputEvent, new byte[] { (byte)bits, (byte)arm }, 0, 2);
                        }
                    }
                }
                catch { }
                // The replay ends with the level, not with the time limit running out.
                if (run.FinishAt > 0 && run.Clock >= run.FinishAt && !run.Done) { Save(final: true); PartyChat.Event("REPLAY SAVED (" + Clock(run.Clock) + ")"); return; }
                // The authority's id in a shared room, our own id otherwise. The first frame
                // always writes it, as LastAuthority starts at int.MinValue.
                int owner = Room.Shared ? Room.AuthorityId : Room.MyId;
                if (owner != run.LastAuthority)
                { run.LastAuthority = owner; Write(-1, AuthorityEvent, BitConverter.GetBytes(owner), 0, 4); }
                // Samples health four times per run-clock second, so a 60-second run stores about
                // 240 values. LowestHp starts at 100, so it only drops if health ever falls below
                // that.
                if (nm != null && run.Clock >= run.HpAt)
                {
                    run.HpAt = run.Clock + 0.25f;
                    // A dead player counts as 0, and health is clamped to 0–200.
                    int hp = nm.dead ? 0 : Mathf.Clamp(nm.hp, 0, 200);
                    run.Hp.Add(hp);
                    if (hp < run.LowestHp) run.LowestHp = hp;
                }
                if (nm != null && !nm.dead)
                {
                    // Time per weapon adds this frame's uncapped unscaled delta. The colour is
                    // overwritten each frame with the last one seen.
                    int color; string kind = WeaponName(out color);
                    if (kind.Length > 0)
                    {
                        float s; run.WeaponSeconds.TryGetValue(kind, out s);
                        run.WeaponSeconds[kind] = s + Time.unscaledDeltaTime;
                        run.WeaponColors[kind] = color;
                    }
                }

                // Pictured is set before the coroutine starts, so only one attempt is made per
                // run, even if that attempt fails.
                if (!run.Pictured && run.Clock >= run.PictureAt && Host.Current != null)
                {
                    run.Pictured = true;
                    Host.Current.StartCoroutine(TakePicture(Path.Combine(Folder, run.Name + ".png")));
                }
            }
            catch (Exception e)
            {
                // Any failure drops the whole run: Discard closes and deletes the temp file
                // without saving.
                Plugin.Log.LogWarning("replay: recording went wrong (" + e.Message + "); this run isn't kept");
                Discard();
            }
        }

        /// <summary>
        /// Creates the temp file that Write appends to. The final name is the start time plus the
        /// scene with unsafe characters replaced, for example "20240101-120000 scene". The temp
        /// file is shared for read and write so that Save's copy can read it while recording goes
        /// on.
        /// </summary>
        private static void Begin(string scene, StatsManager st)
        {
            Directory.CreateDirectory(Folder);
            DateTime started = DateTime.Now;
            Run r = new Run { Scene = scene, Stats = st, Start = started,
                Name = string.Format("{0:yyyyMMdd-HHmmss} {1}", started, Safe(scene)),
                TmpPath = Path.Combine(Folder, string.Format(".recording-{0}.tmp", started.Ticks)) };
            r.Tmp = new FileStream(r.TmpPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            r.W = new BinaryWriter(r.Tmp);
            run = r;
            // Our own id is always the first entry in the player list.
            Note(Room.MyId);
            Plugin.Log.LogInfo("replay: recording " + scene);
        }

        /// <summary>
        /// Makes a final save if the level ended but the run is not yet done. If the run was saved
        /// before by hand, it saves again so that save stays current. A run that was never saved is
        /// thrown away.
        /// </summary>
        private static void End()
        {
            Run r = run;
            if (r == null) return;
            if (r.FinishAt > 0 && !r.Done) Save(final: true);
            else if (r.SavedOnce && !r.Done) Save(final: false);
            Plugin.Log.LogInfo("replay: stopped recording (" + Clock(r.Clock) + (r.SavedOnce ? ", saved" : ", not saved") + ")");
            // Always deletes the temp file. The deletion waits on the chain behind any compression
            // already queued for it.
            Close(r, delete: true);
            run = null;
        }

        /// <summary>
        /// Unlike End, this never saves.
        /// </summary>
        private static void Discard()
        {
            if (run != null) Close(run, delete: true);
            run = null;
        }

        /// <summary>
        /// Flushes and closes under fileLock, so the close cannot land in the middle of a record
        /// being written. The deletion goes through Later rather than happening at once, so a
        /// pending compression still finds the file.
        /// </summary>
        private static void Close(Run r, bool delete)
        {
            try
            {
                lock (fileLock)
                {
                    if (r.W != null) r.W.Flush();
                    if (r.Tmp != null) r.Tmp.Dispose();
                }
                string tmp = r.TmpPath;
                // tmp is copied into a local so the queued action keeps this run's path.
                if (delete && File.Exists(tmp)) Later(() => File.Delete(tmp));
            }
            catch { }
        }

        /// <summary>
        /// Keeps each sender id once, in the order first seen. Save and MakeInfo build their player
        /// lists from this.
        /// </summary>
        private static void Note(int id) { if (run != null && !run.Ids.Contains(id)) run.Ids.Add(id); }

        // The events go to disk as they come, stamped with when they happened.
        private static void Write(int from, byte type, byte[] data, int offset, int length)
        {
            // Each record is the clock (4-byte float), the sender (4-byte int), the type (1 byte),
            // the length (2-byte ushort) and the payload, so 11 bytes plus the data. A payload
            // over 65535 bytes is dropped, since its length would not fit the ushort.
            Run r = run;
            if (r == null || r.Done || length < 0 || length > 65535) return;
            // Holding the lock for the whole record means Save's flush and length snapshot always
            // fall on a record boundary.
            lock (fileLock)
            {
                r.W.Write(r.Clock);
                r.W.Write(from);
                r.W.Write(type);
                r.W.Write((ushort)length);
                r.W.Write(data, offset, length);
            }
        }

        /// <summary>
        /// A negative sender is ignored. A kept message adds its sender to the replay's players,
        /// and its bytes from offset to the end become the payload.
        /// </summary>
        public static void Heard(int from, byte type, byte[] data, int offset)
        {
            if (!Recording || from < 0 || !Keeps(type)) return;
            Note(from); Write(from, type, data, offset, data.Length - offset);
        }

        /// <summary>
        /// Our own outgoing messages are recorded with our id as the sender.
        /// </summary>
        public static void Sent(byte type, byte[] data, int offset)
        {
            if (!Recording || !Keeps(type)) return;
            Note(Room.MyId); Write(Room.MyId, type, data, offset, data.Length - offset);
        }

        // ============================================================
        //  Saving
        // ============================================================

        public static void SaveNow()
        {
            // A run whose final save is done can still be saved again. It is written as a
            // non-final save, and it stays done.
            if (!Recording && (run == null || !run.Done)) { PartyChat.System("Nothing to save: replays record in a level."); return; }
            Save(final: false);
            PartyChat.Event("REPLAY SAVED (" + Clock(run.Clock) + ")");
        }

        /// <summary>
        /// A bookmark holds only its clock time. The MarkEvent record has an empty payload.
        /// </summary>
        public static void Mark()
        {
            if (!Recording) { PartyChat.System("Marks are for a run being recorded (in a level)."); return; }
            run.Bookmarks.Add(run.Clock);
            Write(-1, MarkEvent, new byte[0], 0, 0);
            Plugin.Log.LogInfo("replay: marked " + Clock(run.Clock));
            PartyChat.Event("MARKED " + Clock(run.Clock));
        }

        // `run` may change while the compression below is still running; it keeps the run
        // it started with rather than the one being made now.
        private static void Save(bool final)
        {
            // The summary, header and file length are fixed here on the calling thread. Only the
            // file copy and compression run later on the chain.
            Run r = run;
            if (r == null) return;
            try
            {
                Info it = MakeInfo(r, final);
                Header h = new Header
                {
                    Scene = r.Scene, Me = Room.MyId,
                    Authority = r.LastAuthority == int.MinValue ? Room.MyId : r.LastAuthority,
                    Length = r.Clock
                };
                List<PlayerMeta> ps = new List<PlayerMeta>();
                foreach (int id in r.Ids)
                {
                    // The colours they had on, so the viewer can make them again.
                    Profiles.Info profile = id == Room.MyId ? Profiles.Mine : Profiles.Of(id);
                    ps.Add(new PlayerMeta
                    {
                        Id = id, Name = Profiles.NameOf(id),
                        SteamId = profile.SteamId.ToString(), ColorIndex = profile.ColorIndex,
                        Body = Hex(profile.Body), Lights = Hex(profile.Lights), Wings = Hex(profile.Wings)
                    });
                }
                // Fallback so the header always names at least one player.
                if (ps.Count == 0) ps.Add(new PlayerMeta { Id = Room.MyId, Name = Profiles.NameOf(Room.MyId) });
                h.Players = ps.ToArray();
                h.Pack();
                string headerJson = JsonUtility.ToJson(h), metaJson = JsonUtility.ToJson(it, true);
                string kcr = it.File, meta = it.Meta, tmp = r.TmpPath;
                long length;
                // The length is taken under the lock after a flush. The copy then takes exactly
                // this many bytes, whole records only, and anything recorded after this call is
                // left for a later save.
                lock (fileLock) { r.W.Flush(); length = r.Tmp.Length; }
                r.SavedOnce = true;
                // A final save marks the run done, which stops all recording for it (see
                // Recording).
                if (final) r.Done = true;
                // Updated as soon as the save is queued, before the file is written.
                lastSaved = Party.LevelName(r.Scene).ToUpperInvariant() + "  ·  " + Clock(r.Clock);

                // The .kcr is a gzip stream holding the magic, the version, the header JSON and
                // then the temp file's raw records unchanged, which is the order Load reads them
                // in.
                Later(() =>
                {
                    try
                    {
                        string part = kcr + ".part";
                        using (FileStream src = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                        using (FileStream dst = new FileStream(part, FileMode.Create))
                        using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(dst, System.IO.Compression.CompressionLevel.Fastest))
                        using (BinaryWriter w = new BinaryWriter(gz))
                        {
                            // This flush pushes the header into the gzip stream before the raw
                            // bytes are written around the BinaryWriter, so the header comes
                            // first.
                            w.Write(Magic); w.Write(Version); w.Write(headerJson); w.Flush();
                            byte[] buf = new byte[64 * 1024];
                            long left = length;
                            while (left > 0)
                            {
                                // Stops early if the temp file holds less than the snapshot
                                // length.
                                int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                                if (n <= 0) break;
                                gz.Write(buf, 0, n); left -= n;
                            }
                        }
                        // Writing to .part first means an old replay with the same name is
                        // replaced only after the new one is fully compressed. The summary JSON is
                        // written after the move.
                        if (File.Exists(kcr)) File.Delete(kcr);
                        File.Move(part, kcr);
                        File.WriteAllText(meta, metaJson);
                        Plugin.Log.LogInfo(string.Format("replay: saved {0} ({1} KB{2})", Path.GetFileName(kcr),
                            new FileInfo(kcr).Length / 1024, final ? ", the level's end" : ""));
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't save " + Path.GetFileName(kcr) + " (" + e.Message + ")"); }
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't save (" + e.Message + ")"); }
        }

        /// <summary>
        /// Copies the run's lists into arrays and adds the game's own stats, the difficulty name
        /// and sorted weapon and style tables.
        /// </summary>
        private static Info MakeInfo(Run r, bool final)
        {
            Info it = new Info
            {
                File = Path.Combine(Folder, r.Name + ".kcr"),
                Scene = r.Scene, Level = Party.LevelName(r.Scene).ToUpperInvariant(),
                Length = r.Clock,
                Date = r.Start.Ticks,
                Finished = r.Finished, Rank = r.Rank, LowestHp = r.LowestHp,
                Hp = r.Hp.ToArray(), MarkTimes = r.MarkTimes.ToArray(),
                MarkLabels = r.MarkLabels.ToArray(),
                Bookmarks = r.Bookmarks.ToArray(),
                KillTimes = r.KillTimes.ToArray(), KillTypes = r.KillTypes.ToArray(), KillWeapons = r.KillWeapons.ToArray()
            };
            List<string> people = new List<string>();
            foreach (int id in r.Ids) people.Add(Profiles.NameOf(id));
            it.Players = people.ToArray();
            try
            {
                // A stored difficulty 0–5 maps to the name at that index; any other value leaves
                // Difficulty as "".
                int d = MonoSingleton<PrefsManager>.Instance.GetInt("difficulty", 0);
                string[] dif = { "HARMLESS", "LENIENT", "STANDARD", "VIOLENT", "BRUTAL", "UKMD" };
                it.Difficulty = d >= 0 && d < dif.Length ? dif[d] : "";
            }
            catch { }

            // The run's own stats, read even once they went with their level (a save when the
            // run ends after the scene changed): a destroyed object still holds its fields.
            StatsManager s = r.Stats;
            // The cast to object makes this a plain reference check. Unity's own == would report a
            // destroyed StatsManager as null.
            if ((object)s != null)
            {
                it.Seconds = s.seconds; it.Kills = s.kills; it.Style = s.stylePoints;
                it.Restarts = s.restarts; it.TookDamage = s.tookDamage; it.MajorUsed = s.majorUsed;
                it.SecretsFound = s.secrets; it.SecretsTotal = s.secretObjects != null ? s.secretObjects.Length : 0;
                it.TimeRanks = s.timeRanks ?? new int[0]; it.KillRanks = s.killRanks ?? new int[0]; it.StyleRanks = s.styleRanks ?? new int[0];
                try
                {
                    // GetRanks returns text with markup, and Plain strips the tags off.
                    it.TimeRank = Plain(s.GetRanks(s.timeRanks, s.seconds, true, false));
                    it.KillsRank = Plain(s.GetRanks(s.killRanks, s.kills, false, false));
                    it.StyleRank = Plain(s.GetRanks(s.styleRanks, s.stylePoints, false, false));
                }
                catch { }
            }

            // Weapons are sorted by time held, most first, and colours are looked up by name.
            // Style entries below are sorted by points, most first, and a missing count comes out
            // as 0.
            List<KeyValuePair<string, float>> ws = new List<KeyValuePair<string, float>>(r.WeaponSeconds);
            ws.Sort((a, b) => b.Value.CompareTo(a.Value));
            it.Weapons = new string[ws.Count]; it.WeaponSeconds = new float[ws.Count]; it.WeaponColors = new int[ws.Count];
            for (int i = 0; i < ws.Count; i++)
            {
                it.Weapons[i] = ws[i].Key; it.WeaponSeconds[i] = ws[i].Value;
                r.WeaponColors.TryGetValue(ws[i].Key, out it.WeaponColors[i]);
            }
            List<KeyValuePair<string, int>> st = new List<KeyValuePair<string, int>>(r.StylePoints);
            st.Sort((a, b) => b.Value.CompareTo(a.Value));
            it.StyleNames = new string[st.Count]; it.StyleCounts = new int[st.Count]; it.StylePoints = new int[st.Count];
            for (int i = 0; i < st.Count; i++)
            {
                it.StyleNames[i] = st[i].Key; it.StylePoints[i] = st[i].Value;
                r.StyleCounts.TryGetValue(st[i].Key, out it.StyleCounts[i]);
            }
            return it;
        }

        /// <summary>
        /// Saves a 640×124 strip cut from the middle of the screen.
        /// </summary>
        private static IEnumerator TakePicture(string path)
        {
            // The screen can only be captured once the frame has finished rendering.
            yield return new WaitForEndOfFrame();
            Texture2D shot = null; RenderTexture cut = null;
            try
            {
                shot = ScreenCapture.CaptureScreenshotAsTexture();
                // This is the fraction of screen height that keeps the strip's proportions. On
                // 1920×1080 it is 1920/640×124/1080 ≈ 0.344, so the blit samples heights 0.328 to
                // 0.672 (372 pixels), and both axes shrink by 3.
                float aspect = shot.width / 640f * 124f / shot.height;
                cut = RenderTexture.GetTemporary(640, 124);
                Graphics.Blit(shot, cut, new Vector2(1f, aspect), new Vector2(0f, 0.5f - aspect / 2f));
                RenderTexture prev = RenderTexture.active;
                // ReadPixels reads from the active render texture, so cut is made active briefly
                // and the previous target is put back afterwards.
                RenderTexture.active = cut;
                Texture2D tex = new Texture2D(640, 124, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 640, 124), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                byte[] png = tex.EncodeToPNG();
                UnityEngine.Object.Destroy(tex);
                File.WriteAllBytes(path, png);
            }
            catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't take the run's picture (" + e.Message + ")"); }
            finally
            {
                // The temporary render texture and the screenshot are freed even when encoding or
                // writing fails.
                if (cut != null) RenderTexture.ReleaseTemporary(cut);
                if (shot != null) UnityEngine.Object.Destroy(shot);
            }
        }

        /// <summary>
        /// Remembers the kill count before Death runs, but only for an enemy that is not already
        /// dead. -1 means the kill should be skipped.
        /// </summary>
        [HarmonyPatch(typeof(EnemyIdentifier), "Death", new Type[] { typeof(bool) })]
        [HarmonyPrefix]
        private static void DeathBefore(EnemyIdentifier __instance, out int __state)
        {
            __state = -1;
            try { if (Recording && __instance != null && !__instance.dead && run.Stats != null) __state = run.Stats.kills; } catch { }
        }

        /// <summary>
        /// A kill is logged only if the game's kill count actually rose during Death. It gets the
        /// clock time, the enemy type and the weapon held at that moment.
        /// </summary>
        [HarmonyPatch(typeof(EnemyIdentifier), "Death", new Type[] { typeof(bool) })]
        [HarmonyPostfix]
        private static void DeathAfter(EnemyIdentifier __instance, int __state)
        {
            try
            {
                if (__state < 0 || !Recording || run.Stats == null || run.Stats.kills <= __state || __instance == null) return;
                run.KillTimes.Add(run.Clock);
                run.KillTypes.Add(__instance.enemyType.ToString());
                int color;
                run.KillWeapons.Add(WeaponName(out color));
            }
            catch { }
        }

        /// <summary>
        /// Remembers the style points before AddPoints runs, so the postfix can measure what it
        /// added.
        /// </summary>
        [HarmonyPatch(typeof(StyleHUD), "AddPoints")]
        [HarmonyPrefix]
        private static void StyleBefore(out int __state)
        {
            __state = -1;
            try { if (Recording && run.Stats != null) __state = run.Stats.stylePoints; } catch { }
        }

        /// <summary>
        /// Adds to a per-move tally keyed by the move's plain, trimmed, upper-case name. Calls that
        /// added no points, or whose name comes out empty, are skipped.
        /// </summary>
        [HarmonyPatch(typeof(StyleHUD), "AddPoints")]
        [HarmonyPostfix]
        private static void StyleAfter(StyleHUD __instance, string pointID, int __state)
        {
            try
            {
                if (__state < 0 || !Recording || run.Stats == null || string.IsNullOrEmpty(pointID)) return;
                int got = run.Stats.stylePoints - __state;
                if (got <= 0) return;
                string name = Plain(__instance.GetLocalizedName(pointID)).Trim().ToUpperInvariant();
                if (name.Length == 0) return;
                int c; run.StyleCounts.TryGetValue(name, out c); run.StyleCounts[name] = c + 1;
                int p; run.StylePoints.TryGetValue(name, out p); run.StylePoints[name] = p + got;
            }
            catch { }
        }

        /// <summary>
        /// Adds a timeline mark labelled "CP 1", "CP 2" and so on, and writes a CheckpointEvent
        /// whose 4-byte payload is the checkpoint's path id from EnemySync.
        /// </summary>
        [HarmonyPatch(typeof(CheckPoint), "ActivateCheckPoint")]
        [HarmonyPostfix]
        private static void CheckpointReached(CheckPoint __instance)
        {
            try
            {
                if (!Recording || __instance == null) return;
                run.Checkpoints++;
                run.MarkTimes.Add(run.Clock);
                run.MarkLabels.Add(string.Format("CP {0}", run.Checkpoints));
                Write(-1, CheckpointEvent, BitConverter.GetBytes(EnemySync.PathId(__instance.transform)), 0, 4);
            }
            catch { }
        }

        /// <summary>
        /// Writes an empty RestartEvent each time a respawn happens at a checkpoint.
        /// </summary>
        [HarmonyPatch(typeof(CheckPoint), "OnRespawn")]
        [HarmonyPostfix]
        private static void Restarted()
        {
            try { if (Recording) Write(-1, RestartEvent, new byte[0], 0, 0); } catch { }
        }

        /// <summary>
        /// Adds one timeline mark per boss name; a missing or blank name becomes "BOSS".
        /// </summary>
        [HarmonyPatch(typeof(BossHealthBar), "Start")]
        [HarmonyPostfix]
        private static void BossAppeared(BossHealthBar __instance)
        {
            try
            {
                if (!Recording || __instance == null) return;
                string name = (__instance.bossName ?? "BOSS").Trim().ToUpperInvariant();
                if (name.Length == 0) name = "BOSS";
                if (run.MarkLabels.Contains(name)) return; // reunions re-show the bar
                run.MarkTimes.Add(run.Clock);
                run.MarkLabels.Add(name);
            }
            catch { }
        }

        /// <summary>
        /// Remembers whether the arena was already active before Activate ran.
        /// </summary>
        [HarmonyPatch(typeof(ActivateArena), "Activate")]
        [HarmonyPrefix]
        private static void ArenaBefore(ActivateArena __instance, out bool __state) { __state = __instance != null && __instance.activated; }

        /// <summary>
        /// Marks an arena only when it turns from inactive to active.
        /// </summary>
        [HarmonyPatch(typeof(ActivateArena), "Activate")]
        [HarmonyPostfix]
        private static void ArenaAfter(ActivateArena __instance, bool __state)
        {
            try
            {
                if (Recording && __instance != null && !__state && __instance.activated)
                {
                    // Trigger volumes announce themselves several times
                    if (run.MarkTimes.Count == 0 || run.Clock - run.MarkTimes[run.MarkTimes.Count - 1] > 3f)
                    { run.MarkTimes.Add(run.Clock); run.MarkLabels.Add("ARENA"); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs when the game sends its end-of-level stats. It reads the final rank text with the
        /// tags stripped and marks the run finished.
        /// </summary>
        [HarmonyPatch(typeof(StatsManager), "SendInfo")]
        [HarmonyPostfix]
        private static void LevelEnd()
        {
            try
            {
                if (!Recording) return;
                FinalRank fr = MonoSingleton<FinalRank>.Instance;
                run.Rank = fr != null && fr.totalRank != null ? Plain(fr.totalRank.text).Trim() : "";
                run.Finished = true;
                // Keep the last few seconds past the level's end, then save: one recording per level.
                if (run.FinishAt < 0) run.FinishAt = run.Clock + 8f;
            }
            catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't save at the level's end (" + e.Message + ")"); }
        }

        #endregion

        #region Reading the files back
        /// <summary>
        /// Names by weapon slot (slot 1 is index 0). The alternate table is used when the held
        /// weapon is an alternate version.
        /// </summary>
        private static readonly string[] Kinds = { "REVOLVER", "SHOTGUN", "NAILGUN", "RAILCANNON", "ROCKET LAUNCHER" };
        private static readonly string[] AltKinds = { "ALT REVOLVER", "JACKHAMMER", "SAWBLADE LAUNCHER", "RAILCANNON", "ROCKET LAUNCHER" };

        /// <summary>
        /// Builds a label for the held weapon. Slots 1–5 use the tables above, and any other slot
        /// uses the object's name in upper case. If the weapon's descriptor has a different name,
        /// it is appended as "KIND · VARIANT". Returns "" if no weapon is active. color gets the
        /// descriptor's variation colour, or 0.
        /// </summary>
        private static string WeaponName(out int color)
        {
            color = 0;
            GunControl gun = MonoSingleton.GetInstance(typeof(GunControl)) as GunControl;
            GameObject cw = gun != null ? gun.currentWeapon : null;
            if (cw == null || !cw.activeInHierarchy) return "";
            int slot = gun.currentSlotIndex - 1;
            WeaponIdentifier wid;
            bool alt = cw.TryGetComponent(out wid) && wid.alternateVersion;
            string kind = slot >= 0 && slot < Kinds.Length ? (alt ? AltKinds[slot] : Kinds[slot]) : cw.name.ToUpperInvariant();
            string variant = "";
            WeaponIcon icon;
            if (cw.TryGetComponent(out icon) && icon.weaponDescriptor != null)
            {
                variant = (icon.weaponDescriptor.weaponName ?? "").ToUpperInvariant();
                color = (int)icon.weaponDescriptor.variationColor;
            }
            return variant.Length > 0 && variant != kind ? kind + " · " + variant : kind;
        }

        /// <summary>
        /// Removes tags without being greedy: "&lt;color=red&gt;S&lt;/color&gt;" becomes "S". A
        /// null input gives "".
        /// </summary>
        private static string Plain(string s) { return Regex.Replace(s ?? "", "<.*?>", ""); }
        /// <summary>
        /// A fully transparent colour counts as unset and gives "". Any other colour gives RRGGBB
        /// without alpha.
        /// </summary>
        private static string Hex(Color32 c) { return c.a != 0 ? ColorUtility.ToHtmlStringRGB(c) : ""; }

        /// <summary>
        /// Replaces each character not allowed in a file name with '_'.
        /// </summary>
        private static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        // The replays page's own tools.
        public static string FolderFor(Info i) { return Path.GetDirectoryName(i.File) ?? Folder; }

        /// <summary>
        /// Creates the folder first, so the link always opens something. Backslashes become slashes
        /// for the file URL.
        /// </summary>
        public static void OpenFolder()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                Application.OpenURL("file:///" + Folder.Replace('\\', '/'));
            }
            catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't open the folder (" + e.Message + ")"); }
        }

        /// <summary>
        /// A replay is listed only when both its .json and .kcr exist. File is reset to the .kcr
        /// actually found, so the stored path does not matter. A broken summary is logged and
        /// skipped. The result is sorted newest first.
        /// </summary>
        public static List<Info> List()
        {
            List<Info> all = new List<Info>();
            try
            {
                if (!Directory.Exists(Folder)) return all;
                foreach (string json in Directory.GetFiles(Folder, "*.json"))
                {
                    try
                    {
                        string kcr = Path.ChangeExtension(json, ".kcr");
                        if (!File.Exists(kcr)) continue;
                        Info it = JsonUtility.FromJson<Info>(File.ReadAllText(json));
                        if (it == null) continue;
                        it.File = kcr;
                        all.Add(it);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't read " + Path.GetFileName(json) + " (" + e.Message + ")"); }
                }
                all.Sort((a, b) => b.Date.CompareTo(a.Date));
            }
            catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't list the replays (" + e.Message + ")"); }
            return all;
        }

        /// <summary>
        /// Rereads every summary on each call and returns the first one whose key matches, or null.
        /// </summary>
        public static Info Find(string key)
        {
            foreach (Info it in List()) if (it.Key == key) return it;
            return null;
        }

        /// <summary>
        /// Removes the replay, its summary and its picture, whichever of them exist.
        /// </summary>
        public static void Delete(Info i)
        {
            try
            {
                foreach (string f in new[] { i.File, i.Meta, i.Picture })
                    if (File.Exists(f)) File.Delete(f);
                Plugin.Log.LogInfo("replay: deleted " + Path.GetFileName(i.File));
            }
            catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't delete " + Path.GetFileName(i.File) + " (" + e.Message + ")"); }
        }

        /// <summary>
        /// Returns true only when a header was read. The records stay in file order. The loop ends
        /// cleanly when the stream runs out exactly at a record boundary, and a record whose data
        /// is cut short is dropped together with anything after it.
        /// </summary>
        public static bool Load(Info i, out Header header, out List<Rec> recs)
        {
            header = null;
            recs = new List<Rec>();
            try
            {
                using (FileStream fs = new FileStream(i.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
                using (BinaryReader r = new BinaryReader(new BufferedStream(gz, 64 * 1024)))
                {
                    if (r.ReadString() != Magic) throw new Exception("not a Torrara replay");
                    int v = r.ReadInt32();
                    if (v > Version) throw new Exception("made by a newer Torrara (version " + v + ")");
                    header = JsonUtility.FromJson<Header>(r.ReadString());
                    if (header != null) header.Unpack();
                    while (true)
                    {
                        float t;
                        try { t = r.ReadSingle(); }
                        catch (EndOfStreamException) { break; }
                        int from = r.ReadInt32();
                        byte type = r.ReadByte();
                        // The length is read as a ushort, matching what Write stored.
                        int len = r.ReadUInt16();
                        byte[] data = r.ReadBytes(len);
                        if (data.Length < len) break;
                        recs.Add(new Rec { T = t, From = from, Type = type, Data = data });
                    }
                }
                return header != null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("replay: couldn't read " + Path.GetFileName(i.File) + " (" + e.Message + ")"); return false; }
        }

        /// <summary>
        /// Whole minutes and seconds: 125.7 gives m = 2 and s = 5, shown as "2:05".
        /// </summary>
        public static string Clock(float seconds)
        {
            int m = (int)(seconds / 60f), s = (int)(seconds - m * 60f);
            return string.Format("{0}:{1:00}", m, s);
        }
        #endregion
        #region The files being written
        // One in order line: the end-of-level compression queues here too, so a following
        // replay's start can never overtake or trample an earlier one's work.
        private static readonly object fileLock = new object();
        /// <summary>
        /// Starts out completed, so the first queued action runs straight away on the thread pool.
        /// </summary>
        private static Task chain = Task.FromResult(0);
        /// <summary>
        /// Each action runs after the one before it, in the order they were queued. Every action
        /// catches its own errors, so one failure never stops the rest of the chain.
        /// </summary>
        private static void Later(Action a)
        {
            lock (fileLock)
                chain = chain.ContinueWith(_ => { try { a(); } catch (Exception e) { Plugin.Log.LogWarning("replay: file work went wrong (" + e.Message + ")"); } });
        }
        #endregion
    }
}
