/*
 * Declares the plugin to BepInEx and keeps every user setting as a static ConfigEntry that modules
 * read directly. BindSettings runs once from Awake with the plugin's Config. It creates or reads
 * each entry under a section and a key, with a default and a description, and gives most numbers
 * an accepted range. The Bind and Range helpers only shorten those calls. Until BindSettings has
 * run, every entry field is null, so a module that reads a setting before Awake finds nothing
 * there.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Torrara
{
    /// <summary>
    /// The entry class BepInEx creates: the log, the build's parts and every setting.
    /// </summary>
    [BepInPlugin(Guid, "Torrara", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx reads it from the attribute as the plugin's id, and Awake also uses it as the
        /// Harmony id.
        /// </summary>
        public const string Guid = "torrara";

        /// <summary>The optional second part (Combat.cs, Link.cs, ...) is not in this build.</summary>
        public static readonly bool WithMinecraft = false;

        /// <summary>
        /// Set to BepInEx's Logger in Awake; null before that.
        /// </summary>
        internal static ManualLogSource Log;

        // Party and its world
        internal static ConfigEntry<bool> PartyOpen, AutoRejoin, FollowHost, PartyCheats;
        /// <summary>
        /// Both strings default to empty. LastParty keeps the id and title joined by a bar.
        /// </summary>
        internal static ConfigEntry<string> LastParty, PartyTitle;
        /// <summary>
        /// Bound as 2 to 10 players, and as 0 to 2 and 0 to 1 for the two choices.
        /// </summary>
        internal static ConfigEntry<int> PartyMax, ListWorld, PartyMode;
        internal static ConfigEntry<bool> PvP, PlayerCollision, OutOfMapRescue, LevelVote, VersusScore, VersusLayer;
        /// <summary>
        /// Float multipliers. PvpDamage is kept to 0.1 to 3, and the per-player health values to 0
        /// to 2, with defaults of 0.25 and 0.5.
        /// </summary>
        internal static ConfigEntry<float> PvpDamage, EnemyHealthPerPlayer, BossHealthPerPlayer;
        /// <summary>
        /// Lives run 1 to 20 and default to 3. MinosPick and MinosRules are small choice numbers
        /// starting at 0.
        /// </summary>
        internal static ConfigEntry<int> MinosLives, MinosPick, MinosRules;
        // Party HUD, scoreboard, pings, dying
        internal static ConfigEntry<bool> PartyHudOn, NameTags, TalkIcons, ShowChat, PartyStyleOn, Scoreboard, Pings;
        /// <summary>
        /// HudScale runs 0.5 to 2. ReviveSeconds runs 1 to 10 seconds and defaults to 3.
        /// </summary>
        internal static ConfigEntry<float> HudScale, ReviveSeconds;
        /// <summary>
        /// Keys are stored as plain names ("Tab", "Mouse3", "F5"). No range or check is attached
        /// when they are bound.
        /// </summary>
        internal static ConfigEntry<string> ScoreboardKey, PingKey, ThirdPersonKey;
        /// <summary>
        /// All of these default to true.
        /// </summary>
        internal static ConfigEntry<bool> SpectateOnDeath, SpectateThirdPerson, Revive, ReplaysOn, VariantGuns;
        // Look
        internal static ConfigEntry<int> MyColor, Hat;
        /// <summary>
        /// Empty by default. The descriptions ask for six hex digits, but nothing in the binding
        /// checks the format.
        /// </summary>
        internal static ConfigEntry<string> BodyColour, LightsColour, WingsColour;
        // Voice
        internal static ConfigEntry<int> VoiceMode;
        /// <summary>
        /// Default "V", stored as a name like the other keys.
        /// </summary>
        internal static ConfigEntry<string> VoiceKey;
        /// <summary>
        /// 0 to 3, default 1.
        /// </summary>
        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<bool> VoiceProximity, VoiceEffects;
        // Debug
        internal static ConfigEntry<bool> Diagnostics;
        /// <summary>
        /// Both debug values default to 0: 0 to 2000 ms of delay and 0 to 100 percent loss.
        /// </summary>
        internal static ConfigEntry<int> SimLatencyMs;
        internal static ConfigEntry<float> SimLossPercent;
        // The second part's tweaks (TorraraOptions)
        internal static ConfigEntry<bool> DamageByDifficulty, BossesPierceArmour, NetherMiniBosses, MobsFightEnemies,
            MobsAttackYouInLevels, AlwaysThorns, DigIntoLevels, FreshWorld;
        /// <summary>
        /// BlockBrightness and the two damage scales toward enemies run 0.05 to 2. The other scales
        /// run 0.1 to 3 and 0.5 to 3. All default to 1.
        /// </summary>
        internal static ConfigEntry<float> BlockBrightness, DamageToUltrakill, DamageToMinecraft, BossDamage;
        /// <summary>
        /// NetherEnemies runs 0 to 20 with a default of 8. TntFuseTicks runs 10 to 80, and its
        /// default of 80 is the upper end.
        /// </summary>
        internal static ConfigEntry<int> NetherEnemies, TntFuseTicks;

        /// <summary>
        /// ConfigFile.Bind returns the entry already bound for that section and key, or creates it.
        /// A new entry takes the value stored in the file, and the default only when the file has
        /// none. A null range means no limit.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value, string about,
            AcceptableValueBase range = null)
            => c.Bind(section, key, value, new ConfigDescription(about, range));

        /// <summary>
        /// The overload follows the argument types: Range(2, 10) builds an int range and
        /// Range(0.1f, 3f) a float one. A float entry therefore needs float literals.
        /// </summary>
        private static AcceptableValueRange<float> Range(float min, float max) => new AcceptableValueRange<float>(min, max);
        private static AcceptableValueRange<int> Range(int min, int max) => new AcceptableValueRange<int>(min, max);

        internal static void BindSettings(ConfigFile c)
        {
            // Section and key together name an entry in the file. Renaming either one makes the
            // setting start over from its default.
            PartyOpen = Bind(c, "Party", "PartyOpen", false, "In a party when the game closed (for rejoining).");
            LastParty = Bind(c, "Party", "LastParty", "", "The last party: its id|title.");
            AutoRejoin = Bind(c, "Party", "AutoRejoin", true, "Rejoin the party by itself after a drop or a crash.");
            FollowHost = Bind(c, "Party", "FollowHost", true, "Go where the party host goes.");
            PartyTitle = Bind(c, "Party", "PartyTitle", "", "The title of the party you make.");
            PartyMax = Bind(c, "Party", "PartyMax", 4, "Players in a party you make.", Range(2, 10));
            ListWorld = Bind(c, "Party", "ListWorld", 1, "Who finds your party: 0 invite only, 1 Steam friends, 2 everyone.", Range(0, 2));
            PartyCheats = Bind(c, "Party", "PartyCheats", false, "Cheats allowed in the party.");
            // PartyMode is declared beside the party fields but is bound under the "Rules"
            // section.
            PartyMode = Bind(c, "Rules", "PartyMode", 0, "Game mode: 0 co-op, 1 versus.", Range(0, 1));
            PvP = Bind(c, "Rules", "PvP", false, "Players hurt each other.");
            PvpDamage = Bind(c, "Rules", "PvpDamage", 1f, "PvP damage.", Range(0.1f, 3f));
            PlayerCollision = Bind(c, "Rules", "PlayerCollision", true, "Players bump into each other.");
            OutOfMapRescue = Bind(c, "Rules", "OutOfMapRescue", true, "Back on solid ground after falling out of the map.");
            LevelVote = Bind(c, "Rules", "LevelVote", false, "Level vote on the party screen.");
            VersusScore = Bind(c, "Rules", "VersusScore", true, "Versus is won by score (else by time).");
            VersusLayer = Bind(c, "Rules", "VersusLayer", false, "Versus races through a whole layer.");
            EnemyHealthPerPlayer = Bind(c, "Rules", "EnemyHealthPerPlayer", 0.25f, "Enemy health per extra player.", Range(0f, 2f));
            BossHealthPerPlayer = Bind(c, "Rules", "BossHealthPerPlayer", 0.5f, "Boss health per extra player.", Range(0f, 2f));
            MinosLives = Bind(c, "Rules", "MinosLives", 3, "Minos mode: lives.", Range(1, 20));
            MinosPick = Bind(c, "Rules", "MinosPick", 0, "Minos mode: who plays Minos.", Range(0, 2));
            MinosRules = Bind(c, "Rules", "MinosRules", 0, "Minos mode: 0 one life, 1 shared lives.", Range(0, 1));
            PartyHudOn = Bind(c, "Hud", "PartyHudOn", true, "The others' cards (top left).");
            HudScale = Bind(c, "Hud", "HudScale", 1f, "The cards' size.", Range(0.5f, 2f));
            NameTags = Bind(c, "Hud", "NameTags", true, "Names over their V1s.");
            TalkIcons = Bind(c, "Hud", "TalkIcons", true, "A speaker over whoever's talking.");
            ShowChat = Bind(c, "Hud", "ShowChat", true, "Chat (bottom left; Enter to type).");
            PartyStyleOn = Bind(c, "Hud", "PartyStyleOn", true, "Party style meter in co-op.");
            Scoreboard = Bind(c, "Hud", "Scoreboard", true, "Scoreboard at the level's end and while its key is held.");
            ScoreboardKey = Bind(c, "Hud", "ScoreboardKey", "Tab", "Scoreboard key.");
            Pings = Bind(c, "Hud", "Pings", true, "Pings.");
            PingKey = Bind(c, "Hud", "PingKey", "Mouse3", "Ping key.");
            SpectateOnDeath = Bind(c, "Death", "SpectateOnDeath", true, "Spectate the others until a checkpoint.");
            SpectateThirdPerson = Bind(c, "Death", "SpectateThirdPerson", true, "Spectate from behind them.");
            Revive = Bind(c, "Death", "Revive", true, "Teammates can revive you.");
            ReviveSeconds = Bind(c, "Death", "ReviveSeconds", 3f, "Time to revive, seconds.", Range(1f, 10f));
            ReplaysOn = Bind(c, "Replays", "ReplaysOn", true, "Record replays.");
            // The only entry in the "Camera" section.
            ThirdPersonKey = Bind(c, "Camera", "ThirdPersonKey", "F5", "Third-person camera key.");
            VariantGuns = Bind(c, "Look", "VariantGuns", true, "The others' guns show their variant.");
            // Bound without a range, so values other than -1 are not limited here.
            MyColor = Bind(c, "Look", "MyColor", -1, "Your colour: -1 from your id.");
            Hat = Bind(c, "Look", "Hat", 0, "Your hat: 0 none.");
            BodyColour = Bind(c, "Look", "BodyColour", "", "Body colour, six hex digits (empty: stock).");
            LightsColour = Bind(c, "Look", "LightsColour", "", "Lights colour, six hex digits (empty: stock).");
            WingsColour = Bind(c, "Look", "WingsColour", "", "Wings colour, six hex digits (empty: stock).");
            VoiceMode = Bind(c, "Voice", "VoiceMode", 1, "Voice chat: 0 off, 1 push to talk, 2 open mic.", Range(0, 2));
            VoiceKey = Bind(c, "Voice", "VoiceKey", "V", "Push to talk key.");
            VoiceVolume = Bind(c, "Voice", "VoiceVolume", 1f, "Voice volume.", Range(0f, 3f));
            VoiceProximity = Bind(c, "Voice", "VoiceProximity", true, "Voices from their V1.");
            VoiceEffects = Bind(c, "Voice", "VoiceEffects", true, "Echo in big rooms, muffled underwater.");
            Diagnostics = Bind(c, "Debug", "Diagnostics", false, "Diagnostics view and logs.");
            SimLatencyMs = Bind(c, "Debug", "SimLatencyMs", 0, "Simulated lag on others' packets, ms.", Range(0, 2000));
            SimLossPercent = Bind(c, "Debug", "SimLossPercent", 0f, "Simulated packet loss, percent.", Range(0f, 100f));
            // The "Tweaks" entries are bound like all the others, so they appear in the config
            // file in every build.
            DamageByDifficulty = Bind(c, "Tweaks", "DamageByDifficulty", true, "Enemies hit harder on harder difficulties.");
            BossesPierceArmour = Bind(c, "Tweaks", "BossesPierceArmour", false, "Bosses' hits go through armour.");
            NetherMiniBosses = Bind(c, "Tweaks", "NetherMiniBosses", true, "Mini-bosses in the Nether.");
            MobsFightEnemies = Bind(c, "Tweaks", "MobsFightEnemies", true, "Mobs fight enemies.");
            MobsAttackYouInLevels = Bind(c, "Tweaks", "MobsAttackYouInLevels", true, "Mobs attack you in levels.");
            AlwaysThorns = Bind(c, "Tweaks", "AlwaysThorns", false, "Thorns always hits back.");
            DigIntoLevels = Bind(c, "Tweaks", "DigIntoLevels", false, "Dig into the levels.");
            FreshWorld = Bind(c, "Tweaks", "FreshWorld", false, "A fresh world each launch.");
            BlockBrightness = Bind(c, "Tweaks", "BlockBrightness", 1f, "Block brightness.", Range(0.05f, 2f));
            DamageToUltrakill = Bind(c, "Tweaks", "DamageToUltrakill", 1f, "Your damage to enemies.", Range(0.05f, 2f));
            DamageToMinecraft = Bind(c, "Tweaks", "DamageToMinecraft", 1f, "Enemies' damage to you.", Range(0.1f, 3f));
            BossDamage = Bind(c, "Tweaks", "BossDamage", 1f, "Bosses' extra damage.", Range(0.5f, 3f));
            NetherEnemies = Bind(c, "Tweaks", "NetherEnemies", 8, "Enemies at a time in the Nether.", Range(0, 20));
            // The default of 80 is also the highest value the range allows.
            TntFuseTicks = Bind(c, "Tweaks", "TntFuseTicks", 80, "TNT fuse, ticks.", Range(10, 80));
        }
    }
}
