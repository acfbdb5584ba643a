/*
 * Hooks game methods with Harmony so that level actions taken here (tram speed, a switch press, a
 * fire starting, an ignite, a boss activator, a cutscene skip vote) are sent to the room as one
 * message id followed by a kind byte. Handle reads those messages and replays them through the
 * game's own methods. The shared `applying` flag is set before each replay, so the postfixes that
 * the replay sets off see Telling as false and don't send the event back. Find<T> turns path ids
 * into live components through a throttled cache. LevelChanged clears that cache along with the
 * votes and throttles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Torrara;

/// <summary>Things one player makes happen in the level that the others get too: a tram's speed,
/// a switch pulled, a fire, a boss started nearby and a parried projectile. A cutscene is
/// skipped once more than half the party has voted to skip it.</summary>
internal static class LevelEvents
{
    /// <summary>
    /// Every packet from this class goes out under this id, and its first payload byte is one of
    /// the kinds below.
    /// </summary>
    public const byte Message = 57;
    /// <summary>
    /// Each kind byte is written first by a sender and switched on in Handle; any other value is
    /// read and then ignored.
    /// </summary>
    private const byte KindTram = 0, KindSwitch = 1, KindBurn = 2, KindEnemyBurn = 3, KindIgnite = 4, KindSkipVote = 5, KindBoss = 6;

    /// <summary>How near a player has to be to a boss's opening for it to start for them too.</summary>
    private const float BossNear = 50f;
    /// <summary>
    /// Counted in parent steps by Depth, from a boss or health bar up to the object HasBoss is
    /// checking.
    /// </summary>
    private const int BossDepth = 3;
    /// <summary>
    /// If an object holds more enemies than this, HasBoss returns false before it looks for a boss.
    /// </summary>
    private const int BossCompany = 4;

    /// <summary>
    /// True while a received event is being replayed. Handle's finally resets it, and Skip resets
    /// it itself because it can also be reached from SkipLate.
    /// </summary>
    private static bool applying;

    /// <summary>Each method is looked up and patched on its own; one that can't be found is
    /// logged and left out.</summary>
    public static void Install(Harmony harmony)
    {
        // Type.EmptyTypes picks the parameterless overloads of SpeedUp and SpeedDown.
        Patch(harmony, typeof(TramControl), "SpeedUp", null, "TramAfter", Type.EmptyTypes);
        Patch(harmony, typeof(TramControl), "SpeedDown", null, "TramAfter", Type.EmptyTypes);
        // The prefix records the speed step and may skip FixedUpdate; the postfix uses that step
        // to report a tram that stopped on its own.
        Patch(harmony, typeof(TramControl), "FixedUpdate", "TramFixed", "TramStopped");
        Patch(harmony, typeof(LimboSwitch), "Pressed", null, "SwitchAfter");
        // The prefix records whether the object was already burning, so the postfix sends only a
        // fresh ignition.
        Patch(harmony, typeof(Flammable), "Burn", "BurnBefore", "BurnAfter");
        // The argument list picks the overload taking a position and an int; IgniteAfter reads its
        // bool result.
        Patch(harmony, typeof(StainVoxelManager), "TryIgniteAt", null, "IgniteAfter", new[] { typeof(Vector3), typeof(int) });
        // SkipShown returns early once the skip is waiting, so running it from both Start and
        // OnEnable is harmless.
        Patch(harmony, typeof(CutsceneSkip), "Start", null, "SkipShown");
        Patch(harmony, typeof(CutsceneSkip), "OnEnable", null, "SkipShown");
        Patch(harmony, typeof(CutsceneSkip), "LateUpdate", "SkipLate", null);
        Patch(harmony, typeof(CutsceneSkip), "OnDisable", null, "SkipOff");
        // Harmony binds the postfix's `proj` parameter by name to the patched method's parameter
        // of the same name.
        Patch(harmony, typeof(ObjectActivator), "Activate", "ActivateBefore", "ActivateAfter", new[] { typeof(bool) });
        Patch(harmony, typeof(Punch), "ParryProjectile", null, "ParryAfter");
    }

    /// <summary>
    /// Prefix and postfix are names of private static methods of this class, and either may be
    /// null. A null args lets AccessTools match the method by name alone.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string method, string prefix, string postfix, Type[] args = null)
    {
        try
        {
            var target = AccessTools.Method(type, method, args);
            // AccessTools.Method returns null when nothing matches, so this throw sends that case
            // to the same log line as other failures.
            if (target == null) throw new MissingMethodException(type.Name, method);
            harmony.Patch(target,
                prefix != null ? new HarmonyMethod(typeof(LevelEvents), prefix) : null,
                postfix != null ? new HarmonyMethod(typeof(LevelEvents), postfix) : null);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("KillNet: couldn't hook ULTRAKILL's " + type.Name + "." + method + " (" + e.Message + "); it won't happen for other players");
        }
    }

    private static void Send(Action<BinaryWriter> write) => KillNet.Send(Message, KillNet.ToRoom, write);

    /// <summary>
    /// False during a replay, outside a sharing room and while a replay plays back, so only live
    /// actions taken here are broadcast.
    /// </summary>
    private static bool Telling => !applying && Room.Sharing && !ReplayPlayer.Active;

    /// <summary>
    /// Drops everything keyed to the previous level: cached components, scan and miss times, remote
    /// tram holds, votes, the ignite and enemy-burn throttles, and the saved hint text.
    /// </summary>
    public static void LevelChanged()
    {
        found.Clear(); scannedAt.Clear(); missing.Clear();
        tramFromOthers.Clear(); votes.Clear(); sentIgnites.Clear(); enemyBurnSentAt.Clear();
        skipTextWas = null;
    }

    /// <summary>
    /// Maps each component type to path id → component. An entry can refer to a destroyed object,
    /// which is why Find checks it against null.
    /// </summary>
    private static Dictionary<Type, Dictionary<uint, Component>> found = new Dictionary<Type, Dictionary<uint, Component>>();
    private static Dictionary<Type, float> scannedAt = new Dictionary<Type, float>();
    /// <summary>
    /// Keyed by type and id together, so a miss for one type doesn't block the same id for another.
    /// </summary>
    private static Dictionary<KeyValuePair<Type, uint>, float> missing = new Dictionary<KeyValuePair<Type, uint>, float>();
    private static T Find<T>(uint id) where T : Component
    {
        if (!found.TryGetValue(typeof(T), out var map)) found[typeof(T)] = map = new Dictionary<uint, Component>();
        if (map.TryGetValue(id, out var got) && got != null) return (T)got;
        // Every object of this type is mapped at most once every five seconds, and a miss is
        // trusted for half a minute: a level calling the same lookup for something it doesn't
        // have can no longer walk every loaded object on every try.
        if (scannedAt.TryGetValue(typeof(T), out var last) && Time.unscaledTime - last < 5f) return null;
        var key = new KeyValuePair<Type, uint>(typeof(T), id);
        if (missing.TryGetValue(key, out var notSince) && Time.unscaledTime - notSince < 30f) return null;
        scannedAt[typeof(T)] = Time.unscaledTime;
        // FindObjectsOfTypeAll also returns objects outside loaded scenes, so the scene checks
        // keep only loaded scene objects. When two objects share a path id, the later one wins.
        // Example: a scan runs at t=10. A miss at t=12 returns null without scanning, for any id.
        // At t=16 Find scans again, unless this id missed within the last 30 s.
        foreach (var c in Resources.FindObjectsOfTypeAll<T>())
            if (c != null && c.gameObject.scene.IsValid() && c.gameObject.scene.isLoaded)
                map[EnemySync.PathId(c.transform)] = c;
        if (map.TryGetValue(id, out got) && got != null) return (T)got;
        missing[key] = Time.unscaledTime;
        return null;
    }

    /// <summary>
    /// An unknown kind does nothing. An exception from a handler, including one from a short
    /// payload, is logged, and finally clears `applying` even when a handler threw after setting
    /// it.
    /// </summary>
    public static void Handle(int from, BinaryReader r)
    {
        byte kind = r.ReadByte();
        try
        {
            switch (kind)
            {
                case KindTram: HandleTram(r); break;
                case KindSwitch: HandleSwitch(r); break;
                case KindBurn: HandleBurn(r); break;
                case KindEnemyBurn: HandleEnemyBurn(r); break;
                case KindIgnite: HandleIgnite(r); break;
                // The payload carries only the cutscene's path id; the voter is `from`.
                case KindSkipVote: Vote(r.ReadUInt32(), from); break;
                case KindBoss: HandleBoss(from, r); break;
            }
        }
        catch (Exception e)
        {
            // A tram, switch or fire that can't be done here is logged so it can be reported.
            Plugin.Log.LogWarning("KillNet: couldn't do in the level what player " + from + " did (" + kind + ": " + e.Message + ")");
        }
        finally { applying = false; }
    }

    /// <summary>
    /// A speed change made here releases the tram from another player's hold, so its own
    /// FixedUpdate runs again here, and then the new step is sent.
    /// </summary>
    private static void TramAfter(TramControl __instance)
    {
        if (!Telling || __instance == null) return;
        tramFromOthers.Remove(__instance);
        uint id = EnemySync.PathId(__instance.transform);
        int step = __instance.currentSpeedStep;
        Send(w => { w.Write(KindTram); w.Write(id); w.Write(step); });
    }

    /// <summary>
    /// Tram → unscaledTime of the last step another player sent for it.
    /// </summary>
    private static readonly Dictionary<TramControl, float> tramFromOthers = new Dictionary<TramControl, float>();

    // A tram another player set in the last two minutes doesn't run its own FixedUpdate here,
    // so it keeps the speed they gave it. The step before the update is kept to tell when the
    // tram stopped by itself.
    private static bool TramFixed(TramControl __instance, out int __state)
    {
        // Harmony passes __state on to TramStopped.
        __state = __instance == null ? 0 : __instance.currentSpeedStep;
        // Returning false skips the original FixedUpdate. Example: another player sets the tram at
        // t=100. At t=150 FixedUpdate is still skipped; at t=221 it runs again.
        return __instance == null || !tramFromOthers.TryGetValue(__instance, out float notSince) || Time.unscaledTime - notSince > 120f;
    }

    private static void TramStopped(TramControl __instance, int __state)
    {
        // Sends only a change from a nonzero step to 0 within this FixedUpdate. A skipped update
        // leaves the step unchanged, so it sends nothing.
        if (!Telling || __instance == null || __state == 0 || __instance.currentSpeedStep != 0) return;
        uint id = EnemySync.PathId(__instance.transform);
        Send(w => { w.Write(KindTram); w.Write(id); w.Write(0); });
    }

    private static void HandleTram(BinaryReader r)
    {
        uint id = r.ReadUInt32(); int step = r.ReadInt32();
        var tram = Find<TramControl>(id);
        if (tram == null) return;
        // Set only once the tram is found, so a miss leaves the flag false.
        applying = true;
        // Refreshed even when the step already matches, which keeps the two-minute hold going.
        tramFromOthers[tram] = Time.unscaledTime;
        if (tram.currentSpeedStep != step)
        {
            tram.currentSpeedStep = step;
            Plugin.Log.LogInfo("KillNet: another player set " + tram.name + " to speed " + step + ": here too");
        }
    }

    private static void SwitchAfter(LimboSwitch __instance)
    {
        if (!Telling || __instance == null) return;
        uint id = EnemySync.PathId(__instance.transform);
        Send(w => { w.Write(KindSwitch); w.Write(id); });
    }

    private static void HandleSwitch(BinaryReader r)
    {
        var sw = Find<LimboSwitch>(r.ReadUInt32());
        if (sw == null || sw.beenPressed) return; // pressing it is one-way
        applying = true;
        // Runs the game's own press logic; its SwitchAfter postfix sees `applying` and stays
        // quiet.
        sw.Pressed();
        Plugin.Log.LogInfo("KillNet: another player pressed " + sw.name + ": pressed here too");
    }

    private static void BurnBefore(Flammable __instance, out bool __state) => __state = __instance != null && __instance.burning;

    private static void BurnAfter(Flammable __instance, float newHeat, bool __state)
    {
        // Sends only when this call started the burn (not burning before, burning after) and the
        // object isn't secondary.
        if (!Telling || __state || __instance == null || !__instance.burning || __instance.secondary) return;
        float heat = Mathf.Max(newHeat, __instance.heat);
        // An enemy's fire is sent by the id from EnemySync.IdOf instead of a path, at most once a
        // second per enemy. Example: burns at t=3.0 and t=3.6 send only the first; one at t=4.1
        // sends again. An id of 0 is never sent.
        if (flammableEnemy(__instance))
        {
            var eidid = flammableEidid(__instance);
            var enemy = eidid != null ? eidid.eid : null;
            if (enemy == null || enemy.dead) return;
            uint id = EnemySync.IdOf(enemy);
            if (id == 0 || (enemyBurnSentAt.TryGetValue(id, out float last) && Time.unscaledTime - last < 1f)) return;
            enemyBurnSentAt[id] = Time.unscaledTime;
            Send(w => { w.Write(KindEnemyBurn); w.Write(id); w.Write(heat); });
        }
        else
        {
            uint id = EnemySync.PathId(__instance.transform);
            Send(w => { w.Write(KindBurn); w.Write(id); w.Write(heat); });
        }
    }

    /// <summary>
    /// FieldRefAccess builds accessors to private fields by name once, when the class initializes.
    /// </summary>
    private static readonly AccessTools.FieldRef<Flammable, bool> flammableEnemy = AccessTools.FieldRefAccess<Flammable, bool>("enemy");
    private static readonly AccessTools.FieldRef<Flammable, EnemyIdentifierIdentifier> flammableEidid = AccessTools.FieldRefAccess<Flammable, EnemyIdentifierIdentifier>("eidid");

    private static Dictionary<uint, float> enemyBurnSentAt = new Dictionary<uint, float>();

    private static void HandleBurn(BinaryReader r)
    {
        uint id = r.ReadUInt32(); float heat = r.ReadSingle();
        var flammable = Find<Flammable>(id);
        // An object that is already burning is left alone, so two players lighting it don't
        // restart it.
        if (flammable == null || flammable.burning) return;
        applying = true;
        flammable.Burn(heat, false);
    }

    private static void HandleEnemyBurn(BinaryReader r)
    {
        uint id = r.ReadUInt32(); float heat = r.ReadSingle();
        var enemy = EnemySync.Find(id);
        // An enemy that already has burners isn't lit again.
        if (enemy == null || enemy.dead || (enemy.burners != null && enemy.burners.Count > 0)) return;
        applying = true;
        enemy.StartBurning(heat);
    }

    // Ignites sent in the last three seconds: a spreading fire isn't sent again for a spot
    // within two units of one already sent.
    private static List<KeyValuePair<Vector3, float>> sentIgnites = new List<KeyValuePair<Vector3, float>>();

    /// <summary>
    /// Example: an ignite at (0,0,0) is sent at t=10. At t=11 one at (1,1,0), with squared distance
    /// 2 &lt; 4, is dropped. By t=13.5 the first entry has expired, so the same spot is sent. The
    /// loop runs backwards so RemoveAt doesn't skip entries, and a near match returns before older
    /// entries are pruned.
    /// </summary>
    private static void IgniteAfter(Vector3 worldPosition, bool __result)
    {
        if (!Telling || !__result) return;
        float now = Time.unscaledTime;
        for (int i = sentIgnites.Count - 1; i >= 0; i--)
            if (now - sentIgnites[i].Value > 3f) sentIgnites.RemoveAt(i);
            else if ((sentIgnites[i].Key - worldPosition).sqrMagnitude < 4f) return;
        sentIgnites.Add(new KeyValuePair<Vector3, float>(worldPosition, now));
        var p = worldPosition;
        Send(w => { w.Write(KindIgnite); w.Write(p.x); w.Write(p.y); w.Write(p.z); });
    }

    private static void HandleIgnite(BinaryReader r)
    {
        var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        // Only a manager the level already has is asked to ignite.
        var v = MonoSingleton.GetInstance(typeof(StainVoxelManager)) as StainVoxelManager;
        if (v == null) return;
        applying = true;
        // The IgniteAfter postfix this sets off is silenced by `applying`.
        v.TryIgniteAt(p, 3);
    }

    // A cutscene's skip: in a shared room pressing pause casts a vote, and the cutscene is
    // skipped for everyone once more than half the party has voted.
    private static readonly AccessTools.FieldRef<CutsceneSkip, bool> skipWaiting = AccessTools.FieldRefAccess<CutsceneSkip, bool>("waitingForInput");
    /// <summary>
    /// The cutscene's remaining time; Skip adds it to the level's time.
    /// </summary>
    private static readonly AccessTools.FieldRef<CutsceneSkip, float> skipTimeLeft = AccessTools.FieldRefAccess<CutsceneSkip, float>("timeLeft");
    private static readonly AccessTools.FieldRef<CutsceneSkip, bool> skipPrint = AccessTools.FieldRefAccess<CutsceneSkip, bool>("printLengthOfCutscene");

    /// <summary>
    /// Cutscene path id → voter id → unscaledTime the vote was counted.
    /// </summary>
    private static Dictionary<uint, Dictionary<int, float>> votes = new Dictionary<uint, Dictionary<int, float>>();

    /// <summary>
    /// In a shared room, puts the skip straight into its waiting state with its timer set to
    /// addToTimer, and shows the hint. It returns early once waiting, so the timer is set only
    /// once.
    /// </summary>
    private static void SkipShown(CutsceneSkip __instance)
    {
        if (__instance == null || !Room.Shared || skipWaiting(__instance)) return;
        skipWaiting(__instance) = true;
        skipTimeLeft(__instance) = __instance.addToTimer;
        var hint = MonoSingleton<CutsceneSkipText>.Instance;
        if (hint != null) hint.Show();
    }

    /// <summary>
    /// Returning true lets the game's LateUpdate run. In a shared room it returns false while
    /// waiting, so pause no longer skips here; it casts a vote instead.
    /// </summary>
    private static bool SkipLate(CutsceneSkip __instance)
    {
        if (__instance == null || !skipWaiting(__instance)) return true;
        bool alone = !Room.Shared;
        if (alone)
        {
            // Not shared: the game skips as usual, and while recording the skip is still sent.
            var aloneInput = MonoSingleton<InputManager>.Instance;
            if (Replay.Recording && aloneInput != null && aloneInput.InputSource != null
                && aloneInput.InputSource.Pause.WasPerformedThisFrame)
            {
                uint aloneId = EnemySync.PathId(__instance.transform);
                Send(w => { w.Write(KindSkipVote); w.Write(aloneId); });
            }
            return true;
        }
        uint id = EnemySync.PathId(__instance.transform);
        ShowVotes(id);
        var input = MonoSingleton<InputManager>.Instance;
        if (input == null || input.InputSource == null || !input.InputSource.Pause.WasPerformedThisFrame) return false;
        var o = MonoSingleton<OptionsManager>.Instance;
        // The pause press is taken as a vote, and any pause in effect is lifted.
        if (o != null && o.paused) o.UnPause();
        // Once this player's vote is counted, further presses do nothing.
        if (votes.TryGetValue(id, out var seen) && seen.ContainsKey(Room.MyId)) return false;
        Send(w => { w.Write(KindSkipVote); w.Write(id); });
        Vote(id, Room.MyId);
        return false;
    }

    /// <summary>
    /// The party is the peers plus this player. Example: 3 peers gives (4)/2+1 = 3, 2 peers gives
    /// 2, and 0 peers gives 1.
    /// </summary>
    private static int Needed() => (Room.Peers.Count + 1) / 2 + 1;

    /// <summary>
    /// Duplicates are ignored. The count needed is worked out at each vote, so a party that shrinks
    /// takes effect only at the next vote.
    /// </summary>
    private static void Vote(uint id, int who)
    {
        if (!votes.TryGetValue(id, out var seen)) votes[id] = seen = new Dictionary<int, float>();
        if (seen.ContainsKey(who)) return;
        seen[who] = Time.unscaledTime;
        int needed = Needed();
        string name = who == Room.MyId ? "YOU" : Typing.Escape(Party.NameOf(who).ToUpperInvariant());
        PartyChat.Event(name + " VOTED TO SKIP THE CUTSCENE  ·  " + seen.Count + "/" + needed);
        if (seen.Count >= needed) Skip(id);
    }

    /// <summary>
    /// The votes are removed first, so votes for the same cutscene that arrive later start a new
    /// count.
    /// </summary>
    private static void Skip(uint id)
    {
        votes.Remove(id);
        var cutscene = Find<CutsceneSkip>(id);
        if (cutscene == null || !cutscene.isActiveAndEnabled)
        {
            Plugin.Log.LogInfo("KillNet: the cutscene skipped by vote isn't playing here");
            RestoreSkipText();
            return;
        }
        applying = true;
        try
        {
            // Clearing waitingForInput ends SkipLate's hold on this cutscene.
            skipWaiting(cutscene) = false; skipPrint(cutscene) = false;
            var o = MonoSingleton<OptionsManager>.Instance;
            if (o != null && o.paused) o.UnPause();
            // onSkip is invoked with an empty string.
            cutscene.onSkip?.Invoke("");
            var hint = MonoSingleton<CutsceneSkipText>.Instance;
            if (hint != null) hint.Hide();
            // The time the cutscene still had left is added to the level's time and to the
            // weapons' charges, as if it had played.
            float time = skipTimeLeft(cutscene);
            if (time > 0f)
            {
                var stats = MonoSingleton<StatsManager>.Instance;
                if (stats != null) stats.seconds += time;
                var charges = MonoSingleton<WeaponCharges>.Instance;
                if (charges != null) charges.Charge(time);
            }
            RestoreSkipText();
            PartyChat.Event("CUTSCENE SKIPPED");
            Plugin.Log.LogInfo("KillNet: cutscene skipped by vote");
        }
        finally { applying = false; }
    }

    /// <summary>
    /// The hint text before the vote line was added; null means nothing is saved.
    /// </summary>
    private static string skipTextWas;

    private static void ShowVotes(uint id)
    {
        var hint = MonoSingleton<CutsceneSkipText>.Instance;
        var text = hint != null ? hint.GetComponent<TMPro.TMP_Text>() : null;
        if (text == null) return;
        // Saved only once, so the vote line is never appended to itself frame after frame.
        if (skipTextWas == null) skipTextWas = text.text;
        int n = votes.TryGetValue(id, out var v) ? v.Count : 0;
        string line = skipTextWas + "  <color=#DB5447>SKIP VOTES " + n + "/" + Needed() + "</color>";
        // Assigned only when the text changes, not every frame.
        if (text.text != line) text.text = line;
    }

    /// <summary>
    /// Puts back the saved hint text, ignoring any failure, and always forgets it.
    /// </summary>
    private static void RestoreSkipText()
    {
        if (skipTextWas == null) return;
        try { var hint = MonoSingleton<CutsceneSkipText>.Instance; var text = hint != null ? hint.GetComponent<TMPro.TMP_Text>() : null; if (text != null) text.text = skipTextWas; }
        catch { }
        skipTextWas = null;
    }

    /// <summary>
    /// A disabled cutscene drops its votes and gets its hint text back.
    /// </summary>
    private static void SkipOff(CutsceneSkip __instance)
    {
        try { if (__instance != null) votes.Remove(EnemySync.PathId(__instance.transform)); } catch { }
        RestoreSkipText();
    }

    // An activator that starts a boss is sent to the others; a player within 50 units of it
    // starts it too.
    private static void ActivateBefore(ObjectActivator __instance, out bool __state) => __state = __instance != null && __instance.activated;

    /// <summary>
    /// Sends only the step from not activated to activated, and only when StartsABoss matches.
    /// </summary>
    private static void ActivateAfter(ObjectActivator __instance, bool __state)
    {
        if (!Telling || __state || __instance == null || !__instance.activated) return;
        try
        {
            if (!StartsABoss(__instance)) return;
            uint id = EnemySync.PathId(__instance.transform);
            var at = __instance.transform.position;
            Send(w => { w.Write(KindBoss); w.Write(id); w.Write(at.x); w.Write(at.y); w.Write(at.z); });
            Plugin.Log.LogInfo("KillNet: " + __instance.name + " starts a boss: told the others near it");
        }
        catch { }
    }

    /// <summary>
    /// Looks at the objects the activator turns on and at the persistent targets of its onActivate
    /// event. For a target, a type name containing "Intro" is enough.
    /// </summary>
    private static bool StartsABoss(ObjectActivator oa)
    {
        var ev = oa.events;
        if (ev == null) return false;
        if (ev.toActivateObjects != null)
            foreach (var g in ev.toActivateObjects)
                if (g != null && HasBoss(g)) return true;
        if (ev.onActivate != null)
            for (int i = 0; i < ev.onActivate.GetPersistentEventCount(); i++)
            {
                var t = ev.onActivate.GetPersistentTarget(i) as Component;
                if (t != null && (t.GetType().Name.IndexOf("Intro", StringComparison.Ordinal) >= 0 || HasBoss(t.gameObject))) return true;
            }
        return false;
    }

    /// <summary>An object holds a boss if it has an intro component, or a boss or a boss health
    /// bar at most three levels below it among no more than four enemies.</summary>
    private static bool HasBoss(GameObject g)
    {
        foreach (var c in g.GetComponents<MonoBehaviour>())
            if (c != null && c.GetType().Name.EndsWith("Intro", StringComparison.Ordinal)) return true;
        var enemies = g.GetComponentsInChildren<EnemyIdentifier>(true);
        // Example: five enemies under the object give false even if one is a boss.
        if (enemies.Length > BossCompany) return false; // too many enemies for a boss's own arena
        foreach (var e in enemies) if (e != null && e.isBoss && Depth(e.transform, g.transform) <= BossDepth) return true;
        foreach (var h in g.GetComponentsInChildren<BossHealthBar>(true)) if (h != null && Depth(h.transform, g.transform) <= BossDepth) return true;
        return false;
    }

    /// <summary>
    /// Counts parent steps from t up to top, so a direct child is 1. If top isn't an ancestor, it
    /// counts up to the root.
    /// </summary>
    private static int Depth(Transform t, Transform top)
    {
        int n = 0;
        for (; t != null && t != top; t = t.parent) n++;
        return n;
    }

    private static void HandleBoss(int from, BinaryReader r)
    {
        uint id = r.ReadUInt32();
        var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var nm = MonoSingleton<NewMovement>.Instance; // this client's player
        // Compares squared distances, 2500 here, to avoid a square root.
        if (nm == null || (nm.transform.position - at).sqrMagnitude > BossNear * BossNear) return;
        var oa = Find<ObjectActivator>(id);
        // An activator that is already active, or that is inactive in the hierarchy here, is
        // skipped.
        if (oa == null || oa.activated || !oa.gameObject.activeInHierarchy) return;
        applying = true;
        // Its ActivateAfter postfix sees `applying` and doesn't send the boss back.
        oa.Activate(false);
        Plugin.Log.LogInfo("KillNet: player " + from + " started a boss (" + oa.name + "): started here too");
    }

    // A projectile this player parried is tracked as one of this client's shots.
    private static void ParryAfter(Projectile proj)
    {
        // Exceptions from tracking are swallowed so the parry itself goes on.
        try { if (proj != null) Shots.Track(proj); } catch { }
    }

}
