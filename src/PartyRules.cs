using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Torrara
{
    /// <summary>
    /// What the party host set: whether the party plays together or races on the same level, whether everyone votes on
    /// the level, and how much tougher the enemies are per player. The host's choice is what the party plays. When the
    /// host leaves and this player takes over, the settings heard from the old host carry on.
    /// </summary>
    internal static class PartyRules
    {
        /// <summary>Host to party: the mode, enemy and boss health, the level vote, and how versus is won and raced.</summary>
        public const byte Message = 60;

        public const int ModeCoop = 0, ModeVersus = 1;

        /// <summary>
        /// heardAt stays at -100 until the first word from a host arrives. TakeOver and the chat
        /// notices test heardAt &gt; 0, so defaults are never announced or adopted as if they had
        /// been heard. heardScore starts true to match what Handle assumes when a host sends no
        /// flags byte.
        /// </summary>
        private static float heardEnemy = 0.25f, heardBoss = 0.5f, heardAt = -100f; // the host's last word
        private static int heardMode = ModeCoop;
        private static bool heardVote, heardScore = true, heardLayer, wasOwner;
        private static ulong lobbyWas;

        /// <summary>True where these rules are mine to set: I'm not in a lobby, or I host it.</summary>
        public static bool Mine => !SteamNet.InLobby || SteamNet.IAmOwner;

        /// <summary>COOP or VERSUS.</summary>
        public static int Mode => Mine ? Mathf.Clamp(Plugin.PartyMode.Value, ModeCoop, ModeVersus) : heardMode;

        /// <summary>Extra enemy health per player online, 0-2: 0.25 is 125% at two, 150% at three, 175% at four.</summary>
        public static float EnemyHealth => Mine ? Mathf.Clamp(Plugin.EnemyHealthPerPlayer.Value, 0f, 2f) : heardEnemy;

        /// <summary>Extra boss health per player online, 0-2: 0.5 is 150% at two, 200% at three, 250% at four.</summary>
        public static float BossHealth => Mine ? Mathf.Clamp(Plugin.BossHealthPerPlayer.Value, 0f, 2f) : heardBoss;

        /// <summary>Whether everyone votes on the level. Off, the host alone picks it.</summary>
        public static bool Vote => SteamNet.InLobby && (Mine ? Plugin.LevelVote.Value : heardVote);

        /// <summary>The versus round is whoever scores best (rank, style points) by the time any of them finishes; off, whoever finishes first wins.</summary>
        public static bool VersusScore => Mine ? Plugin.VersusScore.Value : heardScore;

        /// <summary>Versus runs a level at a time and waits for everyone to finish; on, each player races the whole layer alone.</summary>
        public static bool VersusLayer => Mine ? Plugin.VersusLayer.Value : heardLayer;

        public static string ModeName(int m) => m == ModeVersus ? "VERSUS" : "CO-OP";
        public static string WinByName(bool score) => score ? "SCORE (RANK, STYLE, TIME)" : "TIME (FIRST TO FINISH)";
        public static string RaceName(bool layer) => layer ? "WHOLE LAYER (NOBODY WAITS)" : "EACH LEVEL (WAIT FOR ALL)";
        public static void SetVersusScore(bool on) { if (Allowed("how versus is won")) Plugin.VersusScore.Value = on; }
        public static void SetVersusLayer(bool on) { if (Allowed("the versus race")) Plugin.VersusLayer.Value = on; }
        public static void SetMode(int m) { if (Allowed("the game mode")) Plugin.PartyMode.Value = Mathf.Clamp(m, ModeCoop, ModeVersus); }
        public static void SetVote(bool on) { if (Allowed("the level vote")) Plugin.LevelVote.Value = on; }
        public static void SetEnemyHealth(float v) { if (Allowed("enemy health")) Plugin.EnemyHealthPerPlayer.Value = v; }
        public static void SetBossHealth(float v) { if (Allowed("boss health")) Plugin.BossHealthPerPlayer.Value = v; }

        /// <summary>
        /// Shared gate for every setter. A non-host gets a chat line naming the setting, and the
        /// config is left as it was.
        /// </summary>
        private static bool Allowed(string what)
        {
            if (Mine) return true;
            PartyChat.System("Only the party host can change " + what + ".");
            return false;
        }

        public static void Frame()
        {
            // Leaving the lobby forgets the old owner state and lobby id. Owning the next lobby
            // from the start then reads as creating it, not as taking over.
            if (!SteamNet.InLobby) { wasOwner = false; lobbyWas = 0; return; } // next lobby, fresh host
            var lobby = LobbyId();
            var owner = SteamNet.IAmOwner;
            // TakeOver runs only on becoming owner of the same nonzero lobby already known on the
            // last frame. Creating a lobby or joining one already owned never counts.
            if (owner && !wasOwner && lobby != 0 && lobby == lobbyWas) TakeOver();
            wasOwner = owner;
            lobbyWas = lobby;
            if (!owner) return;
            // The text form of the settings is compared to the last one sent. An unchanged state
            // is still resent every 3 seconds, so a player who joins late hears the rules within
            // that time.
            var state = Mode + "|" + EnemyHealth.ToString("0.00") + "|" + BossHealth.ToString("0.00") + "|" + Vote + "|" + VersusScore + "|" + VersusLayer;
            if (state == sent && Time.unscaledTime - sentAt < 3f) return;
            sent = state;
            sentAt = Time.unscaledTime;
            // The values are captured before the writer lambda runs, so what is sent matches the
            // state string checked above.
            var mode = Mode; var enemy = EnemyHealth; var boss = BossHealth; var vote = Vote; var score = VersusScore; var layer = VersusLayer;
            // The last byte packs the versus flags: bit 1 is win by score, bit 2 is race the whole
            // layer. Score on with layer off is 1, and both on is 3.
            KillNet.Send(Message, KillNet.ToEveryone, w => { w.Write((byte)mode); w.Write(enemy); w.Write(boss); w.Write(vote); w.Write((byte)((score ? 1 : 0) | (layer ? 2 : 0))); });
        }

        public static void Handle(int from, BinaryReader r)
        {
            var mode = r.ReadByte();
            var enemy = r.ReadSingle();
            var boss = r.ReadSingle();
            var vote = r.ReadBoolean();
            // With no byte left, flags default to 1: win by score, race each level.
            var flags = r.BaseStream.Length - r.BaseStream.Position >= 1 ? r.ReadByte() : (byte)1; // older hosts don't say how they win
            // The whole payload is read before this check. Messages from anyone but the host are
            // dropped, and so is everything once these rules are mine.
            if (!Party.FromHost(from) || Mine) return;
            var score = (flags & 1) != 0;
            var layer = (flags & 2) != 0;
            // Notices only follow an earlier message (heardAt > 0). The first settings heard after
            // joining are taken silently.
            if (heardAt > 0 && mode == ModeVersus && (score != heardScore || layer != heardLayer))
                PartyChat.System("The host set versus to win by " + WinByName(score).ToLowerInvariant() + ", " + RaceName(layer).ToLowerInvariant() + ".");
            heardScore = score;
            heardLayer = layer;
            if (heardAt > 0 && mode != heardMode)
                PartyChat.System("The host set the game mode to " + ModeName(mode) + (mode == ModeVersus
                    ? ": everyone plays the next level on their own, the first to finish wins (in the Cyber Grind, the last one standing)."
                    : ": ULTRAKILL's levels together."));
            if (heardAt > 0 && vote != heardVote)
                PartyChat.System(vote ? "The host opened the level vote: pick a level on the party screen." : "The host closed the level vote.");
            // The byte is compared unclamped above but stored clamped, so a mode of 5 is kept as
            // versus (1). Health values are kept within 0-2 like the host's own.
            heardMode = Mathf.Clamp(mode, ModeCoop, ModeVersus);
            heardEnemy = Mathf.Clamp(enemy, 0f, 2f);
            heardBoss = Mathf.Clamp(boss, 0f, 2f);
            heardVote = vote;
            heardAt = Time.unscaledTime;
        }

        private static ulong LobbyId()
        {
            // Zero stands for no lobby. Frame never treats zero as the same lobby, so a failed
            // lookup can't trigger a takeover.
            try { return ServerList.Party?.Id.Value ?? 0; }
            catch { return 0; }
        }

        private static void TakeOver()
        {
            // Only settings actually heard are copied into my config. Mine then reads the same
            // values the old host sent. With nothing heard, my own config stands.
            if (heardAt > 0)
            {
                Plugin.PartyMode.Value = heardMode;
                Plugin.EnemyHealthPerPlayer.Value = heardEnemy;
                Plugin.BossHealthPerPlayer.Value = heardBoss;
                Plugin.LevelVote.Value = heardVote;
                Plugin.VersusScore.Value = heardScore;
                Plugin.VersusLayer.Value = heardLayer;
            }
            // PvP, PvP damage and collision come from the room's current values, so they carry
            // over without a rules message.
            Plugin.PvP.Value = Room.Pvp;
            Plugin.PvpDamage.Value = Room.PvpDamage;
            Plugin.PlayerCollision.Value = Room.Collision;
            try
            {
                // The lobby data is read as text. The listing is clamped to 0-2, and any cheats
                // value other than "0" turns cheats on. A failed read keeps my own settings.
                if (int.TryParse(ServerList.Party.Value.GetData("listed"), out var l)) Plugin.ListWorld.Value = Mathf.Clamp(l, 0, 2);
                Plugin.PartyCheats.Value = ServerList.Party.Value.GetData("cheats") != "0";
            }
            catch { }
            Plugin.Log.LogInfo("party: this player is the party host now (the last one left or dropped); the party's settings carried on");
            PartyChat.System("You're the party host now. The party's settings stay as they were.");
            ChatLines.Add("You're the party host now");
        }

        /// <summary>When who hosts changes, tells the party who hosts now (and who left, if they did); nothing when it's me.</summary>
        public static void HostChanged(string before, bool beforeStillHere, string after, bool afterIsMe)
        {
            if (string.IsNullOrEmpty(before) || string.IsNullOrEmpty(after) || afterIsMe) return;
            PartyChat.System(beforeStillHere ? Typing.Escape(after) + " is the party host now." : Typing.Escape(before) + " left: " + Typing.Escape(after) + " is the party host now.");
        }

        /// <summary>
        /// Starting far in the past makes the first owner frame send at once.
        /// </summary>
        private static float sentAt = -100f;
        private static string sent = "";
    }

    /// <summary>
    /// One style meter for the party: every hit anyone lands in the level sends its points to the others, and the host
    /// keeps the meter's rank, fill and combo for all, sending them to the party. It is switched off (Party Has Style Meter),
    /// and in versus, Minos mode, replays and spectating, where the game's own meter stays.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class PartyStyle
    {
        /// <summary>A player's points as they land: [PARTY], how many, and what they were for.</summary>
        public const byte PointsMessage = 65;
        /// <summary>The meter as the host keeps it: [PARTY], the scene, the rank, the points along it, whether a combo is on — ten times a second.</summary>
        public const byte StateMessage = 66;

        /// <summary>The ranks from the bottom up, their letters and the rest of their names.</summary>
        public static readonly (string Letter, string Remainder)[] Ranks = {
            ("D", "EMOLITION"), ("C", "ARNAGE"), ("B", "LOODBATH"), ("A", "NNIHILATION"), ("S", "LAUGHTERHOUSE"),
            ("SS", "YNCHRONIZED"), ("SSS", "UPERMASSACRE"), ("U", "LTRAPARTY"),
        };

        /// <summary>Whether the party's meter stands in for the game's in this level.</summary>
        public static bool Active { get; private set; }
        /// <summary>The party's rank, 0-7; valid while a combo is on.</summary>
        public static int Rank { get; private set; }
        /// <summary>Whether a combo is on.</summary>
        public static bool Combo { get; private set; }
        /// <summary>Where the meter is, 0-1 — what's drawn, same for everyone.</summary>
        public static float Fill => Mathf.Clamp01(meter / Max(Rank));
        /// <summary>How many are in the party: each rank takes more with more of them.</summary>
        public static int Players { get; private set; } = 1;

        /// <summary>The latest labelled points, the last twelve, each kept for three seconds.</summary>
        public static readonly System.Collections.Generic.List<Item> Items = [];

        /// <summary>Each player's share of the points, fading over time.</summary>
        public static readonly System.Collections.Generic.Dictionary<int, float> Shares = new();

        /// <summary>
        /// Measured in points, not 0-1. Fill divides it by the rank's scaled maximum.
        /// </summary>
        private static float meter;
        private static float sentAt = -100f, heardAt = -100f;
        private static string scene = "";

        public sealed class Item { public int Id; public string Text; public float At; }

        private static bool Wanted(bool inLevel)
            => inLevel && Plugin.PartyStyleOn.Value && !Versus.On && !MinosMode.Active && !ReplayPlayer.Active && !Spectate.IsWatching;

        /// <summary>
        /// 1500 is used when the game's HUD or that rank can't be read. The scale is 0.6 + 0.4 ×
        /// players: 1.0× alone, 1.4× at two, 2.2× at four, so 1500 becomes 3300 at four. The floor
        /// of 1 keeps Fill from dividing by zero.
        /// </summary>
        private static float Max(int rank)
        {
            float max = 1500;
            try
            {
                var s = StyleHUD.Instance;
                if (s != null && s.ranks != null && rank >= 0 && rank < s.ranks.Count)
                    max = s.ranks[rank].maxMeter;
            }
            catch { }
            // more players fill it faster, so each rank takes more
            return Mathf.Max(1f, max * (0.6f + 0.4f * Players));
        }

        /// <summary>
        /// A drain speed of 1 is used when the rank can't be read.
        /// </summary>
        private static float Drain(int rank)
        {
            try
            {
                var s = StyleHUD.Instance;
                if (s != null && s.ranks != null && rank >= 0 && rank < s.ranks.Count)
                    return s.ranks[rank].drainSpeed;
            }
            catch { }
            return 1;
        }

        [HarmonyLib.HarmonyPatch(typeof(StyleHUD), nameof(StyleHUD.AddPoints))]
        [HarmonyLib.HarmonyPrefix]
        private static void BeforeAdd(out int __state)
        {
            var stats = StatsManager.Instance;
            // __state carries the total into AfterAdd. The points of this call are the difference,
            // never below zero.
            __state = stats != null ? stats.stylePoints : 0; // the total before, to tell what this call added
        }

        [HarmonyLib.HarmonyPatch(typeof(StyleHUD), nameof(StyleHUD.AddPoints))]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterAdd(StyleHUD __instance, int __state, string pointID, EnemyIdentifier eid, int count, string prefix, string postfix)
        {
            try // a failure here must not break the game's own call
            {
                if (!Active || (eid != null && eid.puppet)) return; // puppets' points aren't ours
                var stats = StatsManager.Instance;
                var points = stats != null ? Mathf.Max(0, stats.stylePoints - __state) : 0;
                var name = __instance.GetLocalizedName(pointID);
                // A label is built only when the point id has a localized name. " xN" is added
                // when count is 0 or more.
                var label = string.IsNullOrEmpty(name) ? "" : "+ " + prefix + name + postfix + (count >= 0 ? " x" + count : "");
                // Calls that added nothing and carry no label are not sent.
                if (points <= 0 && label.Length == 0) return;
                Said(Room.MyId, points, label);
                // Applied here before sending, since no message comes back to the sender. The
                // label is cut to 80 characters, and receivers cut it again.
                KillNet.Send(PointsMessage, KillNet.ToRoom, w => { w.Write(points); w.Write(label.Length > 80 ? label.Substring(0, 80) : label); });
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("party style: " + e.Message); }
        }

        [HarmonyLib.HarmonyPatch(typeof(StyleHUD), nameof(StyleHUD.RemovePoints))]
        [HarmonyLib.HarmonyPostfix]
        private static void AfterRemove(int points)
        {
            // Losses travel as negative points with no label. Said takes them straight off the
            // meter.
            if (!Active || points <= 0) return;
            Said(Room.MyId, -points, "");
            KillNet.Send(PointsMessage, KillNet.ToRoom, w => { w.Write(-points); w.Write(""); });
        }

        /// <summary>One of the party saying what their points were worth, or the host's meter.</summary>
        public static void Handle(int from, byte type, BinaryReader r)
        {
            if (type == PointsMessage)
            {
                var points = r.ReadInt32();
                var label = r.ReadString();
                if (Active) Said(from, points, label.Length > 80 ? label.Substring(0, 80) : label);
                return;
            }
            // The state payload is read in full before the checks. A state from anyone but the
            // authority, or from another scene, is dropped.
            var sceneName = r.ReadString();
            var rank = r.ReadByte();
            var m = r.ReadSingle();
            var combo = r.ReadBoolean();
            if (!Active || from != Room.AuthorityId || sceneName != scene) return;
            heardAt = Time.unscaledTime;
            // The host's state replaces the local rank, meter and combo. Between states each
            // player runs the meter from the points it hears.
            Rank = Mathf.Clamp(rank, 0, Ranks.Length - 1);
            meter = Mathf.Max(0, m);
            Combo = combo;
        }

        /// <summary>A player's points: onto the meter and their share, and their label into the list.</summary>
        private static void Said(int id, int points, string label)
        {
            if (points > 0)
            {
                Add(points);
                Shares.TryGetValue(id, out var share);
                Shares[id] = share + points;
            }
            else if (points < 0) meter += points;
            if (id != Room.MyId)
            {
                if (points > 0) PartyStyleHud.Bump(); // your own hits flow through the game's meter
                PartyStyleHud.Item(id, label);
            }
            if (label.Length > 0)
            {
                Items.Add(new Item { Id = id, Text = label, At = Time.unscaledTime });
                // Only the newest twelve are kept: the oldest is removed first.
                if (Items.Count > 12) Items.RemoveAt(0);
            }
        }

        private static void Add(float points)
        {
            // A new combo starts at rank 0 with the meter a quarter full.
            if (!Combo) { Combo = true; Rank = 0; meter = Max(0) / 4f; }
            meter += points;
            // Overflow carries into the next rank, but at least a quarter of it. Alone at the 1500
            // default, 1400 + 300 gives 200, which is raised to 375 at rank 1.
            while (meter >= Max(Rank) && Rank < Ranks.Length - 1)
            {
                meter -= Max(Rank);
                Rank++;
                meter = Mathf.Max(meter, Max(Rank) / 4f);
            }
            // The top rank can't overfill.
            if (Rank == Ranks.Length - 1) meter = Mathf.Min(meter, Max(Rank));
        }

        /// <summary>Switches the party's meter on or off for the level, drains it, and the host sends it out.</summary>
        public static void Frame(bool inLevel)
        {
            var want = Wanted(inLevel);
            var sceneName = SceneHelper.CurrentScene ?? "";
            // Any toggle or scene change resets the meter, labels and shares, so nothing carries
            // between levels.
            if (want != Active || sceneName != scene)
            {
                Active = want;
                scene = sceneName;
                Combo = false;
                Rank = 0;
                meter = 0;
                Items.Clear();
                Shares.Clear();
                if (want) Plugin.Log.LogInfo("party style: the party's style meter in place of ULTRAKILL's");
            }
            if (!Active) return;
            // Me plus each peer. This is the count that sets each rank's size in Max.
            Players = 1 + Room.Peers.Count;
            var dt = Time.deltaTime;
            if (Combo)
            {
                if (meter < 0) // drained out: down a rank, or the combo ends
                {
                    // Falling out of a rank lands three quarters up the rank below. Falling out of
                    // rank 0 ends the combo and clears the shares.
                    if (Rank > 0) { Rank--; meter = Max(Rank) * 0.75f; }
                    else { Combo = false; meter = 0; Shares.Clear(); }
                }
                else meter -= dt * Drain(Rank) * 15f; // the rank's drain speed
            }
            // The keys are copied because a dictionary can't be written to while it is enumerated.
            // Shares shrink to about 37% every six seconds.
            foreach (var k in new System.Collections.Generic.List<int>(Shares.Keys)) Shares[k] *= Mathf.Exp(-dt / 6f);
            Items.RemoveAll(i => Time.unscaledTime - i.At > 3f);
            // Only the authority sends, at most ten times a second.
            if (Room.IAmAuthority && Time.unscaledTime - sentAt > 0.1f)
            {
                sentAt = Time.unscaledTime;
                KillNet.Send(StateMessage, KillNet.ToRoom, w => { w.Write(scene); w.Write((byte)Rank); w.Write(meter); w.Write(Combo); });
            }
        }
    }

    /// <summary>
    /// Markers drawn over the level: the ping key places one where you look — on an enemy if your sight lands on one
    /// (or just shy of it), else where the ray hits — and everyone on the level sees it in that player's colour, with
    /// their name and the distance. On an enemy it follows them until they die, then stays a little longer; on the
    /// level it stays a few seconds. It pops when placed and fades out at the end, and each player has one at a time.
    /// </summary>
    internal static class Pings
    {
        /// <summary>[PARTY]: where it lands, and the enemy it marks (0 when it was the level).</summary>
        public const byte Message = 63;

        /// <summary>
        /// Seconds: a spot ping lasts 8, an enemy ping 12, and a new ping needs 0.35 since the
        /// last.
        /// </summary>
        private const float SpotFor = 8f, EnemyFor = 12f, Cooldown = 0.35f;

        private sealed class Ping
        {
            public int From;
            public Vector3 At;
            public uint Enemy;
            public EnemyIdentifier Eid;
            public float Until, Made;
            public string What = "";
            public RectTransform Root;
            public Image Mark;
            public TMPro.TextMeshProUGUI Text;
        }

        private static readonly System.Collections.Generic.List<Ping> pings = new();
        private static Canvas canvas;
        private static float pingedAt = -100f;
        private static string scene = "";

        /// <summary>Placing them, if you ask for that, and drawing whoever's are here.</summary>
        public static void Frame(NewMovement nm, bool inLevel, bool paused)
        {
            // A new scene drops every ping along with its UI.
            if (SceneHelper.CurrentScene != scene) { scene = SceneHelper.CurrentScene; Clear(); }
            if (!inLevel || ReplayPlayer.Active) { Show(false); return; }
            if (Plugin.Pings.Value && !paused && nm != null && !nm.dead && !Typing.Active && !PartyMenu.Open && !TorraraPanel.Open
                    && Time.unscaledTime - pingedAt > Cooldown && InputKeys.Pressed(Plugin.PingKey.Value))
            {
                pingedAt = Time.unscaledTime;
                Mark(nm);
            }
            Show(!paused);
        }

        private static void Mark(NewMovement nm)
        {
            var cam = Camera.main;
            if (cam == null) return;
            var ray = new Ray(cam.transform.position, cam.transform.forward);
            float far = 600f;
            var at = ray.origin + ray.direction * 60f;
            EnemyIdentifier hitEid = null;
            // RaycastAll is not in order. Shrinking far to each accepted hit keeps the nearest,
            // skipping my own body. The enemy found is that of the nearest hit, or null when it
            // was level.
            foreach (var hit in Physics.RaycastAll(ray, far, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(nm.transform) || hit.distance >= far) continue;
                far = hit.distance;
                at = hit.point;
                hitEid = EnemyOf(hit.collider);
            }
            // Without an enemy hit, one within four degrees and up to 2 units past the surface is
            // marked at its position instead. With nothing hit, the range is 602.
            if (hitEid == null)
            {
                hitEid = Aimed(ray, far + 2f);
                if (hitEid != null) at = hitEid.transform.position;
            }
            // Dead enemies and ones Pvp.Is accepts are not marked; the ping stays at the point
            // found.
            if (hitEid != null && (hitEid.dead || Pvp.Is(hitEid))) hitEid = null;
            // Id 0 means a spot ping.
            var id = hitEid != null ? EnemySync.IdOf(hitEid) : 0u;
            Add(Room.MyId, at, id, hitEid);
            if (KillNet.Connected) KillNet.Send(Message, KillNet.ToRoom, w => { w.Write(at.x); w.Write(at.y); w.Write(at.z); w.Write(id); });
        }

        /// <summary>The enemy a collider belongs to, whatever it is (the game's way of getting there).</summary>
        private static EnemyIdentifier EnemyOf(Collider c)
        {
            var eid = c.GetComponentInParent<EnemyIdentifier>();
            if (eid != null) return eid;
            var holder = c.GetComponentInParent<EnemyIdentifierIdentifier>();
            return holder != null ? holder.eid : null;
        }

        /// <summary>The living enemy closest to where you're looking, within four degrees and the given distance.</summary>
        private static EnemyIdentifier Aimed(Ray ray, float far)
        {
            var tracker = MonoSingleton.GetInstance(typeof(EnemyTracker)) as EnemyTracker;
            var list = tracker != null ? tracker.GetCurrentEnemies() : null;
            if (list == null) return null;
            EnemyIdentifier best = null;
            float ang = 4f;
            foreach (var eid in list)
            {
                if (eid == null || eid.dead || Pvp.Is(eid)) continue;
                // Aims at one unit above the enemy's position. The smallest angle under 4 degrees
                // wins.
                var to = eid.transform.position + Vector3.up - ray.origin;
                if (to.magnitude > far) continue;
                var a = Vector3.Angle(ray.direction, to);
                if (a < ang) { ang = a; best = eid; }
            }
            return best;
        }

        public static void Handle(int from, BinaryReader r)
        {
            var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var enemy = r.ReadUInt32();
            if (!Plugin.Pings.Value || ReplayPlayer.Active) return;
            // An enemy this client can't find makes a spot ping at the sent point, with the spot's
            // shorter time.
            var eid = enemy != 0 ? EnemySync.Find(enemy) : null;
            Add(from, at, enemy, eid);
        }

        private static void Add(int from, Vector3 at, uint enemy, EnemyIdentifier eid)
        {
            // Backwards, because Drop removes from the list.
            for (int i = pings.Count - 1; i >= 0; i--)
                if (pings[i].From == from) Drop(i); // one of each
            var ping = new Ping
            {
                From = from, At = at, Enemy = enemy, Eid = eid,
                What = eid != null ? Name(eid) : "",
                Made = Time.unscaledTime, Until = Time.unscaledTime + (eid != null ? EnemyFor : SpotFor),
            };
            pings.Add(ping);
            Ui.ClickSound();
        }

        private static string Name(EnemyIdentifier eid)
            => System.Text.RegularExpressions.Regex.Replace(eid.enemyType.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToUpperInvariant();

        private static void Drop(int i)
        {
            if (pings[i].Root != null) UnityEngine.Object.Destroy(pings[i].Root.gameObject);
            pings.RemoveAt(i);
        }

        private static void Clear()
        {
            for (int i = pings.Count - 1; i >= 0; i--) Drop(i);
        }

        private static void Show(bool on)
        {
            // The canvas is made only once there is a ping to draw.
            if (canvas == null) { if (pings.Count == 0) return; canvas = Ui.Canvas("Torrara pings", 9, true); }
            if (canvas.gameObject.activeSelf != on) canvas.gameObject.SetActive(on);
            if (!on) return;
            var cam = Camera.main;
            var canvasRect = (RectTransform)canvas.transform;
            float now = Time.unscaledTime;
            for (int i = pings.Count - 1; i >= 0; i--)
            {
                var p = pings[i];
                if (p.Eid != null && (p.Eid.dead || !p.Eid.gameObject.activeInHierarchy))
                { p.Until = Mathf.Min(p.Until, now + 0.6f); p.Eid = null; }
                if (now > p.Until || cam == null) { Drop(i); continue; }
                if (p.Eid != null) p.At = p.Eid.transform.position + Vector3.up * 1.2f;
                if (p.Root == null) Make(p);
                var screen = cam.WorldToScreenPoint(p.At);
                bool behind = screen.z < 0;
                // A point behind the camera projects mirrored. Flipping it through the screen
                // centre gives its true bearing.
                if (behind) screen = new Vector3(Screen.width - screen.x, Screen.height - screen.y, 0);
                float m = 40;
                if (behind || screen.x < m || screen.x > Screen.width - m || screen.y < m || screen.y > Screen.height - m)
                {
                    // off the screen (or behind): its bearing from the middle, held in from the edge
                    var center = new Vector2(Screen.width / 2f, Screen.height / 2f);
                    var dir = new Vector2(screen.x, screen.y) - center;
                    if (behind && dir.sqrMagnitude < 1) dir = Vector2.down;
                    // The factor that brings dir to the rectangle held 40 px in. At 1920×1080 with
                    // dir (1200, 0), it is 920/1200, putting the marker at x = 1880.
                    float scale = Mathf.Min((center.x - m) / Mathf.Max(Mathf.Abs(dir.x), .001f), (center.y - m) / Mathf.Max(Mathf.Abs(dir.y), .001f));
                    var to = center + dir * Mathf.Min(scale, 1f);
                    screen = new Vector3(to.x, to.y, 0);
                }
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, null, out var local);
                p.Root.anchoredPosition = local;
                var col = Profiles.Of(p.From).Color;
                float age = now - p.Made;
                // Starts at 1.72× and is back to 1× after 0.6 seconds.
                float pop = 1f + Mathf.Max(0, .6f - age) * 1.2f; // brisk: not a slow bound
                p.Root.localScale = Vector3.one * pop;
                // Full until the last 0.6 seconds, then fades to zero at Until.
                float alpha = Mathf.Clamp01((p.Until - now) / 0.6f); // fades with the time left on it
                p.Mark.color = new Color(col.r, col.g, col.b, alpha);
                var dist = Vector3.Distance(cam.transform.position, p.At);
                // My own pings show no name.
                var who = p.From == Room.MyId ? "" : Typing.Escape(Profiles.NameOf(p.From)) + "\n";
                p.Text.text = "<size=15>" + who + "</size>" + (p.What.Length > 0 ? p.What + "  " : "") + dist.ToString("0") + "M";
                p.Text.color = new Color(1, 1, 1, alpha);
            }
        }

        private static void Make(Ping p)
        {
            p.Root = Ui.Rect(canvas.transform, "Ping", 0, 0, 44, 44);
            p.Root.anchorMin = p.Root.anchorMax = p.Root.pivot = new Vector2(0.5f, 0.5f);
            p.Mark = Ui.Picture(Ui.Fill(p.Root, "Mark"), Ui.PingMark, Color.white);
            p.Mark.preserveAspect = true;
            p.Text = Ui.Text(p.Root, "", 18, Color.white, TMPro.TextAlignmentOptions.Top, -130, 46, 304, 50);
            p.Text.overflowMode = TMPro.TextOverflowModes.Overflow;
            p.Text.outlineWidth = 0.2f;
            p.Text.outlineColor = new Color32(0, 0, 0, 220);
        }
    }
}
