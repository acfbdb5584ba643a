/*
 * Keeps one Info record for the local player and one for each remote room id, and exchanges them
 * through KillNet. Frame first rebuilds the local record in Me from config, Steam and game
 * singletons, then sends status, profile and ping messages on their timers. Handle decodes the
 * same messages from peers into their records, and it answers pings with pongs that feed a
 * smoothed round-trip time. Avatars asks Steam for each record's picture asynchronously and turns
 * finished results into textures on later frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Steamworks;
using HarmonyLib;

namespace Torrara
{
    // Every lobby member's profile (name, colour, look, gun paint, hat) and
    // status (state, hp, flags, level, time, rank, difficulty). Status goes out
    // four times a second, the profile on any change or at least every 3s,
    // pings every 2s.
    internal static class Profiles
    {
        /// <summary>
        /// Message ids are passed to KillNet.Send and matched in Handle's switch.
        /// </summary>
        public const byte ProfileMessage = 31, StatusMessage = 32, PingMessage = 34, PongMessage = 35;
        public const byte StateMenu = 0, StatePlaying = 1, StateDead = 2, StateDone = 3;
        /// <summary>
        /// Each flag is a separate bit so Me can OR several into one byte; the eight values use all
        /// eight bits.
        /// </summary>
        public const byte FlagCheckpoint = 1, FlagBlueSkull = 2, FlagRedSkull = 4, FlagUnderwater = 8,
            FlagPaused = 16, FlagSpectating = 32, FlagRevivable = 64,
            FlagWatching = 128;

        /// <summary>
        /// One player's last known profile and status; Mine is rebuilt by Me, remote entries are
        /// written by Handle.
        /// </summary>
        public sealed class Info
        {
            public int Id;
            public ulong SteamId;
            public string SteamName = "";
            public int ColorIndex = -1;     // -1 = derived from the id
            public Color32 Body, Lights, Wings;     // 0 alpha = stock colours
            public readonly bool[] Painted = new bool[10];
            public readonly Color[] Paint = new Color[30];
            public int PaintVersion;
            public float ProfileAt = -100f;
            public string Code = "";        // the world this player shares, empty = local/none
            public int Hat;                 // 0 = none
            public int Hp = 100;
            public byte State;
            public byte Flags;
            public string Scene = "";
            public float Seconds;
            public string Rank = "";
            public int Difficulty = -1;     // this player's GameDifficulty index, -1 unknown
            public float StatusAt = -100f;
            /// <summary>
            /// Stays -1 until the first pong, which lets Handle take that first sample unsmoothed.
            /// </summary>
            public float Ping = -1f;
            public Texture2D Avatar;
            public bool AvatarAsked;
            public bool Muted;
            public float Volume = 1f;

            /// <summary>
            /// True when a status arrived within the last 3 s; StatusAt starts at -100, so a new
            /// entry is stale.
            /// </summary>
            public bool Fresh => Time.unscaledTime - StatusAt < 3f;
            /// <summary>
            /// An in-range ColorIndex picks that swatch; otherwise the Steam id, or the room id
            /// when the Steam id is 0, modulo the 9 swatches picks one, e.g. SteamId 20 gives 20 %
            /// 9 = 2, YELLOW.
            /// </summary>
            public Color Color => ColorIndex >= 0 && ColorIndex < Colors.Length
                ? Colors[ColorIndex].Item2
                : Colors[(int)((SteamId != 0 ? SteamId : (uint)Id) % (ulong)Colors.Length)].Item2;
        }

        // Swatches for the lobby window; choosing one is a plain option.
        public static readonly (string, Color)[] Colors =
        {
            ("RED", new Color(1f, 0.22f, 0.2f)),
            ("ORANGE", new Color(1f, 0.55f, 0.15f)),
            ("YELLOW", new Color(1f, 0.88f, 0.2f)),
            ("GREEN", new Color(0.3f, 0.95f, 0.35f)),
            ("CYAN", new Color(0.25f, 0.8f, 1f)),
            ("BLUE", new Color(0.35f, 0.5f, 1f)),
            ("PURPLE", new Color(0.62f, 0.35f, 1f)),
            ("PINK", new Color(1f, 0.45f, 0.8f)),
            ("WHITE", new Color(0.95f, 0.95f, 0.95f)),
        };

        /// <summary>
        /// Remote players keyed by room id; Mine is kept apart so Forget leaves it alone.
        /// </summary>
        static readonly Dictionary<int, Info> others = new Dictionary<int, Info>();
        public static readonly Info Mine = new Info();
        /// <summary>
        /// Starting at -100 makes the first Frame send status, profile and ping and read the paint
        /// at once.
        /// </summary>
        static float statusAt = -100f, profileAt = -100f, pingAt = -100f, paintAt = -100f;
        /// <summary>
        /// Key of the last profile sent; a different ProfileKey triggers a resend.
        /// </summary>
        static string sentProfile = "";

        /// <summary>
        /// Our own nonzero room id returns Mine and stamps the id; any other id gets an entry
        /// created on first use, so a lookup of an unknown id adds it to others.
        /// </summary>
        public static Info Of(int id)
        {
            if (id == Room.MyId && id != 0) { Mine.Id = id; return Mine; }
            if (!others.TryGetValue(id, out var i)) others[id] = i = new Info { Id = id };
            return i;
        }
        public static bool Has(int id) => id == Room.MyId || others.ContainsKey(id);
        public static IEnumerable<Info> All()
        {
            yield return Mine;
            foreach (var i in others.Values) yield return i;
        }
        /// <summary>
        /// Unlike Of, this creates no entry; unknown ids or empty Steam names fall back to
        /// Party.NameOf.
        /// </summary>
        public static string NameOf(int id)
        {
            var i = id == Room.MyId ? Mine : others.TryGetValue(id, out var o) ? o : null;
            return i != null && !string.IsNullOrEmpty(i.SteamName) ? i.SteamName : Party.NameOf(id);
        }
        /// <summary>
        /// Goes through Of, so it adds an entry for an unseen id; the name is escaped before it is
        /// wrapped in the colour tag.
        /// </summary>
        public static string Colored(int id) => $"<color=#{Ui.Hex(Of(id).Color)}>{Typing.Escape(NameOf(id))}</color>";

        // GameDifficulty: 0 Harmless, 1 Lenient, 2 Standard, 3 Violent, 4 Brutal, 5 Ultrakill.
        public static string DifficultyName(int d)
        {
            switch (d)
            {
                case 0: return "HARMLESS";
                case 1: return "LENIENT";
                case 2: return "STANDARD";
                case 3: return "VIOLENT";
                case 4: return "BRUTAL";
                case 5: return "UKMD";
                default: return "";
            }
        }
        /// <summary>
        /// Returns -1 when reading the prefs singleton throws, and 0 when the pref is absent.
        /// </summary>
        public static int MyDifficulty()
        {
            try { return MonoSingleton<PrefsManager>.Instance.GetInt("difficulty", 0); }
            catch { return -1; }
        }

        // -- outbound ---------------------------------------------------------

        public static void Frame(NewMovement nm, bool inLevel, bool paused)
        {
            // Failures are swallowed and logged at most every 30 s; because this reuses profileAt,
            // a logged failure also restarts the 3 s profile timer.
            try
            {
                // Me runs before the connection check, so Mine is refreshed even while offline.
                Me(nm, inLevel, paused);
                if (!KillNet.Connected) return;
                float now = Time.unscaledTime;
                if (now - statusAt > 0.25f) { statusAt = now; SendStatus(); }
                var key = ProfileKey();
                if (key != sentProfile || now - profileAt > 3f) { sentProfile = key; profileAt = now; SendProfile(); }
                // Pings are skipped when the party holds only us.
                if (now - pingAt > 2f && Party.Members.Count > 1)
                {
                    pingAt = now;
                    // The payload is our send time; the pong echoes it back, so Handle measures
                    // the round trip with our own clock.
                    KillNet.Send(PingMessage, KillNet.ToEveryone, w => w.Write(now));
                }
                Avatars();
            }
            catch (Exception e)
            {
                if (Time.unscaledTime - profileAt > 30f) { profileAt = Time.unscaledTime; Plugin.Log.LogWarning($"profiles: {e.Message}"); }
            }
        }

        /// <summary>
        /// Rebuilds Mine on every call; Flags is cleared and set again, so a flag lasts only while
        /// its condition holds.
        /// </summary>
        static void Me(NewMovement nm, bool inLevel, bool paused)
        {
            var m = Mine;
            m.Id = Room.MyId;
            // The Steam id is read once; a failed read leaves it 0 and is retried next frame.
            if (m.SteamId == 0 && ServerList.SteamUp)
            {
                try { m.SteamId = SteamClient.SteamId.Value; m.SteamName = SteamClient.Name ?? ""; }
                catch { }
            }
            if (string.IsNullOrEmpty(m.SteamName)) m.SteamName = Party.MyName;
            m.ColorIndex = Plugin.MyColor.Value;
            m.Code = ServerList.Code;
            m.Hat = Plugin.Hat.Value;
            m.Body = ParseColor(Plugin.BodyColour.Value);
            m.Lights = ParseColor(Plugin.LightsColour.Value);
            m.Wings = ParseColor(Plugin.WingsColour.Value);
            if (Time.unscaledTime - paintAt > 2f)       // read our gun paint lazily
            { paintAt = Time.unscaledTime; ReadPaint(m); }

            m.Scene = SceneHelper.CurrentScene ?? "";
            m.Difficulty = MyDifficulty();
            m.Flags = 0;
            // Outside a level or without a movement component, report the menu state with full hp
            // and no flags.
            if (!inLevel || nm == null)
            { m.State = StateMenu; m.Hp = 100; return; }

            m.Hp = nm.hp;
            m.State = nm.dead ? StateDead : StatePlaying;
            var stats = MonoSingleton<StatsManager>.Instance;
            if (stats != null)
            {
                m.Seconds = stats.seconds;
                // the level result screen is up: finished
                if (stats.infoSent && !stats.endlessMode)
                {
                    m.State = StateDone;
                    if (string.IsNullOrEmpty(m.Rank)) m.Rank = FinalRankLetter();
                }
                else m.Rank = "";
            }
            // checkpointAt is stamped by the CheckPoint hook below, so the flag stays on for 4 s
            // after a touch.
            if (Time.unscaledTime - checkpointAt < 4f) m.Flags |= FlagCheckpoint;
            try
            {
                var fc = MonoSingleton<FistControl>.Instance;
                if (fc != null && fc.heldObject != null)
                {
                    // The held item's type picks the blue or the red skull flag.
                    if (fc.heldObject.itemType == ItemType.Skull) m.Flags |= FlagBlueSkull;
                    else if (fc.heldObject.itemType == ItemType.Skull2) m.Flags |= FlagRedSkull;
                }
            }
            catch { }
            try
            {
                var u = MonoSingleton<UnderwaterController>.Instance;
                if (u != null && u.inWater) m.Flags |= FlagUnderwater;
            }
            catch { }
            if (paused) m.Flags |= FlagPaused;
            if (Spectate.Active) m.Flags |= FlagSpectating;
            if (Spectate.Revivable) m.Flags |= FlagRevivable;
            if (Spectate.IsWatching) m.Flags |= FlagWatching;
        }

        // The stock end screen's letter ("S +", "-", ...): the final rank's
        // markup stripped away, at most three characters. Best effort.
        static string FinalRankLetter()
        {
            try
            {
                var fr = MonoSingleton<FinalRank>.Instance;
                if (fr != null && fr.totalRank != null)
                {
                    // Removes every <...> tag non-greedily, e.g. "<color=red>S</color>" becomes
                    // "S".
                    string s = System.Text.RegularExpressions.Regex
                        .Replace(fr.totalRank.text ?? "", "<.*?>", "").Trim();
                    return s.Length > 3 ? s.Substring(0, 3) : s;
                }
            }
            catch { }
            return "";
        }

        // "RRGGBB" -> colour; anything else (including empty) is the stock look.
        public static Color32 ParseColor(string hex)
        {
            // Whitespace and any leading '#' are dropped first, e.g. " #FF0000 " parses to (255,
            // 0, 0, 255).
            hex = (hex ?? "").Trim().TrimStart('#');
            if (hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out var c))
                return new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), 255);
            // Zero alpha is the marker Info reads as stock colours.
            return new Color32(0, 0, 0, 0);
        }

        /// <summary>
        /// Four bytes in R, G, B, A order, which ReadColor reads back in the same order.
        /// </summary>
        static void WriteColor(BinaryWriter w, Color32 c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
        static Color32 ReadColor(BinaryReader r) => new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());

        /// <summary>
        /// Fills the ten slots of Painted and Paint and hashes them into PaintVersion, so
        /// ProfileKey changes when the paint does.
        /// </summary>
        static void ReadPaint(Info m)
        {
            var gcc = MonoSingleton<GunColorController>.Instance;
            if (gcc == null) return;
            int h = 17;
            for (int i = 0; i < 10; i++)
            {
                // For example, i = 7 reads type 3 from the alt arrays.
                int type = i % 5 + 1;       // stock tool types 1..5, alt half shifted by 5
                bool alt = i >= 5;
                bool paint = false;
                GunColorPreset p = null;
                try
                {
                    var presets = alt ? gcc.altPresets : gcc.presets;
                    var colors = alt ? gcc.currentAltColors : gcc.currentColors;
                    // A slot counts as painted when its type is unlocked and its custom-colour
                    // pref is set, e.g. "gunColorType.3.a" for the alt half, or when its preset
                    // index is nonzero.
                    paint = (gcc.hasUnlockedColors != null && type <= gcc.hasUnlockedColors.Length
                             && gcc.hasUnlockedColors[type - 1]
                             && MonoSingleton<PrefsManager>.Instance.GetBool("gunColorType." + type + (alt ? ".a" : ""), false))
                            || (presets != null && type <= presets.Length && presets[type - 1] != 0);
                    p = colors != null && type <= colors.Length ? colors[type - 1] : null;
                }
                catch { }
                // A slot without a readable preset is unpainted, and its Paint entries keep
                // whatever they held before.
                m.Painted[i] = paint && p != null;
                if (p != null)
                {
                    m.Paint[i * 3] = p.color1;
                    m.Paint[i * 3 + 1] = p.color2;
                    m.Paint[i * 3 + 2] = p.color3;
                }
                // Only painted slots add their colours, each packed as R*65536 + G*256 + B, the
                // same formula Handle uses on received bytes.
                unchecked
                {
                    h = h * 31 + (m.Painted[i] ? 1 : 0);
                    if (m.Painted[i])
                        for (int k = 0; k < 3; k++)
                        {
                            var c = m.Paint[i * 3 + k];
                            h = h * 31 + (int)(c.r * 255f) * 65536 + (int)(c.g * 255f) * 256 + (int)(c.b * 255f);
                        }
                }
            }
            m.PaintVersion = h;
        }

        // The profile-identity key: everything except the (ever-changing) level.
        static string ProfileKey() => $"{Mine.SteamId}|{Mine.SteamName}|{Mine.ColorIndex}|{Skins.LookKey(Mine)}|{Mine.PaintVersion}|{Mine.Code}|{Mine.Hat}";

        /// <summary>
        /// Field order here is the wire format that Handle's profile case reads; Code and Hat come
        /// last because Handle reads them only when bytes remain.
        /// </summary>
        static void SendProfile()
        {
            var m = Mine;
            KillNet.Send(ProfileMessage, KillNet.ToEveryone, w =>
            {
                w.Write(m.SteamId);
                w.Write(m.SteamName ?? "");
                // Sent as a signed byte, so -1 (derived colour) survives the trip.
                w.Write((sbyte)m.ColorIndex);
                WriteColor(w, m.Body);
                WriteColor(w, m.Lights);
                WriteColor(w, m.Wings);
                for (int i = 0; i < 10; i++)
                {
                    w.Write(m.Painted[i]);
                    // Only painted slots carry colour bytes, so the message length varies with the
                    // paint.
                    if (m.Painted[i])
                        for (int k = 0; k < 3; k++)
                        {
                            var c = m.Paint[i * 3 + k];
                            // Each channel is clamped to 0..1 before scaling, so it fits in one
                            // byte.
                            w.Write((byte)(Mathf.Clamp01(c.r) * 255f));
                            w.Write((byte)(Mathf.Clamp01(c.g) * 255f));
                            w.Write((byte)(Mathf.Clamp01(c.b) * 255f));
                        }
                }
                w.Write(m.Code ?? "");
                w.Write((byte)Mathf.Clamp(m.Hat, 0, 255));
            });
        }

        static void SendStatus()
        {
            var m = Mine;
            KillNet.Send(StatusMessage, KillNet.ToEveryone, w =>
            {
                w.Write(m.State);
                // Clamped to -999..9999 so the value fits in a short.
                w.Write((short)Mathf.Clamp(m.Hp, -999, 9999));
                w.Write(m.Flags);
                w.Write(m.Scene ?? "");
                w.Write(m.Seconds);
                w.Write(m.Rank ?? "");
                w.Write((sbyte)m.Difficulty);
            });
        }

        /// <summary>
        /// Decodes one message from room id from; each case must read fields in the same order the
        /// matching sender writes them.
        /// </summary>
        public static void Handle(int from, byte type, BinaryReader r)
        {
            switch (type)
            {
                case ProfileMessage:
                {
                    var i = Of(from);
                    ulong sid = r.ReadUInt64();
                    // A changed Steam id drops the cached avatar and clears AvatarAsked, so
                    // Avatars asks again.
                    if (sid != i.SteamId) { i.Avatar = null; i.AvatarAsked = false; }
                    i.SteamId = sid;
                    string sn = r.ReadString();
                    // Names are cut to 40 characters.
                    i.SteamName = sn.Length > 40 ? sn.Substring(0, 40) : sn;
                    i.ColorIndex = r.ReadSByte();
                    i.Body = ReadColor(r);
                    i.Lights = ReadColor(r);
                    i.Wings = ReadColor(r);
                    int h = 17;
                    for (int k = 0; k < 10; k++)
                    {
                        i.Painted[k] = r.ReadBoolean();
                        unchecked { h = h * 31 + (i.Painted[k] ? 1 : 0); }
                        if (i.Painted[k])
                            for (int j = 0; j < 3; j++)
                            {
                                byte rr = r.ReadByte(), g = r.ReadByte(), b = r.ReadByte();
                                i.Paint[k * 3 + j] = new Color32(rr, g, b, 255);
                                unchecked { h = h * 31 + rr * 65536 + g * 256 + b; }
                            }
                    }
                    i.PaintVersion = h;
                    // Optional trailing fields: a code longer than 16 characters is stored as
                    // empty, and a missing hat byte means 0.
                    if (r.BaseStream.Length - r.BaseStream.Position > 0)
                    {
                        string code = r.ReadString();
                        i.Code = code.Length > 16 ? "" : code;
                    }
                    i.Hat = r.BaseStream.Length - r.BaseStream.Position > 0 ? r.ReadByte() : 0;
                    i.ProfileAt = Time.unscaledTime;
                    break;
                }
                case StatusMessage:
                {
                    var i = Of(from);
                    i.State = r.ReadByte();
                    i.Hp = r.ReadInt16();
                    i.Flags = r.ReadByte();
                    i.Scene = r.ReadString();
                    i.Seconds = r.ReadSingle();
                    i.Rank = r.ReadString();
                    i.Difficulty = r.ReadSByte();
                    i.StatusAt = Time.unscaledTime;
                    break;
                }
                case PingMessage:
                {
                    float t = r.ReadSingle();
                    // Echoes the sender's own timestamp back to that sender alone.
                    KillNet.Send(PongMessage, KillNet.ToPlayer, w => w.Write(t), from);
                    break;
                }
                case PongMessage:
                {
                    // Round trip in milliseconds, e.g. a ping sent at 10.00 s whose pong arrives
                    // at 10.08 s gives 80; results outside 0..10000 ms are ignored.
                    float rtt = (Time.unscaledTime - r.ReadSingle()) * 1000f;
                    if (rtt >= 0f && rtt < 10000f)
                    {
                        var i = Of(from);
                        // A 0.5 blend moves halfway to each new sample, e.g. 80 and then 120 gives
                        // 100.
                        i.Ping = i.Ping < 0f ? rtt : Mathf.Lerp(i.Ping, rtt, 0.5f);
                    }
                    break;
                }
            }
        }

        // -- avatars --------------------------------------------------------------

        static readonly List<(Info info, System.Threading.Tasks.Task<Steamworks.Data.Image?> task)> asking =
            new List<(Info, System.Threading.Tasks.Task<Steamworks.Data.Image?>)>();

        // One ask per steam id, texture on the main thread.
        static void Avatars()
        {
            // Without Steam, neither requests nor results are handled.
            if (!ServerList.SteamUp) return;
            Ask(Mine);
            foreach (var i in others.Values) Ask(i);
            // Walks backwards so RemoveAt does not skip entries; unfinished tasks stay for a later
            // frame.
            for (int i = asking.Count - 1; i >= 0; i--)
            {
                var (info, task) = asking[i];
                if (!task.IsCompleted) continue;
                asking.RemoveAt(i);
                // Failed or empty results are dropped, and AvatarAsked stays set, so the same
                // Steam id is not asked again.
                if (task.Status != System.Threading.Tasks.TaskStatus.RanToCompletion || !task.Result.HasValue) continue;
                var img = task.Result.Value;
                // The data must hold 4 bytes per pixel, e.g. 64 x 64 needs 16384 bytes.
                if (img.Width == 0 || img.Height == 0 || img.Data == null
                    || img.Data.Length < (long)img.Width * img.Height * 4) continue;
                info.Avatar = Ui.Texture((int)img.Width, (int)img.Height, img.Data);
            }
        }

        static void Ask(Info i)
        {
            // The flag is set before the call, so a throwing request is not repeated.
            if (i.AvatarAsked || i.SteamId == 0) return;
            i.AvatarAsked = true;
            try { asking.Add((i, SteamFriends.GetMediumAvatarAsync(new SteamId { Value = i.SteamId }))); }
            catch { }
        }

        // Steam's profile overlay for a player.
        public static void OpenSteamProfile(int id)
        {
            // Of adds an entry for an unknown id; without a Steam id or with Steam down, nothing
            // opens.
            var i = Of(id);
            if (i.SteamId == 0 || !ServerList.SteamUp) return;
            try { SteamFriends.OpenUserOverlay(new SteamId { Value = i.SteamId }, "steamid"); }
            catch { }
        }

        // The code this player's room shares (any lobby member's, so the host
        // counts for a client even before their own profile says so).
        public static string PartyCode()
        {
            // Our own code comes first; otherwise it uses the first world-host member other than
            // us whose profile carries a code.
            if (!string.IsNullOrEmpty(ServerList.Code)) return ServerList.Code;
            foreach (var m in Party.Members)
                if (m.WorldHost && m.Id != Room.MyId && others.TryGetValue(m.Id, out var i)
                    && !string.IsNullOrEmpty(i.Code)) return i.Code;
            return "";
        }

        /// <summary>
        /// Clears remote entries only; Mine keeps its data.
        /// </summary>
        public static void Forget() => others.Clear();

        // Touching a checkpoint raises the checkpoint flag for a few seconds.
        [HarmonyPatch(typeof(CheckPoint), nameof(CheckPoint.ActivateCheckPoint))]
        static class CheckpointHook
        {
            /// <summary>
            /// Harmony runs this after ActivateCheckPoint, stamping the time that Me checks for the
            /// checkpoint flag.
            /// </summary>
            static void Postfix() => checkpointAt = Time.unscaledTime;
        }
        /// <summary>
        /// Starting at -100 keeps the checkpoint flag off until the first activation.
        /// </summary>
        static float checkpointAt = -100f;
    }
}
