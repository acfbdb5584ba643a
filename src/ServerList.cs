/*
 * Runs one Steam lobby as the player's party: it makes one, joins one by invite, code, launch
 * argument or list entry, leaves it, and searches for other parties. The public entry points only
 * start Steam requests and store the task in a static field. Frame must be called every frame: it
 * polls those tasks and finishes each one on the main thread. The owner writes name, level, player
 * count, PvP and world link into the lobby data, and the list and the join code read those same
 * keys back. After a join, the host's world link waits in a pending field until Torrara.Party
 * reports the local world is ready, for up to three minutes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace Torrara;

/// <summary>
/// The party itself: one Steam lobby you make with a button (or join from an invite, a code or this list),
/// listed for everybody, for your Steam friends or for nobody. Its owner publishes their name, level, player
/// count, PvP and Minecraft world; whoever joins follows the owner's Minecraft world when both bring Minecraft.
/// </summary>
internal static class ServerList
{
    /// <summary>The lobby's tag; the version after it keeps parties to matching Torrara players.</summary>
    private const string Key = "torrara", Version = "4";

    /// <summary>Letters a party code is made of (no look-alikes such as I, O, 0 and 1).</summary>
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>The Steam lobby the party's in, or null when there's none.</summary>
    private static Lobby? party;
    /// <summary>The lobby being made for a new party (<see cref="CreateParty"/>).</summary>
    private static Task<Lobby?>? making;
    /// <summary>The request out for open parties (<see cref="Refresh"/>) and for a party by its code.</summary>
    private static Task<Lobby[]>? search, codeSearch;
    /// <summary>When the friends' lobbies were asked for: their data is given a moment to arrive.</summary>
    private static float friendsAskedAt;

    /// <summary>Steam's lobby join events, listened to once (by <see cref="Listen"/>).</summary>
    private static bool listening;
    /// <summary>
    /// The running JoinAsync. JoinParty ignores new requests while it is unfinished, and
    /// JoinPending reports it.
    /// </summary>
    private static Task? joinTask;
    /// <summary>Steam's invite window is to open once the party being made is up.</summary>
    private static bool overlayWanted;

    /// <summary>
    /// Rebuilt from scratch by Collect each time a search finishes, so entries never carry over
    /// between refreshes.
    /// </summary>
    public static readonly List<Entry> Found = new();
    /// <summary>
    /// Set to "Looking..." by Refresh and to the result count by Collect.
    /// </summary>
    public static string Status { get; private set; } = "";

    /// <summary>
    /// Listing level last applied to the lobby (0 private, 1 friends, 2 public). -1 means none, and
    /// LeaveParty resets it to that.
    /// </summary>
    private static int madeAs = -1;
    /// <summary>
    /// Last time Publish compared the shown data. -100 lets the 2-second gate pass at once after
    /// entering a lobby.
    /// </summary>
    private static float updatedAt = -100f;
    /// <summary>
    /// Last time a Frame exception was logged, which keeps warnings to one per 30 seconds. Made
    /// also sets it when lobby creation fails, which mutes Frame warnings for that window.
    /// </summary>
    private static float failedAt = -100f;
    /// <summary>
    /// The bar-joined data Publish last wrote. Entered clears it so a new lobby gets every key
    /// written.
    /// </summary>
    private static string shown = "";
    /// <summary>The friends' lobbies from the last search.</summary>
    private static readonly List<Lobby> friendLobbies = new();

    /// <summary>
    /// Capitalised reason the last join failed. JoinParty clears it for each new attempt, and
    /// JoinProblemAt records when it was set.
    /// </summary>
    public static string JoinProblem { get; private set; } = "";
    public static float JoinProblemAt { get; private set; } = -100f;

    /// <summary>
    /// This player's party code. It is made once, then reused for every later party in the session.
    /// </summary>
    private static string code = "";
    /// <summary>
    /// The code last posted to chat, so a remade party with the same code isn't announced twice.
    /// </summary>
    private static string announced = "";
    /// <summary>
    /// Cleaned code of the running code search. CodeFound matches each result's "code" data against
    /// it.
    /// </summary>
    private static string codeSought = "";
    /// <summary>
    /// Friends queued by Invite. SendInvites sends them as soon as a party exists, then empties the
    /// list.
    /// </summary>
    private static readonly List<SteamId> toInvite = new();
    /// <summary>
    /// World link waiting to be followed, with who it came from and when it was queued. An empty
    /// link means nothing is waiting.
    /// </summary>
    private static string pendingLink = "";
    private static string pendingFrom = "";
    /// <summary>
    /// -100 lets Joining's 10-second fallback gate pass before any link has ever been queued.
    /// </summary>
    private static float pendingSince = -100f;

    /// <summary>Whether a search is out for open parties.</summary>
    public static bool Searching { get; private set; }

    public static Lobby? Party => party;

    /// <summary>
    /// Made clips this to 32 characters before publishing it.
    /// </summary>
    public static string Title
    {
        get
        {
            // A title of only whitespace counts as blank.
            if (!string.IsNullOrWhiteSpace(Plugin.PartyTitle.Value)) return Plugin.PartyTitle.Value.Trim();
            return SafeName() + "'s Lobby";
        }
    }

    /// <summary>
    /// Used both as Steam's member limit and as the published "max". For example, a setting of 1
    /// becomes 2 and 16 becomes 10.
    /// </summary>
    public static int MaxPlayers => Mathf.Clamp(Plugin.PartyMax.Value, 2, 10);

    public static string PartyTitle
    {
        get
        {
            // A missing title gives "" here rather than Clip's "?".
            string title = party.HasValue ? party.Value.GetData("title") : "";
            return string.IsNullOrEmpty(title) ? "" : Clip(title, 32);
        }
    }

    public static int PartyMax
    {
        get
        {
            // Missing, unparsable or too small values fall back to 10, so "" or "1" both give 10.
            if (!party.HasValue || !int.TryParse(party.Value.GetData("max"), out int max) || max < 2) return 10;
            return max;
        }
    }

    /// <summary>The party's owner turned cheats off (anywhere but the sandbox).</summary>
    public static bool CheatsBlocked
        => party.HasValue && party.Value.GetData("cheats") == "0" && SceneHelper.CurrentScene != "uk_construct";

    /// <summary>The last party this player was in, kept between games as "lobby id|name".</summary>
    public static bool LastParty(out ulong id, out string name)
    {
        // The value is split at the first bar, so "123|Party" gives id 123 and name "Party".
        // Entered turns bars in the title into spaces, so the first bar is always the separator.
        id = 0UL;
        name = "";
        string saved = Plugin.LastParty.Value ?? "";
        int bar = saved.IndexOf('|');
        // Returns false when there is no bar, the bar is the first character, or the id isn't a
        // number.
        if (bar <= 0 || !ulong.TryParse(saved.Substring(0, bar), out id)) return false;
        name = saved.Substring(bar + 1);
        return true;
    }

    public static bool InParty => party.HasValue;

    public static bool Making => making != null;

    public static bool JoinPending => joinTask != null && !joinTask.IsCompleted;

    public static bool LastJoinGone { get; private set; }

    /// <summary>
    /// Records a join failure for display. When the lobby no longer exists and it is the saved last
    /// party, the save is cleared so LastParty stops returning it.
    /// </summary>
    private static void Failed(string problem, bool gone, ulong id)
    {
        JoinProblem = problem;
        JoinProblemAt = Time.unscaledTime;
        LastJoinGone = gone;
        if (gone && LastParty(out ulong lastId, out _) && lastId == id) Plugin.LastParty.Value = "";
    }

    public static bool PartyOwner
    {
        get
        {
            if (!party.HasValue) return false;
            // Any Steamworks exception while reading the owner counts as not the owner.
            try { return party.Value.Owner.Id.Value == SteamClient.SteamId.Value; }
            catch { return false; }
        }
    }

    /// <summary>Whoever's party we're in brings Minecraft along (true with no party).</summary>
    public static bool MinecraftAllowed
    {
        get
        {
            // With LocalLink.Wanted, the answer comes from SteamNet and Room instead of lobby
            // data.
            if (LocalLink.Wanted) return !SteamNet.InLobby || SteamNet.IAmOwner || Room.HostMinecraft;
            if (!party.HasValue) return true;
            // Only an explicit "0" forbids it. Missing data or an exception allows it.
            try { return party.Value.GetData("mc") != "0"; }
            catch { return true; }
        }
    }

    public static bool SteamUp
    {
        get
        {
            try { return SteamClient.IsValid; }
            catch { return false; }
        }
    }

    /// <summary>
    /// The steps run in order. Listen hooks Steam events first, and Made sets up a new lobby before
    /// Publish writes to it in the same frame. An exception skips every later step for this frame
    /// only.
    /// </summary>
    public static void Frame()
    {
        try
        {
            Listen();
            Made();
            Publish();
            Collect();
            CodeFound();
            Joining();
            Rejoin.Frame();
        }
        catch (Exception e)
        {
            // Logs at most one warning per 30 seconds so a broken Steam connection doesn't flood
            // the log.
            if (Time.unscaledTime - failedAt > 30f)
            {
                failedAt = Time.unscaledTime;
                Plugin.Log.LogWarning("server list: Steam failed (" + e.Message + ")");
            }
        }
    }

    /// <summary>
    /// Only starts creation, and Made configures the lobby on a later frame. Being in a party or
    /// already making one makes this do nothing, so repeated clicks make one lobby.
    /// </summary>
    public static void CreateParty()
    {
        if (!SteamUp) { PartyChat.System("Steam isn't running: no party."); return; }
        if (party.HasValue || making != null) return;
        Plugin.Log.LogInfo("server list: making a party (a Steam lobby)");
        making = SteamMatchmaking.CreateLobbyAsync(MaxPlayers);
        if (Plugin.WithMinecraft) Torrara.Party.OpenMinecraftWorld();
    }

    private static void Made()
    {
        if (making == null || !making.IsCompleted) return;
        // A faulted or cancelled task counts the same as a null result: no lobby.
        Lobby? made = making.Status == TaskStatus.RanToCompletion ? making.Result : null;
        // Cleared before checking the result so a failed creation can be retried with CreateParty.
        making = null;
        if (!made.HasValue)
        {
            failedAt = Time.unscaledTime;
            Plugin.Log.LogWarning("server list: Steam wouldn't make a lobby for the party");
            PartyChat.System("Steam wouldn't make the party; try again in a moment.");
            return;
        }
        Lobby lobby = made.Value;
        // Out-of-range settings are clamped: 5 lists it publicly and -1 keeps it private.
        int listAs = Mathf.Clamp(Plugin.ListWorld.Value, 0, 2);
        ApplyPrivacy(lobby, listAs);
        lobby.SetJoinable(true);
        // The version tag and code are the keys that both searches filter on. Publish fills the
        // changing keys later.
        lobby.SetData(Key, Version);
        lobby.SetData("mc", Plugin.WithMinecraft ? "1" : "0");
        if (string.IsNullOrEmpty(code)) code = NewCode();
        lobby.SetData("code", code);
        lobby.SetData("title", Clip(Title, 32));
        lobby.SetData("max", MaxPlayers.ToString());
        lobby.SetData("cheats", Plugin.PartyCheats.Value ? "1" : "0");
        // Must run before SendInvites and InviteOverlay, which both need the party to be set.
        Entered(lobby, Title);
        if (announced != code)
        {
            announced = code;
            PartyChat.System("Party open (" + (listAs == 2 ? "PUBLIC" : listAs == 1 ? "FRIENDS" : "PRIVATE") + ") - code " + code);
            PartyChat.Event("PARTY CODE " + code);
        }
        Plugin.Log.LogInfo("server list: party made (" + (listAs == 2 ? "listed for everyone" : listAs == 1 ? "listed for Steam friends" : "for invites and its code only") + ", " + (Plugin.WithMinecraft ? "with" : "without") + " Minecraft)");
        // Sends invites that Invite queued while the lobby was being made.
        SendInvites();
        if (overlayWanted)
        {
            overlayWanted = false;
            InviteOverlay();
        }
    }

    /// <summary>
    /// Steam only gets invisible or public. "Friends only" (1) is public at the Steam level and is
    /// enforced by Add, which reads "listed" and skips owners who aren't friends.
    /// </summary>
    private static void ApplyPrivacy(Lobby lobby, int listAs)
    {
        if (listAs == 0) lobby.SetInvisible();
        else lobby.SetPublic();
        lobby.SetData("listed", listAs.ToString());
        madeAs = listAs;
    }

    /// <summary>
    /// The shared step for made and joined lobbies. It resets shown and updatedAt so Publish
    /// rewrites everything, saves "id|title" for LastParty, and sets the "connect" rich presence
    /// that TryLobbyId later parses from friends' join requests.
    /// </summary>
    private static void Entered(Lobby lobby, string fallbackName)
    {
        party = lobby;
        shown = "";
        updatedAt = -100f;
        SteamNet.PartyChanged();
        string title = lobby.GetData("title");
        title = string.IsNullOrEmpty(title) ? fallbackName : Clip(title, 32);
        Plugin.LastParty.Value = lobby.Id.Value.ToString() + "|" + title.Replace("|", " ");
        Plugin.PartyOpen.Value = true;
        try { SteamFriends.SetRichPresence("connect", "+connect_lobby " + lobby.Id.Value.ToString()); }
        catch { }
    }

    /// <summary>
    /// rejoining keeps PartyOpen set and skips Rejoin.Cancel. Everything else is torn down the same
    /// way.
    /// </summary>
    public static void LeaveParty(bool rejoining = false)
    {
        if (!rejoining)
        {
            Plugin.PartyOpen.Value = false;
            Rejoin.Cancel();
        }
        if (!party.HasValue) return;
        // Read before party is cleared, because PartyOwner is always false without a party.
        bool wasOwner = PartyOwner;
        try { party.Value.Leave(); }
        catch { }
        party = null;
        madeAs = -1;
        pendingLink = "";
        SteamNet.PartyChanged();
        try { SteamFriends.SetRichPresence("connect", null); }
        catch { }
        Plugin.Log.LogInfo("server list: left the party");
        // A guest leaves the host's world if the local world is known and isn't their own.
        if (!wasOwner && Plugin.WithMinecraft && Torrara.Party.McWorldKnown && !Torrara.Party.McOwnWorld)
            Torrara.Party.LeaveMinecraftWorld();
    }

    /// <summary>The owner keeps the lobby's privacy and shown data up to date.</summary>
    private static void Publish()
    {
        if (!party.HasValue || !PartyOwner) return;
        Lobby lobby = party.Value;
        // The privacy check runs every frame, so a settings change applies at once. The data below
        // updates at most every 2 seconds.
        int listAs = Mathf.Clamp(Plugin.ListWorld.Value, 0, 2);
        if (listAs != madeAs)
        {
            ApplyPrivacy(lobby, listAs);
            Plugin.Log.LogInfo("server list: the party is " + (listAs == 2 ? "public" : listAs == 1 ? "for friends" : "private") + " now");
        }
        if (Time.unscaledTime - updatedAt < 2f) return;
        updatedAt = Time.unscaledTime;
        string name = SafeName();
        string level = Torrara.Party.LevelName(SceneHelper.CurrentScene);
        // A member count of 0 is published as 1.
        int players = Mathf.Max(lobby.MemberCount, 1);
        string pvp = Room.Pvp || Plugin.PvP.Value ? "1" : "0";
        string link = Plugin.WithMinecraft && Torrara.Party.McOwnWorld && Torrara.Party.McOpen ? Torrara.Party.McLink : "";
        string mc = Plugin.WithMinecraft ? "1" : "0";
        // Joined into one string so unchanged data skips every SetData call.
        string now = name + "|" + level + "|" + players.ToString() + "|" + pvp + "|" + link + "|" + mc;
        if (now == shown) return;
        shown = now;
        lobby.SetData("name", name);
        lobby.SetData("level", level);
        lobby.SetData("players", players.ToString());
        lobby.SetData("pvp", pvp);
        // The comparison string keeps the raw link, but only a valid world link reaches the lobby
        // data.
        lobby.SetData("link", Torrara.Party.IsWorldLink(link) ? link : "");
        lobby.SetData("mc", mc);
    }

    /// <summary>
    /// Read from the lobby data rather than the code field, so guests see the owner's code.
    /// </summary>
    public static string Code
    {
        get
        {
            if (!party.HasValue) return "";
            try { return party.Value.GetData("code") ?? ""; }
            catch { return ""; }
        }
    }

    public static bool CodeSearching => codeSearch != null;

    /// <summary>
    /// Maps 8 random bytes onto 32 letters. 256 is a multiple of 32, so each letter is equally
    /// likely. For example, byte 200 gives 200 % 32 = 8, which is 'J'.
    /// </summary>
    private static string NewCode()
    {
        char[] letters = new char[8];
        byte[] bytes = new byte[letters.Length];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        for (int i = 0; i < letters.Length; i++) letters[i] = CodeLetters[bytes[i] % CodeLetters.Length];
        return new string(letters);
    }

    /// <summary>A typed code in capitals, with everything that can't be in a code left out.</summary>
    public static string CleanCode(string typed)
    {
        StringBuilder clean = new StringBuilder();
        string upper = (typed ?? "").ToUpperInvariant();
        foreach (char ch in upper)
            if (CodeLetters.IndexOf(ch) >= 0) clean.Append(ch);
        return clean.ToString();
    }

    public static void JoinByCode(string typed)
    {
        string wanted = CleanCode(typed);
        // Needs at least 4 valid letters after cleaning.
        if (wanted.Length < 4) { PartyChat.System("That code's too short."); return; }
        if (!SteamUp) { PartyChat.System("Steam isn't running: no joining by code."); return; }
        // Only one code search runs at a time, and later requests are dropped until it finishes.
        if (codeSearch != null) return;
        codeSought = wanted;
        PartyChat.System("Looking for party " + wanted + "...");
        Plugin.Log.LogInfo("server list: looking for party code " + wanted);
        // Searches every distance for up to 5 lobbies carrying this version's tag and the code.
        codeSearch = SteamMatchmaking.LobbyList
            .WithKeyValue(Key, Version)
            .WithKeyValue("code", wanted)
            .FilterDistanceWorldwide()
            .WithMaxResults(5)
            .RequestAsync();
    }

    /// <summary>
    /// Checks the code again on each result before acting. The first match is joined, or the player
    /// is told they are already in it. A faulted search reports "no party", the same as an empty
    /// result.
    /// </summary>
    private static void CodeFound()
    {
        if (codeSearch == null || !codeSearch.IsCompleted) return;
        Lobby[]? lobbies = codeSearch.Status == TaskStatus.RanToCompletion ? codeSearch.Result : null;
        codeSearch = null;
        if (lobbies != null)
        {
            foreach (Lobby lobby in lobbies)
            {
                if (lobby.GetData("code") != codeSought) continue;
                if (party.HasValue && party.Value.Id.Value == lobby.Id.Value)
                {
                    PartyChat.System("You're already in that party.");
                    return;
                }
                string owner = Clip(lobby.GetData("name"), 32);
                Plugin.Log.LogInfo("server list: party " + codeSought + " is " + owner + "'s");
                JoinParty(lobby.Id.Value, string.IsNullOrEmpty(owner) ? "the party" : owner, false);
                return;
            }
        }
        Plugin.Log.LogInfo("server list: no party with code " + codeSought);
        PartyChat.System("No open party has the code " + codeSought + ".");
    }

    /// <summary>
    /// Falls back to Torrara.Party.MyName when Steamworks throws.
    /// </summary>
    private static string SafeName()
    {
        try { return SteamClient.Name; }
        catch { return Torrara.Party.MyName; }
    }

    /// <summary>
    /// Gathers from two sources: a worldwide search for up to 100 version-tagged lobbies, and the
    /// lobbies of friends playing this game. The friends' lobby data is refreshed here so Collect
    /// can read it. A search already running makes this do nothing.
    /// </summary>
    public static void Refresh()
    {
        if (!SteamUp) { Status = "Steam isn't running: no server list."; return; }
        if (search != null) return;
        Searching = true;
        Status = "Looking...";
        search = SteamMatchmaking.LobbyList
            .WithKeyValue(Key, Version)
            .FilterDistanceWorldwide()
            .WithMaxResults(100)
            .RequestAsync();
        friendLobbies.Clear();
        foreach (Friend friend in SteamFriends.GetFriends())
        {
            if (!friend.IsPlayingThisGame) continue;
            Lobby? lobby = friend.GameInfo?.Lobby;
            if (lobby.HasValue)
            {
                lobby.Value.Refresh();
                friendLobbies.Add(lobby.Value);
            }
        }
        friendsAskedAt = Time.unscaledTime;
    }

    private static void Collect()
    {
        if (search == null || !search.IsCompleted) return;
        // Waits at least one second after asking for friends' data, even when the search is done,
        // so Add reads fresh keys.
        if (Time.unscaledTime - friendsAskedAt < 1f) return;
        Lobby[]? listed = search.Status == TaskStatus.RanToCompletion ? search.Result : null;
        search = null;
        Searching = false;
        Found.Clear();
        HashSet<ulong> seen = new HashSet<ulong>();
        // Public results go first, so a lobby found both ways is added from the list. Add still
        // marks its entry a friend when the owner is a friend.
        if (listed != null)
            foreach (Lobby lobby in listed) Add(lobby, false, seen);
        foreach (Lobby lobby in friendLobbies) Add(lobby, true, seen);
        // Friends come first, then more players first. For example, (friend 2), (other 5), (friend
        // 4) sorts to friend 4, friend 2, other 5.
        Found.Sort((a, b) => a.Friend != b.Friend ? (a.Friend ? -1 : 1) : b.Players.CompareTo(a.Players));
        // Gives "1 open party." or "3 open parties."
        Status = Found.Count == 0 ? "No open parties right now." : string.Format("{0} open part{1}.", Found.Count, Found.Count == 1 ? "y" : "ies");
        Plugin.Log.LogInfo(string.Format("server list: {0} open parties ({1} listed for everyone, {2} friends' lobbies)", Found.Count, listed != null ? listed.Length : 0, friendLobbies.Count));
    }

    /// <summary>
    /// Skips lobbies with another version tag, private ones, the player's own, and repeats. Skips
    /// are logged except repeats.
    /// </summary>
    private static void Add(Lobby lobby, bool friend, HashSet<ulong> seen)
    {
        string listed = lobby.GetData("listed");
        ulong id = lobby.Id.Value;
        string? hidden;
        if (lobby.GetData(Key) != Version) hidden = "Torrara version " + lobby.GetData(Key);
        else if (listed == "0") hidden = "private";
        else if (party.HasValue && party.Value.Id.Value == id) hidden = "this player's own";
        else hidden = null;
        // The short-circuit means only lobbies that pass the checks are recorded in seen.
        if (hidden != null || !seen.Add(id))
        {
            if (hidden != null)
                Plugin.Log.LogInfo("server list: " + Clip(lobby.GetData("name"), 32) + "'s party not shown (" + hidden + ")");
            return;
        }
        // A missing or unparsable player count becomes 0.
        int.TryParse(lobby.GetData("players"), out int players);
        bool isFriend = friend;
        try { isFriend |= lobby.Owner.IsFriend; }
        catch { }
        // A friends-only party is shown when it came from the friends scan or its owner is a Steam
        // friend.
        if (listed == "1" && !isFriend)
        {
            Plugin.Log.LogInfo("server list: " + Clip(lobby.GetData("name"), 32) + "'s party not shown (for their Steam friends only)");
            return;
        }
        // Name and title are clipped to 32 characters and level to 40. A missing name shows "?".
        // Missing "mc" or "cheats" data counts as on, and "max" falls back as PartyMax does.
        Found.Add(new Entry
        {
            Lobby = id,
            Name = Clip(lobby.GetData("name"), 32),
            Level = Clip(lobby.GetData("level"), 40),
            Players = players,
            Pvp = lobby.GetData("pvp") == "1",
            Friend = isFriend,
            Minecraft = lobby.GetData("mc") != "0",
            Title = string.IsNullOrEmpty(lobby.GetData("title")) ? "" : Clip(lobby.GetData("title"), 32),
            Max = int.TryParse(lobby.GetData("max"), out int max) && max >= 2 ? max : 10,
            Cheats = lobby.GetData("cheats") != "0"
        });
    }

    /// <summary>Steam friends who are online, those playing this game first, then by name.</summary>
    public static List<(ulong Id, string Name, bool Playing)> Friends()
    {
        // Without Steam the list is empty. An exception partway through keeps the friends gathered
        // so far.
        List<(ulong Id, string Name, bool Playing)> friends = new();
        if (!SteamUp) return friends;
        try
        {
            foreach (Friend friend in SteamFriends.GetFriends())
                if (friend.IsOnline || friend.IsPlayingThisGame)
                    friends.Add((friend.Id.Value, friend.Name ?? "?", friend.IsPlayingThisGame));
        }
        catch { }
        friends.Sort((a, b) => a.Playing != b.Playing ? (a.Playing ? -1 : 1) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return friends;
    }

    public static bool CanInvite => party.HasValue;

    /// <summary>
    /// Queues the friend first. It is sent now if a party exists; otherwise Made sends the queue
    /// once the new party is set up.
    /// </summary>
    public static void Invite(ulong friend)
    {
        if (!SteamUp) return;
        toInvite.Add(new SteamId { Value = friend });
        if (party.HasValue) { SendInvites(); return; }
        Plugin.Log.LogInfo("server list: making a party for a Steam invite");
        ChatLines.Add("Making your party for the invite...");
        CreateParty();
    }

    /// <summary>
    /// With no party, the overlay request is remembered and Made opens it after creating the lobby.
    /// </summary>
    public static void InviteOverlay()
    {
        if (!SteamUp) { PartyChat.System("Steam isn't running: no invites."); return; }
        if (party.HasValue)
        {
            SteamFriends.OpenGameInviteOverlay(party.Value.Id);
            Plugin.Log.LogInfo("server list: Steam's invite window opened");
            return;
        }
        overlayWanted = true;
        Plugin.Log.LogInfo("server list: making a party to invite friends");
        PartyChat.System("Making your party: Steam's invite window comes up in a moment...");
        CreateParty();
    }

    /// <summary>
    /// Each result is logged and posted to chat. The queue is cleared even for invites Steam
    /// refused, so they aren't retried.
    /// </summary>
    private static void SendInvites()
    {
        if (!party.HasValue) return;
        foreach (SteamId friend in toInvite)
        {
            bool sent = party.Value.InviteFriend(friend);
            string name = new Friend(friend).Name;
            Plugin.Log.LogInfo("server list: Steam invite to " + name + " " + (sent ? "sent" : "not sent"));
            ChatLines.Add(sent ? "Steam invite sent to " + name : "Steam wouldn't send the invite to " + name);
        }
        toInvite.Clear();
    }

    /// <summary>A friend's invite or join arrives from Steam; the command line carries one ULTRAKILL was started from.</summary>
    private static void Listen()
    {
        // Subscribes only once, the first frame Steam is up. The launch arguments are checked only
        // then too.
        if (listening || !SteamUp) return;
        listening = true;
        // Both Steam events end in JoinParty. The rich-presence event carries the "connect" string
        // that Entered set.
        SteamFriends.OnGameLobbyJoinRequested += (lobby, friend) => JoinParty(lobby.Id.Value, new Friend(friend).Name, false);
        SteamFriends.OnGameRichPresenceJoinRequested += (friend, connect) =>
        {
            if (TryLobbyId(connect, out ulong id)) JoinParty(id, friend.Name, false);
        };
        string[] args = Environment.GetCommandLineArgs();
        // Stops one short of the end so args[i + 1] always exists.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out ulong id))
            {
                Plugin.Log.LogInfo("server list: ULTRAKILL started from a Steam invite");
                JoinParty(id, "a friend", false);
            }
        }
    }

    /// <summary>
    /// For example, "+connect_lobby 1099" gives 1099. The first marker decides, and a non-numeric
    /// id returns false.
    /// </summary>
    private static bool TryLobbyId(string connect, out ulong id)
    {
        id = 0UL;
        if (string.IsNullOrEmpty(connect)) return false;
        string[] parts = connect.Split(' ');
        for (int i = 0; i < parts.Length - 1; i++)
            if (parts[i] == "+connect_lobby") return ulong.TryParse(parts[i + 1], out id);
        return false;
    }

    /// <summary>
    /// Ignored while a join is running or when already in that lobby. quiet hides the chat
    /// messages; only the version mismatch is posted regardless.
    /// </summary>
    public static void JoinParty(ulong id, string from, bool quiet = false)
    {
        if (joinTask != null && !joinTask.IsCompleted) return;
        if (party.HasValue && party.Value.Id.Value == id) return;
        Plugin.Log.LogInfo(string.Format("server list: joining {0}'s party (Steam lobby {1})", from, id));
        JoinProblem = "";
        LastJoinGone = false;
        if (!quiet) ChatLines.Add("Joining " + from + "'s party...");
        joinTask = JoinAsync(id, from, quiet);
    }

    /// <summary>
    /// Joins before checking the version tag, and leaves again on a mismatch. The current party is
    /// left only after the new one is confirmed, so a failed join keeps it.
    /// </summary>
    private static async Task JoinAsync(ulong id, string from, bool quiet)
    {
        Lobby lobby = new Lobby(id);
        RoomEnter result = await lobby.Join();
        if (result != RoomEnter.Success)
        {
            Plugin.Log.LogWarning(string.Format("server list: couldn't get into {0}'s party ({1})", from, result));
            string problem = result switch
            {
                RoomEnter.Banned => "YOU CAN'T JOIN THAT PARTY",
                RoomEnter.Full => "THAT PARTY IS FULL",
                RoomEnter.DoesntExist => "THAT PARTY IS GONE: NOBODY'S IN IT ANY MORE",
                _ => "COULDN'T JOIN (" + result.ToString().ToUpperInvariant() + ")"
            };
            // Only "doesn't exist" marks the party gone, which clears it from the saved last
            // party.
            Failed(problem, result == RoomEnter.DoesntExist, id);
            if (!quiet) ChatLines.Add("Couldn't join " + from + "'s party (" + (result == RoomEnter.Full ? "it's full" : "the invite's gone?") + ")");
            return;
        }
        if (lobby.GetData(Key) != Version)
        {
            lobby.Leave();
            Plugin.Log.LogWarning("server list: " + from + "'s party is from another Torrara/KillNet version (" + lobby.GetData(Key) + ")");
            Failed("THAT PARTY RUNS ANOTHER VERSION", false, id);
            ChatLines.Add(from + "'s party runs another version of Torrara/KillNet");
            return;
        }
        // Passes false, so leaving the old party also clears PartyOpen and cancels Rejoin before
        // Entered sets PartyOpen again.
        if (party.HasValue) LeaveParty(false);
        Entered(lobby, from + "'s Lobby");
        bool withMinecraft = lobby.GetData("mc") != "0";
        ChatLines.Add("In " + from + "'s party" + (!withMinecraft && Plugin.WithMinecraft ? " (played without Minecraft)" : ""));
        Plugin.Log.LogInfo("server list: in " + from + "'s party (" + (withMinecraft ? "with" : "without") + " Minecraft)");
        string link = lobby.GetData("link");
        // A link is queued only when both sides use Minecraft and it is a valid world link.
        if (withMinecraft && Plugin.WithMinecraft && Torrara.Party.IsWorldLink(link))
        {
            pendingLink = link;
            pendingFrom = from;
            pendingSince = Time.unscaledTime;
        }
    }

    /// <summary>Sends Minecraft to the party's world once it's ready, giving up after 3 minutes.</summary>
    private static void Joining()
    {
        // Fallback for a guest still in their own world: it picks up the host's published link. It
        // re-arms no sooner than 10 seconds after the last queued link.
        if (string.IsNullOrEmpty(pendingLink) && party.HasValue && !PartyOwner && Plugin.WithMinecraft && MinecraftAllowed
            && Torrara.Party.McWorldKnown && Torrara.Party.McOwnWorld && Time.unscaledTime - pendingSince > 10f)
        {
            string link = party.Value.GetData("link");
            if (Torrara.Party.IsWorldLink(link))
            {
                pendingLink = link;
                pendingFrom = "the host";
                pendingSince = Time.unscaledTime;
            }
        }
        if (string.IsNullOrEmpty(pendingLink)) return;
        // Drops the link 180 seconds after it was queued.
        if (Time.unscaledTime - pendingSince > 180f)
        {
            Plugin.Log.LogWarning("server list: Minecraft wasn't ready to join the party's world in 3 minutes; given up");
            pendingLink = "";
            return;
        }
        // Waits until the local world state is known and a world is loaded. It switches only if
        // the link differs, then clears the pending link either way.
        if (Torrara.Party.McWorldKnown && Torrara.Party.McInWorld)
        {
            if (Torrara.Party.McLink != pendingLink) Torrara.Party.JoinMinecraftWorld(pendingLink);
            ChatLines.Add("Minecraft going to " + pendingFrom + "'s world");
            pendingLink = "";
        }
    }

    /// <summary>
    /// Null or empty gives "?". Longer text is cut, so a 40-character name with n = 32 keeps its
    /// first 32 characters.
    /// </summary>
    private static string Clip(string s, int n)
    {
        if (string.IsNullOrEmpty(s)) return "?";
        return s.Length <= n ? s : s.Substring(0, n);
    }

    /// <summary>One open party, as the list shows them.</summary>
    public sealed class Entry
    {
        /// <summary>
        /// The Steam lobby id that JoinParty is given.
        /// </summary>
        public ulong Lobby;
        public int Players;
        public bool Cheats;
        public bool Pvp;
        public bool Friend;
        public bool Minecraft;
        public string Name = "";
        public string Level = "";
        /// <summary>
        /// 10 unless Add reads a valid "max" of 2 or more.
        /// </summary>
        public int Max = 10;
        public string Title = "";
    }
}
