using System;
using System.Collections.Generic;
using System.IO;

namespace Torrara;

/// <summary>Which level the party goes to next: each player votes for one, and the host
/// starts the level with the most votes.</summary>
internal static class LevelVote
{
    public const byte Message = 61;
    private static readonly Dictionary<int, string> votes = new Dictionary<int, string>();
    /// <summary>
    /// An empty string means no vote.
    /// </summary>
    private static string mine = "";
    public static string Mine => mine;
    private static string lastScene = "";

    private static bool wasOn;

    public static void Frame()
    {
        bool voting = PartyRules.Vote;
        string scene = SceneHelper.CurrentScene ?? "";
        // Votes are cleared when a new level is entered, when voting is turned off, or
        // when out of the lobby.
        if ((scene != lastScene && Party.IsLevel(scene)) || (!voting && wasOn) || !SteamNet.InLobby)
        {
            if (votes.Count > 0 || mine.Length > 0) { votes.Clear(); mine = ""; }
        }
        lastScene = scene;
        wasOn = voting;
        if (!voting) return;
        // The vote is sent again every five seconds while it stands, so players who join later or
        // missed it still get it.
        if (mine.Length > 0 && UnityEngine.Time.unscaledTime - sentAt > 5f) Send();
    }

    public static void Cast(string scene)
    {
        if (!PartyRules.Vote) return;
        mine = mine == scene ? "" : scene; // voting for it twice takes it back
        Plugin.Log.LogInfo(mine.Length > 0 ? "vote: " + mine : "vote: taken back");
        Send();
    }

    /// <summary>
    /// Starts far in the past, so the first five-second check finds the vote due for sending.
    /// </summary>
    private static float sentAt = -100f;
    private static void Send()
    {
        sentAt = UnityEngine.Time.unscaledTime;
        string v = mine;
        KillNet.Send(Message, KillNet.ToEveryone, w => w.Write(v), 0);
    }

    public static void Handle(int from, BinaryReader r)
    {
        string v = r.ReadString();
        // A vote longer than 64 characters is ignored.
        if (v.Length > 64) return;
        string old = votes.TryGetValue(from, out string o) ? o : "";
        // An empty vote is how a player takes theirs back. A name that isn't a level removes their
        // vote too.
        if (v.Length == 0 || !Party.IsLevel(v)) { votes.Remove(from); return; }
        votes[from] = v;
        // Announced only when it changes, so the five-second repeats stay quiet.
        if (old != v && PartyRules.Vote) PartyChat.System(Profiles.Colored(from) + " votes for " + Typing.Escape(Party.LevelName(v)) + ".");
    }

    public static string Of(int id)
    {
        if (id == Room.MyId) return mine;
        // Votes from players no longer in the party are ignored.
        return votes.TryGetValue(id, out string v) && Still(id) ? v : "";
    }

    private static bool Still(int id) => Party.Members.Exists(m => m.Id == id);

    public static Dictionary<string, int> Tally()
    {
        var tally = new Dictionary<string, int>();
        // This player's vote is counted from mine, and any entry under their own id is skipped, so
        // it never counts twice.
        if (mine.Length > 0) tally[mine] = 1;
        foreach (var kv in votes)
            if (kv.Key != Room.MyId && Still(kv.Key))
                tally[kv.Value] = tally.TryGetValue(kv.Value, out int c) ? c + 1 : 1;
        return tally;
    }

    /// <summary>The level holding the most votes; on a tie, the first in the order Party.Levels lists them.</summary>
    public static string Winner(out int count)
    {
        var tally = Tally();
        string best = ""; count = 0;
        foreach (var l in Party.Levels())
            if (tally.TryGetValue(l.Item1, out int c) && c > count) { best = l.Item1; count = c; }
        return best;
    }

    public static string RowTag(int id)
    {
        if (!PartyRules.Vote) return "";
        string v = Of(id);
        return v.Length == 0 ? "" : " · <color=#FFD02E>VOTED " + Typing.Escape(Short(v)) + "</color>";
    }

    /// <summary>The level's name up to its colon (such as "1-1"), or the whole name when it has
    /// no colon within its first seven characters.</summary>
    public static string Short(string scene)
    {
        string name = Party.LevelName(scene).ToUpperInvariant();
        int colon = name.IndexOf(':');
        // A colon at index 1 to 6 cuts the name. For example, "1-1: ..." has its colon at 3 and
        // gives "1-1".
        return colon > 0 && colon <= 6 ? name.Substring(0, colon) : name;
    }

    public static void StartWinner()
    {
        var best = Winner(out int count);
        // Only the host starts the level, and only when at least one vote names a listed level.
        if (best.Length == 0 || !Party.IAmHost) return;
        Plugin.Log.LogInfo("vote: starting " + best + " (" + count + " votes)");
        PartyChat.System("Starting " + Typing.Escape(Party.LevelName(best)) + " (" + count + " vote" + (count == 1 ? "" : "s") + ").");
        PartyWake.PickingForParty();
        try { SceneHelper.LoadScene(best, false); }
        catch (Exception e) { Plugin.Log.LogWarning("vote: couldn't start " + best + " (" + e.Message + ")"); }
    }
}
