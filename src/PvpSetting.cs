using System;
using System.IO;
using System.Threading;
using UnityEngine;
using ULTRAKILL.Enemy;
using ULTRAKILL.Portal;

namespace Torrara;

/// <summary>
/// Whether PvP is on, and how hard a player's bullets hit other players, is the party host's to say.
/// Alone, or in a party of one, it's my own setting. The host sends it to everyone.
/// </summary>
internal static class PvpSetting
{
    public const byte Message = 39;                          // host -> all, every 3 s: pvp  bool, pvpDamage f
    static float sentAt = -100f;
    static bool sentOn;                                      //what was last sent to everyone
    static float sentDamage = -1f;

    /// <summary>It's my setting to choose - I host, or there's no party.</summary>
    public static bool Mine => !Party.Heard || Party.Members.Count <= 1 || Party.IAmHost;
    public static bool On => Mine ? Plugin.PvP.Value : Room.Pvp;

    /// <summary>How hard another player's bullets hit me, as a multiple of what's normal: the host's
    /// word, or mine.</summary>
    public static float Damage => Mine ? Plugin.PvpDamage.Value : Room.PvpDamage;

    /// <summary>I'm the host of a party of more than one: send the current PvP setting to everyone,
    /// every 3 s and whenever it's changed.</summary>
    public static void Frame()
    {
        //only the party host pushes the setting out; alone, and in a party of one, it's no one's business
        if (!KillNet.Connected || !Party.IAmHost || Party.Members.Count < 2) return;
        bool on = Plugin.PvP.Value;
        // Clamped before sending, so a setting of 5 goes out as 3.
        float damage = Mathf.Clamp(Plugin.PvpDamage.Value, .1f, 3f);
        // Sent again when on changes, damage moves by 0.01 or more, or 3 s pass. sentAt -100 and
        // sentDamage -1 make the first frame always send.
        if (on == sentOn && Mathf.Abs(damage - sentDamage) < .01f && Time.unscaledTime - sentAt < 3f) return;
        sentOn = on; sentDamage = damage; sentAt = Time.unscaledTime;
        KillNet.Send(Message, KillNet.ToEveryone, w => { w.Write(on); w.Write(damage); });
    }

    /// <summary>The party host's word - PvP on or off, and how hard another player's bullets hit
    /// (0.1 to 3). It's taken only when I'm the world host but not the party host.</summary>
    public static void Handle(int from, BinaryReader r)
    {
        // Read in the order Frame writes them: bool, then float.
        bool on = r.ReadBoolean();
        float damage = r.ReadSingle();
        //is the sender the party host?
        bool partyHost = false;
        foreach (Party.Member m in Party.Members) if (m.Id == from && m.PartyHost) { partyHost = true; break; }
        if (!partyHost) return;
        // The party host never takes its own word back, and only the world host applies it.
        if (!Party.IAmWorldHost || Party.IAmHost) return;
        if (Plugin.PvP.Value != on)
        {
            Plugin.PvP.Value = on;
            Plugin.Log.LogInfo($"PvP: {(on ? "on" : "off")}, as the party host ({Party.NameOf(from)}) has it");
            PartyChat.System($"{Typing.Escape(Party.NameOf(from))} turned PvP {(on ? "on" : "off")}.");
        }
        // The 0.01 tolerance keeps the 3-second resend from rewriting an unchanged setting.
        if (Mathf.Abs(Plugin.PvpDamage.Value - damage) > .01f) Plugin.PvpDamage.Value = damage;
    }

    /// <summary>Turns PvP on or off, if it's my setting to choose.</summary>
    public static void Set(bool on)
    {
        if (Mine) Plugin.PvP.Value = on;
        else PartyChat.System("Only the party host can turn PvP on or off.");
    }

    /// <summary>Sets how hard other players' bullets hit, if it's my setting to choose.</summary>
    public static void SetDamage(float damage)
    {
        if (Mine) Plugin.PvpDamage.Value = damage;
    }
}

/// <summary>Puts another player in ULTRAKILL's targeting, so a coin can find them as well as an
/// enemy.</summary>
internal sealed class PvpVisionTarget : MonoBehaviour, ITarget
{
    public EnemyIdentifier Eid;
    public Transform Body, Head;
    public int Id => GetInstanceID();
    public TargetType Type => TargetType.Enemy;
    public EnemyIdentifier EID => Eid;
    /// <summary>
    /// Unity's null check: a destroyed component gives null here.
    /// </summary>
    public GameObject GameObject => this ? gameObject : null;
    public Rigidbody Rigidbody => null;
    public Transform Transform => transform;
    public Vector3 Position => position;
    public Vector3 HeadPosition => headPosition;

    Vector3 position, headPosition, velocity, last;
    Quaternion rotation = Quaternion.identity;

    public void SetData(ref TargetData data)
    {
        data.position = data.realPosition = position;
        data.headPosition = data.realHeadPosition = headPosition;
        data.rotation = rotation;
        data.velocity = velocity;
    }

    /// <summary>Where this player is right now.</summary>
    public void UpdateCachedTransformData()
    {
        if (this == null) return;
        Vector3 p = Body != null ? Body.position : transform.position;
        // The floor keeps a zero frame time from dividing by zero: 0.01 moved over a 0 s frame is
        // taken as 100 per second.
        float dt = Mathf.Max(Time.deltaTime, .0001f);
        velocity = (p - last) / dt; last = p;
        position = p;
        headPosition = Head != null ? Head.position : p;
        rotation = transform.rotation;
    }

    CancellationTokenSource registered;
    void OnEnable()
    {
        // last may be from before this component was disabled, so the first velocity would be a
        // jump; it's zeroed.
        UpdateCachedTransformData(); velocity = Vector3.zero;
        try
        {
            PortalManagerV2 pm = MonoSingleton.GetInstance(typeof(PortalManagerV2)) as PortalManagerV2;
            TargetTracker tr = pm != null ? pm.TargetTracker : null;
            if (tr == null) return;
            // OnDisable cancels this token; it's the only handle kept for the registration.
            registered = new CancellationTokenSource();
            tr.RegisterTarget(this, registered.Token);
            if (!loggedOn) { loggedOn = true; Plugin.Log.LogInfo("PvP: other players are in ULTRAKILL's targeting (coins find them)"); }
        }
        catch (Exception e)
        {
            registered = null;
            if (!loggedFailed) { loggedFailed = true; Plugin.Log.LogWarning($"PvP: couldn't put another player in ULTRAKILL's targeting ({e.Message}); coins won't go to them"); }
        }
    }

    void OnDisable()
    {
        if (registered == null) return;
        // Disabling never throws, and the handle is dropped either way.
        try { registered.Cancel(); registered.Dispose(); } catch { }
        registered = null;
    }

    /// <summary>
    /// Shared by all instances, so each message is logged once per session.
    /// </summary>
    static bool loggedOn, loggedFailed;
}

/// <summary>Joins the party again if ULTRAKILL closed while I was in it, or if the party is lost while
/// I'm in it: Steam dropped me from its lobby, Steam couldn't reach the host, or nothing was heard from
/// the host for 45 seconds. A long stop in the game doesn't count as the host being quiet. Up to 4
/// tries, then stops.</summary>
internal static class Rejoin
{
    const float SilentFor = 45f;                            //nothing from the host this long = lost
    const float OutOfLobbyFor = 4f;                         //out of the lobby for this long = Steam kicked me
    const int Tries = 4;
    const float BetweenTries = 6f;

    static bool startChecked;
    static bool hooked;
    static ulong target;
    static int tries;
    static float nextTryAt;
    static string targetName = "";
    static float outSince = -1f, checkedAt = -100f, lastFrame = -100f, quietFrom = -100f;
    static ulong failedFor;

    public static bool Busy => target != 0;

    public static void Cancel()
    {
        if (target != 0) Plugin.Log.LogInfo("rejoin: stopped");
        target = 0; failedFor = 0;
    }

    public static void Frame()
    {
        if (LocalLink.Wanted || !ServerList.SteamUp) return;
        float now = Time.unscaledTime;
        if (now - lastFrame > 2f) quietFrom = now;           //a long stop in the game (loading a level, a pause) isn't the host being quiet
        lastFrame = now;
        if (!hooked)
        {
            hooked = true;
            // Subscribed once only; the handler keeps just the last failed id.
            SteamNet.ConnectionFailed += id => failedFor = id; //Steam couldn't reach this host
        }
        if (!startChecked)
        {
            startChecked = true;
            if (Plugin.AutoRejoin.Value && Plugin.PartyOpen.Value && !ServerList.InParty && !ServerList.JoinPending
                && ServerList.LastParty(out ulong id, out string name))
            {
                Plugin.Log.LogInfo($"rejoin: ULTRAKILL closed in party {name} last time; joining it again");
                ChatLines.Add($"Rejoining {name} (ULTRAKILL closed while you were in it)...");
                Begin(id, name);
            }
            else Plugin.PartyOpen.Value = ServerList.InParty;     //still in it if Steam says so
        }

        // Watch doesn't run while a rejoin is in progress.
        if (target != 0) { Retry(now); return; }
        if (Plugin.AutoRejoin.Value && ServerList.InParty) Watch(now);
    }

    static void Begin(ulong id, string name)
    {
        target = id;
        targetName = string.IsNullOrEmpty(name) ? "the party" : name;
        tries = 0;
        // outSince -1 means "in the lobby" and failedFor 0 means no failure, so nothing from the
        // lost party carries over.
        nextTryAt = Time.unscaledTime + 1f;
        outSince = -1f; failedFor = 0;
    }

    /// <summary>In a party for real: if Steam has dropped me from its lobby, Steam couldn't reach the
    /// host, or the host's gone quiet too long, start joining that party again.</summary>
    static void Watch(float now)
    {
        Steamworks.Data.Lobby lobby = ServerList.Party!.Value;
        ulong me, owner;
        try { me = Steamworks.SteamClient.SteamId.Value; owner = lobby.Owner.Id.Value; }
        catch (Exception) { return; }
        string why = null;                                   //set when it's decided to rejoin

        if (now - checkedAt >= 1f)
        {
            checkedAt = now;
            bool inIt = false;
            try { foreach (var f in lobby.Members) if (f.Id.Value == me) { inIt = true; break; } }
            catch (Exception) { inIt = true; }               //couldn't be sure: assume it's still there
            // Out of the lobby on two checks more than 4 s apart; with checks every second, that's
            // about 5 s after the first miss.
            if (inIt) outSince = -1f;
            else if (outSince < 0) outSince = now;
            else if (now - outSince > OutOfLobbyFor) why = "Steam dropped you from the lobby";
        }

        // Silence is counted from whichever is later, the host's last message or the end of a long
        // stop, so a level load can't use up the 45 s.
        if (why == null && owner != me && owner != 0)
        {
            int members = 0;
            try { members = lobby.MemberCount; } catch (Exception) { }
            if (failedFor == owner && members <= 2) why = "Steam couldn't reach the host";   //all it has left is me
            else if (failedFor == owner) Plugin.Log.LogInfo("rejoin: Steam couldn't reach the host; waiting for Steam to hand the party on (or the host to come back)");
            else if (now - Mathf.Max(SteamNet.OwnerHeardAt, quietFrom) > SilentFor)
                why = $"nothing from the host for {SilentFor:0} s";
        }
        failedFor = 0;
        if (why == null) return;

        ServerList.LastParty(out _, out string name);
        Plugin.Log.LogWarning($"rejoin: lost the party ({why}); joining it again");
        ChatLines.Add($"Lost the connection to the party ({why}) - rejoining...");
        ulong id = lobby.Id.Value;
        // Leaving first matters: Retry stops as soon as ServerList.InParty is true, so staying in
        // the old party would end the rejoin before any try.
        ServerList.LeaveParty(rejoining: true);
        Begin(id, name);
    }

    /// <summary>Mid-attempt: back in the party - stop; the party gone, or out of tries - give up;
    /// otherwise join it again every few seconds.</summary>
    static void Retry(float now)
    {
        if (ServerList.InParty)
        {
            if (ServerList.Party.Value.Id.Value == target) { Plugin.Log.LogInfo("rejoin: back in the party"); ChatLines.Add("Back in the party."); }
            target = 0;
            return;
        }
        if (ServerList.JoinPending) return;
        // A gone party is only believed after a try of this run, so an earlier join's result can't
        // end it before the first try.
        if (tries > 0 && ServerList.LastJoinGone)
        {
            Plugin.Log.LogInfo($"rejoin: {targetName} is gone (nobody's in it)");
            ChatLines.Add($"{targetName} is gone - nobody's in it any more.");
            Plugin.PartyOpen.Value = false;
            target = 0;
            return;
        }
        if (now < nextTryAt) return;
        // The first try comes 1 s after Begin, then one every 6 s: tries at +1, +7, +13 and +19 s,
        // and giving up at +25 s if none got in.
        if (tries >= Tries)
        {
            Plugin.Log.LogWarning($"rejoin: couldn't get back into {targetName} in {Tries} tries");
            ChatLines.Add($"Couldn't get back into {targetName} - it may have closed. REJOIN on the party screen tries again.");
            Plugin.PartyOpen.Value = false;
            target = 0;
            return;
        }
        tries++;
        nextTryAt = now + BetweenTries;
        Plugin.Log.LogInfo($"rejoin: try {tries} of {Tries}");
        ServerList.JoinParty(target, targetName, quiet: true);
    }
}
