using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Torrara;

// Enemies in a level you're all sharing are the same enemies. The authority says
// where they are, twenty times a second, and everyone else's copies follow it.
// A hit on a copy is sent to the authority, which runs it; a death there is told
// to everyone. An enemy is named by its path in the scene, which is the same on
// every screen, so the same enemy gets the same id everywhere.
internal static class EnemySync
{
    /// <summary>
    /// Message types: these values have to match on every screen.
    /// </summary>
    public const byte Snapshot = 10;
    public const byte Damage = 11;
    public const byte Died = 12;
    public const byte Woken = 13;
    public const byte Reset = 14;

    private const float SnapshotEvery = 0.05f; // twenty a second
    private const int SnapshotMax = 450;

    private static float snapshotTimer;
    /// <summary>
    /// Until this time after a respawn, no ids are remembered and nothing is woken.
    /// </summary>
    private static float quietUntil;
    /// <summary>
    /// Set while this class itself applies a hit or a kill, so its own patches let it through.
    /// </summary>
    private static bool applying;

    // While set, a respawn doesn't keep the checkpoint's rooms as they are.
    public static bool ReplayResets;

    /// <summary>
    /// Set while a hit from another player is being run here.
    /// </summary>
    internal static bool OthersHit;
    private static int toldSent;
    private static int toldTaken;
    private static int toldLocal;

    /// <summary>
    /// Puppets follow the authority. Authority is the one that sends.
    /// </summary>
    public static bool Puppets => Room.Shared && !Room.IAmAuthority;
    private static bool Authority => Room.Shared && Room.IAmAuthority;

    // Alone, with a replay being recorded: snapshots are still sent, for the recording.
    private static bool Recorder => !Room.Shared && Replay.Recording;

    // A replay put them back where they were as it began: what was heard of them
    // since is forgotten, so that the next snapshot takes them to where they are now.
    public static void ReplayRestarted()
    {
        deadThere.Clear();
        states.Clear();
        shown.Clear();
        bodies.Clear();
    }

    public static void LevelChanged()
    {
        // The log counters start again, so each level logs its first few hits.
        toldTaken = toldLocal = toldSent = 0;
        wokenHere.Clear();
        refusedTold.Clear();
        ids.Clear(); byId.Clear(); states.Clear(); shown.Clear(); bodies.Clear();
        deadThere.Clear(); dying.Clear(); wokenSent.Clear(); lastHit.Clear();
        // -100 forces the next Lookup to scan straight away.
        rescanAt = -100;
        templates.Clear(); templatesAt = -100;
        // A missing scene name is treated as empty.
        scene = SceneHelper.CurrentScene ?? "";
    }

    // A checkpoint starting or activating changes what the paths find: the ids are
    // worked out again, and the kept rooms searched for again.
    private static void CheckpointsChanged()
    {
        ids.Clear();
        byId.Clear();
        templatesAt = -100;
        rescanAt = -100;
    }

    // The rooms the checkpoints keep as defaults: searched for at most once a second.
    private static void RefreshTemplates()
    {
        // The rooms are searched for at most once a second.
        if (Time.unscaledTime - templatesAt < 1f) return;
        templatesAt = Time.unscaledTime;
        templates.Clear();
        foreach (var c in Resources.FindObjectsOfTypeAll<CheckPoint>())
        {
            // FindObjectsOfTypeAll also returns objects in no loaded scene. Those are skipped.
            if (c == null || !c.gameObject.scene.IsValid() || !c.gameObject.scene.isLoaded
                || c.defaultRooms == null) continue;
            foreach (var d in c.defaultRooms) if (d != null) templates.Add(d);
        }
    }

    // The clone's name is the original's plus "(Clone)": one's copy, the
    // other's: the same enemy, and the path has to find it on both screens.
    private static string Clean(string name)
    {
        // Every "(Clone)" is taken out, along with trailing spaces: "Filth (Clone)" becomes
        // "Filth".
        return name.IndexOf("(Clone)", StringComparison.Ordinal) >= 0
            ? name.Replace("(Clone)", "").TrimEnd()
            : name;
    }

    public static uint IdOf(EnemyIdentifier eid)
    {
        if (eid == null) return 0;
        if (!ids.TryGetValue(eid, out var id))
        {
            if (SandboxSync.EnemyId(eid, out var sandboxId))
            {
                // A sandbox id of 0 is returned but never stored.
                if (sandboxId != 0) { ids[eid] = sandboxId; byId[sandboxId] = eid; }
                return sandboxId;
            }
            // The id is the scene name plus the path. The same enemy in the same scene hashes the
            // same on every screen.
            id = Fnv(scene + "/" + PathOf(eid.transform, null));
            // Not remembered while quiet after a respawn. An inactive enemy doesn't
            // take an id away from a live, active one that already holds it.
            if (Time.unscaledTime >= quietUntil)
            {
                ids[eid] = id;
                // The id is still remembered for this enemy in ids, but byId keeps pointing at the
                // live, active holder.
                if (byId.TryGetValue(id, out var already) && already != null
                    && already != eid && !already.dead && already.gameObject.activeInHierarchy
                    && !eid.gameObject.activeInHierarchy) return id;
                byId[id] = eid;
            }
        }
        return id;
    }

    public static uint PathId(Transform t) => Fnv(scene + "/" + PathOf(t, null));

    // The path down from a root: one step per transform, each its name and its
    // index among the siblings of the same name.
    private static string PathOf(Transform t, Transform stop)
    {
        RefreshTemplates();
        // A single list is reused across calls and cleared first.
        var parts = pathParts; parts.Clear();
        for (; t != null && t != stop; t = t.parent)
        {
            int index = 0;
            string name = Clean(t.name);
            bool inTemplate = templates.Count > 0 && templates.Contains(t.gameObject);
            var p = t.parent;
            if (p != null)
                for (int i = 0; i < p.childCount; i++)
                {
                    var s = p.GetChild(i);
                    if (s == t) break;
                    if (Clean(s.name) != name) continue;
                    // A kept room and a same-name child that isn't kept are counted apart.
                    if (templates.Count > 0 && templates.Contains(s.gameObject) != inTemplate) continue;
                    index++;
                }
            // Kept rooms get a "~kept" mark. This way a kept default room and a live room of the
            // same name never share a path.
            parts.Add((inTemplate ? name + "~kept" : name) + "#" + index);
        }
        // The path was built leaf first. Reversing it puts the root first.
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static Transform Find(Transform root, string path)
    {
        // An empty path is the enemy itself.
        if (string.IsNullOrEmpty(path)) return root;
        var t = root;
        foreach (var part in path.Split('/'))
        {
            // The last '#' is used, so a name that itself holds '#' still splits at the index.
            int hash = part.LastIndexOf('#');
            string name = part.Substring(0, hash);
            int index = int.Parse(part.Substring(hash + 1));
            Transform next = null;
            for (int i = 0; i < t.childCount && next == null; i++)
            {
                var c = t.GetChild(i);
                if (Clean(c.name) != name) continue;
                // The index counts down through the same-name children. The one reached at 0 is
                // taken.
                if (index-- == 0) next = c;
            }
            if (next == null) return root; // not here: report against the enemy itself
            t = next;
        }
        return t;
    }

    internal static uint Fnv(string s)
    {
        // This is 32-bit FNV-1a over the UTF-8 bytes. Every screen builds the same scene-and-path
        // string, so every screen gets the same id.
        uint h = 2166136261;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s)) { h ^= b; h *= 16777619; }
        // Zero is kept for "no id": IdOf returns it for null, and callers skip an id of 0. A hash
        // that comes out as 0 is moved to 1, so no enemy ever carries 0.
        return h == 0 ? 1u : h;
    }

    // One id's enemy: when it isn't known, the scene is searched again, at most
    // once per the given time (by default every five seconds, or half a second in a replay).
    private static EnemyIdentifier Lookup(uint id, float every = -1)
    {
        // A negative value means the default: half a second in a replay, else five.
        if (every < 0) every = ReplayPlayer.Active ? 0.5f : 5f;
        if (byId.TryGetValue(id, out var eid) && eid != null) return eid;
        if (Time.unscaledTime - rescanAt < every) return null;
        rescanAt = Time.unscaledTime;
        foreach (var e in Resources.FindObjectsOfTypeAll<EnemyIdentifier>())
            if (e != null && e.gameObject.scene.IsValid() && e.gameObject.scene.isLoaded) IdOf(e);
        return byId.TryGetValue(id, out eid) && eid != null ? eid : null;
    }

    /// <summary>
    /// Scans here happen at most every half second.
    /// </summary>
    internal static EnemyIdentifier Find(uint id) => Lookup(id, 0.5f);

    // The respawned V1's feet should be where its checkpoint put it: if within
    // six seconds it is far below that, it fell out of the level: respawned again,
    // this time with the checkpoint's rooms made again.
    private static void FellOut()
    {
        if (respawnedAt == null || Time.unscaledTime - respawnTime > 6) return;
        var nm = MonoSingleton<NewMovement>.Instance;
        // A V1 more than 30 units below where the respawn put its feet counts as fallen out.
        if (nm == null || nm.dead || nm.transform.position.y > respawnPlace.y - 30) return;
        var cp = respawnedAt;
        // This is cleared before respawning. If the respawn throws and AfterRespawn never runs,
        // this check doesn't fire again.
        respawnedAt = null;
        Plugin.Log.LogWarning($"KillNet: V1 fell out of the level after coming back at checkpoint {cp.name}; back again, its rooms made again");
        // This makes BeforeRespawn let the game rebuild the rooms this once.
        nextRespawnOwn = true;
        try { cp.OnRespawn(); } catch (Exception e) { Plugin.Log.LogWarning($"KillNet: couldn't respawn again ({e.Message})"); }
    }

    private static Dictionary<uint, float> dying = new();
    private static List<uint> dyingDone = new();

    // Deaths told of enemies not found here yet: retried until one is found,
    // or for ten seconds.
    private static void Dying()
    {
        if (dying.Count == 0) return;
        dyingDone.Clear();
        foreach (var pair in dying)
        {
            var eid = Lookup(pair.Key, 0.25f);
            // Only puppets kill what was told dead. Others just drop it.
            if (eid != null && !eid.dead && Puppets) Kill(eid);
            // An entry is dropped once its enemy is found, even if already dead, or after ten
            // seconds.
            if (eid != null || Time.unscaledTime - pair.Value > 10) dyingDone.Add(pair.Key);
        }
        // Removal happens after the walk, since the dictionary can't be changed while it is
        // walked.
        foreach (var id in dyingDone) dying.Remove(id);
    }

    public static void ReplayHit(System.IO.BinaryReader r)
    {
        // While this is set, the patched DeliverDamage lets the hit run during a replay. Outside
        // of that, it refuses every hit that isn't a recorded one.
        applying = true;
        try
        {
            // A hit's wire form without the kind and place: its hitter, when there is one,
            // is set on the enemy before the hit is run.
            long at = r.BaseStream.Position;
            uint id = r.ReadUInt32();
            r.ReadString();
            // These 33 bytes are skipped: force 12, hit point 12, multiplier 4, crit 4, flags 1.
            // Only the hitter after them is wanted here.
            r.BaseStream.Position += 12 + 12 + 4 + 4 + 1; // force, hit point, multiplier, crit, flags
            if (r.BaseStream.Length - r.BaseStream.Position > 0) // a hit recorded without a hitter has none
            {
                string hitter = r.ReadString();
                var e = Lookup(id, 0.25f);
                if (e != null && hitter.Length > 0) e.hitter = hitter;
            }
            // The position is rewound so that HandleDamage reads the whole payload again, starting
            // from the id. It gets from -1, so the kill is credited to no one.
            r.BaseStream.Position = at;
            HandleDamage(-1, r);
        }
        finally { applying = false; }
    }

    // A new wave: what was kept of the enemies before it is forgotten.
    public static void NewWave()
    {
        deadThere.Clear();
        dying.Clear();
        states.Clear();
        shown.Clear();
        bodies.Clear();
        byId.Clear();
        lastHit.Clear();
        rescanAt = -100;
    }

    // ----------------------------------------------------------------- the tick
    public static void Frame()
    {
        FellOut();
        if (!Room.Sharing) return;
        Dying();
        var manager = MonoSingleton.GetInstance(typeof(EnemyTracker)) as EnemyTracker;
        var current = manager != null ? manager.GetCurrentEnemies() : null;
        if (current == null) return;

        // The authority and the recorder only send. They never wake anything or kill from others'
        // word.
        if (Authority || Recorder)
        {
            // Saying where the enemies are, to the others or to the recording.
            if ((snapshotTimer -= Time.unscaledDeltaTime) <= 0)
            {
                snapshotTimer = SnapshotEvery;
                SendSnapshot(current);
            }
            return;
        }

        // Quiet for a moment after a respawn.
        if (Time.unscaledTime < quietUntil) return;

        woken.Clear();
        toKill.Clear();
        foreach (var eid in current)
        {
            if (eid == null || eid.dead || Pvp.Is(eid)) continue;
            uint id = IdOf(eid);
            if (id == 0) continue;
            if (deadThere.Contains(id)) { toKill.Add(eid); continue; }
            if (states.ContainsKey(id) || deadThere.Contains(id)) continue;
            // Only while the authority is being heard from.
            if (Time.unscaledTime - heardAt >= 1f) continue;
            // Awake here, but not in the authority's snapshots: told to it, at most every three seconds.
            if (!wokenSent.TryGetValue(id, out float t) || Time.unscaledTime - t > 3)
            {
                // The time is stored when sent, so the same id goes again at most every three
                // seconds.
                wokenSent[id] = Time.unscaledTime;
                woken.Add(id);
            }
        }

        // Dead at the authority's, alive here: killed here too.
        foreach (var eid in toKill) Kill(eid);

        // Payload: an int count, then 4 bytes per id. Three ids come to 16 bytes.
        if (woken.Count > 0)
            KillNet.Send(Woken, KillNet.ToAuthority, w =>
            {
                w.Write(woken.Count);
                foreach (var i in woken) w.Write(i);
            }, 0);
    }

    // -------------------------------------------------------------- the puppets
    // After the game has moved every puppet where it wants: put them where the
    // authority said they are, eased towards it.
    public static void LateFrame()
    {
        if (!Puppets) return;
        float now = Time.unscaledTime;
        foreach (var pair in states)
        {
            if (!byId.TryGetValue(pair.Key, out var eid) || eid == null || eid.dead
                || !eid.gameObject.activeInHierarchy) continue;
            if (MovesItself(eid) || SandboxSync.HeldHere(eid)) continue;
            var state = pair.Value;
            if (now - state.At > 1f) continue; // out of date: where it was when last heard
            // The position is run ahead along the velocity, for at most 0.15 s. At 10 m/s that is
            // at most 1.5 m past the last heard place.
            var pos = state.Pos + state.Vel * Mathf.Min(now - state.At, 0.15f);
            // Under 100 squared means within ten metres. The ease factor 1 - exp(-20 dt) doesn't
            // depend on frame rate: at 60 fps, dt is about 0.0167 and each frame closes about 28%
            // of the gap.
            var shownPos = shown.TryGetValue(pair.Key, out var shownBefore)
                && (pos - shownBefore).sqrMagnitude < 100
                ? Vector3.Lerp(shownBefore, pos, 1 - Mathf.Exp(-20 * Time.unscaledDeltaTime))
                : pos; // ten metres or more away: moved there now
            shown[pair.Key] = shownPos;
            var t = eid.transform;
            t.SetPositionAndRotation(shownPos,
                Quaternion.Slerp(t.rotation, state.Rot, 1 - Mathf.Exp(-20 * Time.unscaledDeltaTime)));
            // Components are looked up once per enemy and looked up again when the id now names
            // another identifier.
            if (!bodies.TryGetValue(pair.Key, out var body) || body.Eid != eid)
                bodies[pair.Key] = body = new Body
                {
                    Eid = eid,
                    Agent = eid.GetComponent<NavMeshAgent>(),
                    Rb = eid.GetComponent<Rigidbody>(),
                };
            var agent = body.Agent;
            // The agent's own simulated position is kept on the shown one. Without this, the agent
            // and the transform would drift apart.
            if (agent != null && agent.enabled && agent.isOnNavMesh) agent.nextPosition = shownPos;
            var rb = body.Rb;
            // A body under physics gets the authority's position and velocity, so the next physics
            // step carries on from there.
            if (rb != null && !rb.isKinematic) { rb.position = shownPos; rb.velocity = state.Vel; }
        }
    }

    // Kinds that keep moving on their own on each screen: they aren't put where
    // the authority says they are.
    private static bool MovesItself(EnemyIdentifier eid) => eid.enemyType switch
    {
        EnemyType.Stray or EnemyType.Stalker or EnemyType.MinosPrime or EnemyType.Sisyphus
        or EnemyType.Mannequin or EnemyType.Mandalore or EnemyType.Gutterman or EnemyType.Guttertank
        or EnemyType.Power => true,
        _ => false,
    };

    // --------------------------------------------------------- the authority's tick
    private static Dictionary<EnemyIdentifier, uint> ids = new();
    private static Dictionary<uint, EnemyIdentifier> byId = new();
    private static Dictionary<uint, State> states = new();
    private static Dictionary<uint, Vector3> shown = new();
    private static HashSet<uint> deadThere = new();
    private static Dictionary<uint, float> wokenSent = new();
    private static Dictionary<EnemyIdentifier, int> lastHit = new();
    private static float rescanAt = -100;
    private static float heardAt = -100;
    private static List<uint> woken = new();
    private static List<EnemyIdentifier> toKill = new();
    private static Dictionary<uint, Body> bodies = new();

    private static string scene = "";
    private static HashSet<GameObject> templates = new(); // the rooms the checkpoints keep as defaults
    private static float templatesAt = -100;
    private static List<string> pathParts = new();

    private sealed class Body
    {
        public EnemyIdentifier Eid;
        public NavMeshAgent Agent;
        public Rigidbody Rb;
    }

    private struct State
    {
        public Vector3 Pos;
        public Vector3 Vel;
        public Quaternion Rot;
        public float At;
    }

    /// <summary>
    /// Layout: the count, then 44 bytes per enemy, a 4-byte health each, a flag byte each, then 16
    /// bytes per radiant one. 450 enemies with none radiant come to 22054 bytes.
    /// </summary>
    private static void SendSnapshot(List<EnemyIdentifier> current)
    {
        var living = new List<EnemyIdentifier>();
        foreach (var eid in current)
            if (eid != null && !eid.dead && eid.gameObject.activeInHierarchy && !Pvp.Is(eid) && IdOf(eid) != 0) living.Add(eid);
        KillNet.Send(Snapshot, KillNet.ToRoom, w =>
        {
            // The count and every loop below use the same cap, so the sections line up on the
            // receiving end.
            w.Write(Mathf.Min(living.Count, SnapshotMax));
            for (int i = 0; i < living.Count && i < SnapshotMax; i++)
            {
                var eid = living[i];
                var t = eid.transform;
                var v = Vector3.zero;
                var rb = eid.GetComponent<Rigidbody>();
                var agent = eid.GetComponent<NavMeshAgent>();
                // The velocity comes from the rigidbody when physics moves the enemy, else from an
                // enabled agent, else it stays zero.
                if (rb != null && !rb.isKinematic) v = rb.velocity;
                else if (agent != null && agent.enabled) v = agent.velocity;
                w.Write(IdOf(eid));
                w.Write(t.position.x); w.Write(t.position.y); w.Write(t.position.z);
                w.Write(t.rotation.x); w.Write(t.rotation.y); w.Write(t.rotation.z); w.Write(t.rotation.w);
                w.Write(v.x); w.Write(v.y); w.Write(v.z);
            }
            // health, after the lot
            for (int i = 0; i < living.Count && i < SnapshotMax; i++) w.Write(HealthOf(living[i]));
            // radiance flags, then (for each radiant one) the tier and the modifiers
            for (int i = 0; i < living.Count && i < SnapshotMax; i++) w.Write(RadianceOf(living[i]));
            for (int i = 0; i < living.Count && i < SnapshotMax; i++)
            {
                var eid = living[i];
                // Only radiant enemies carry the 16 extra bytes. The receiver reads them in the
                // same order.
                if (RadianceOf(eid) == 0) continue;
                w.Write(eid.radianceTier);
                w.Write(eid.speedBuffModifier);
                w.Write(eid.healthBuffModifier);
                w.Write(eid.damageBuffModifier);
            }
        }, 0);
    }

    // The radiance buffs an enemy has, as flags: speed 1, health 2, damage 4.
    private static byte RadianceOf(EnemyIdentifier eid)
        => (byte)((eid.speedBuff ? 1 : 0) | (eid.healthBuff ? 2 : 0) | (eid.damageBuff ? 4 : 0));

    private static void SetRadiance(EnemyIdentifier eid, byte flags,
        float tier, float speed, float health, float damage)
    {
        // Buffs within 0.01 of what was heard are left alone, so UpdateBuffs isn't run twenty
        // times a second. With no flags, the modifiers aren't compared.
        if (RadianceOf(eid) == flags && (flags == 0 || (
            Mathf.Abs(eid.radianceTier - tier) < 0.01f
            && Mathf.Abs(eid.speedBuffModifier - speed) < 0.01f
            && Mathf.Abs(eid.healthBuffModifier - health) < 0.01f
            && Mathf.Abs(eid.damageBuffModifier - damage) < 0.01f))) return;
        // With no buff, the modifiers already on the enemy are kept.
        if (flags != 0)
        {
            eid.radianceTier = tier;
            eid.speedBuffModifier = speed;
            eid.healthBuffModifier = health;
            eid.damageBuffModifier = damage;
        }
        // Each buff is turned on with exactly one request, or turned off, as the flags say.
        eid.speedBuffRequests = (flags & 1) != 0 ? 1 : 0;
        eid.healthBuffRequests = (flags & 2) != 0 ? 1 : 0;
        eid.damageBuffRequests = (flags & 4) != 0 ? 1 : 0;
        try { eid.UpdateBuffs(false, true); }
        catch (Exception e) { Plugin.Log.LogWarning($"KillNet: couldn't make {eid.name} radiant as the authority's is ({e.Message})"); }
    }

    // An enemy's health: its Enemy component's when it has one, else the identifier's.
    private static float HealthOf(EnemyIdentifier eid)
    {
        var e = eid.GetComponent<Enemy>();
        return e != null ? e.health : eid.health;
    }

    private static void SetHealth(EnemyIdentifier eid, float h)
    {
        // Health is kept at 0.01 or more, so a snapshot alone never brings an enemy to zero.
        // Deaths come only through Died.
        h = Mathf.Max(h, 0.01f);
        var e = eid.GetComponent<Enemy>();
        if (e != null)
        {
            // Within 0.01 it counts as unchanged, and the identifier's health is left as it is
            // too.
            if (Mathf.Abs(e.health - h) < 0.01f) return;
            e.health = h;
        }
        eid.health = h;
    }

    // -------------------------------------------------------------- the messages
    public static void Handle(int from, byte type, System.IO.BinaryReader r)
    {
        switch (type)
        {
            // Snapshots count only from the authority.
            case Snapshot when Puppets && from == Room.AuthorityId:
                HandleSnapshot(r); break;

            // Hits are run by the authority, or by whoever plays Minos.
            case Damage when Authority || MinosMode.IAmMinos:
                HandleDamage(from, r); break;

            case Died when Puppets:
                uint deadId = r.ReadUInt32();
                // The killer int is optional. Credit comes only when it is this player and the
                // message is from the authority.
                if (r.BaseStream.Length - r.BaseStream.Position >= 4 && r.ReadInt32() == Room.MyId && from == Room.AuthorityId
                    && !ReplayPlayer.Active) Score.Killed(); // credited by the authority, who heard the hit
                // Remembered as dead, so Frame kills any copy still alive here and ForwardHit
                // sends no more hits on it.
                deadThere.Add(deadId);
                states.Remove(deadId);
                var dead = Lookup(deadId, 0.2f);
                if (dead != null && !dead.dead) Kill(dead);
                else if (dead == null) dying[deadId] = Time.unscaledTime; // as soon as a scan has it
                break;

            case Woken:
                // Someone woke enemies the authority hasn't: those dead here are told dead
                // to them; those asleep here are woken, unless there's a reason not to.
                if (Authority)
                    for (int n = r.ReadInt32(), j = 0; j < n; j++)
                    {
                        uint id = r.ReadUInt32();
                        var eid = Lookup(id, -1);
                        if (eid != null && eid.dead)
                            KillNet.Send(Died, KillNet.ToPlayer, w => w.Write(id), from);
                        else if (eid != null && !eid.gameObject.activeInHierarchy)
                        {
                            string refusal = WakeRefused(eid);
                            if (refusal == null)
                            {
                                Plugin.Log.LogInfo($"KillNet: player {from} woke {eid.name} first: waking it here too");
                                Wake(eid);
                            }
                            else if (refusedTold.Add(eid.GetInstanceID()))
                                Plugin.Log.LogInfo($"KillNet: player {from} woke {eid.name} first: not woken here ({refusal})");
                        }
                    }
                break;
        }
    }

    // The authority's enemies: where they are, their health and their radiance.
    private static void HandleSnapshot(System.IO.BinaryReader r)
    {
        // This is set even when the snapshot is then refused. Frame only tells of woken enemies
        // while this is under a second old.
        heardAt = Time.unscaledTime;
        int count = r.ReadInt32();
        // Each snapshot entry is 44 bytes: a 4-byte id, then 3 floats of position, 4 of rotation
        // and 3 of velocity. At the cap of 450 entries that is 19800 bytes. A count that is
        // negative, over the cap, or larger than the bytes left drops the whole snapshot before
        // anything is read.
        if (count < 0 || count > SnapshotMax || 44 * count > r.BaseStream.Length - r.BaseStream.Position) return;
        seen.Clear();
        var ids = new uint[count]; // the optional arrays below are in this snapshot's order
        for (int i = 0; i < count; i++)
        {
            uint id = r.ReadUInt32();
            ids[i] = id;
            states[id] = new State
            {
                Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                Rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                Vel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                At = Time.unscaledTime,
            };
            seen.Add(id);
            // Awake at the authority's, asleep here: woken, unless it's a checkpoint's kept copy.
            var eid = Lookup(id, -1);
            if (eid != null && !eid.dead && !eid.gameObject.activeInHierarchy && !deadThere.Contains(id) && !InTemplate(eid)) Wake(eid);
        }
        // health (when the snapshot has it)
        if (r.BaseStream.Length - r.BaseStream.Position >= 4 * count)
        {
            for (int i = 0; i < count; i++)
            {
                float h = r.ReadSingle();
                // The body Minos is played with keeps its own health.
                if (!byId.TryGetValue(ids[i], out var eid) || eid == null || eid.dead || MinosControl.IsBody(eid)) continue;
                SetHealth(eid, h);
            }
            // radiance: flags for all, then (where any) the tier and the modifiers, in the
            // authority's order
            if (r.BaseStream.Length - r.BaseStream.Position >= count)
            {
                var flags = r.ReadBytes(count);
                for (int i = 0; i < count; i++)
                {
                    // These defaults are only passed on with flags of 0, which SetRadiance doesn't
                    // apply.
                    float tier = 1, speed = 1.5f, health = 1.5f, damage = 1.5f;
                    if (flags[i] != 0)
                    {
                        // If the extras run short, every entry after this one is left unchanged.
                        if (r.BaseStream.Length - r.BaseStream.Position < 16) break; // never read past what's there
                        tier = r.ReadSingle(); speed = r.ReadSingle(); health = r.ReadSingle(); damage = r.ReadSingle();
                    }
                    if (!byId.TryGetValue(ids[i], out var eid) || eid == null || eid.dead) continue;
                    SetRadiance(eid, flags[i], tier, speed, health, damage);
                }
            }
        }
        // not in this snapshot: put out of the tables
        stale.Clear();
        // The stale ids are gathered first, since a dictionary can't be changed while it is
        // walked.
        foreach (uint id in states.Keys) if (!seen.Contains(id)) stale.Add(id);
        foreach (uint id in stale) { states.Remove(id); shown.Remove(id); bodies.Remove(id); }
    }

    private static List<uint> stale = new();

    private static HashSet<uint> seen = new();

    // Whether the enemy sits in one of the rooms a checkpoint keeps as a default.
    private static bool InTemplate(EnemyIdentifier eid)
    {
        RefreshTemplates();
        for (var t = eid.transform; t != null; t = t.parent)
            if (templates.Contains(t.gameObject)) return true;
        return false;
    }

    // Why an enemy someone else woke can't be woken here, if there is a reason:
    // it was woken once already, it is a checkpoint's kept copy, or it is a boss
    // whose kind is already fighting here.
    private static string WakeRefused(EnemyIdentifier eid)
    {
        // Instance ids: each object is woken at most once per level.
        if (wokenHere.Contains(eid.GetInstanceID())) return "woken once already";
        if (InTemplate(eid)) return "it's a checkpoint's kept copy";
        // Inactive children count too when looking for a boss bar.
        if (eid.isBoss || eid.GetComponentInChildren<BossHealthBar>(true) != null)
        {
            var tracker = MonoSingleton.GetInstance(typeof(EnemyTracker)) as EnemyTracker;
            var current = tracker != null ? tracker.GetCurrentEnemies() : null;
            if (current != null)
                foreach (var other in current)
                    if (other != null && other != eid && !other.dead && other.enemyType == eid.enemyType
                        && other.gameObject.activeInHierarchy) return $"{other.name} is already fighting";
        }
        return null;
    }

    private static HashSet<int> wokenHere = new();
    private static HashSet<int> refusedTold = new();

    // Waking: the enemy and every inactive object above it are switched on.
    private static void Wake(EnemyIdentifier eid)
    {
        wokenHere.Add(eid.GetInstanceID());
        // Outermost first.
        var path = new List<GameObject>();
        // activeSelf: only objects switched off themselves are switched on.
        for (var t = eid.transform; t != null; t = t.parent)
            if (!t.gameObject.activeSelf) path.Add(t.gameObject);
        for (int i = path.Count - 1; i >= 0; i--) path[i].SetActive(true);
    }

    // The checkpoint last respawned at, and when and where: a V1 that falls far
    // below that place soon after is sent back again.
    private static CheckPoint respawnedAt;
    private static float respawnTime = -100;
    private static Vector3 respawnPlace; // where the respawn put the V1's feet
    // Set for a respawn that should make the checkpoint's rooms again, as the game does.
    private static bool nextRespawnOwn;
    private static KeptRooms kept;

    // Dying with others in the level: the checkpoint's rooms are left as they are,
    // for everyone. Its inactive rooms are switched back on, and its lists are swapped
    // for empty stand-ins while the game respawns; they are put back after, or by the
    // finalizer on an exception.
    private static void BeforeRespawn(CheckPoint __instance)
    {
        // Rooms still held by an earlier respawn that didn't finish are put back before new ones
        // are taken.
        RestoreRooms(); // one still left by a respawn that didn't finish
        if (nextRespawnOwn)
        {
            nextRespawnOwn = false;
            Plugin.Log.LogInfo($"KillNet: back to checkpoint {(__instance != null ? __instance.name : "?")} with its rooms made again (the last respawn left V1 out of the level)");
            return;
        }
        if (!Room.Shared || ReplayResets || __instance == null
            || __instance.newRooms == null || __instance.newRooms.Count == 0) return;
        int brought = 0;
        foreach (var room in __instance.newRooms)
        {
            if (room == null) continue;
            // The room's inactive parents are switched on too, since a room only counts as active
            // when everything above it is.
            for (var t = room.transform; t != null; t = t.parent)
                if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); brought++;}
        }
        if (brought > 0)
            Plugin.Log.LogInfo($"KillNet: switched {brought} of checkpoint {__instance.name}'s rooms back on to come back to");
        var standIn = new GameObject("Torrara: rooms kept");
        var standInCopy = new GameObject("Torrara: rooms kept (copy)");
        standInCopy.SetActive(false);
        kept = new KeptRooms
        {
            Checkpoint = __instance, NewRooms = __instance.newRooms, DefaultRooms = __instance.defaultRooms,
            StandIn = standIn, StandInCopy = standInCopy,
            ToActivate = __instance.toActivate, OnRestart = __instance.onRestart,
        };
        __instance.newRooms = new List<GameObject> { standIn };
        __instance.defaultRooms = new List<GameObject> { standInCopy };
        // Both are taken out for the respawn, and RestoreRooms puts them back.
        __instance.toActivate = null;
        __instance.onRestart = null;
        Plugin.Log.LogInfo($"KillNet: died with others in the level: back to checkpoint {__instance.name}, its rooms left as they are (for everyone)");
    }

    private static void RestoreRooms()
    {
        var k = kept;
        if (k == null) return;
        // AfterRespawn and the finalizer both call this on every respawn. kept is cleared first,
        // so only the first call acts.
        kept = null;
        if (k.Checkpoint != null)
        {
            // Whatever the respawn made from the stand-ins goes.
            if (k.Checkpoint.newRooms != null)
                foreach (var made in k.Checkpoint.newRooms)
                    if (made != null) UnityEngine.Object.Destroy(made);
            k.Checkpoint.newRooms = k.NewRooms;
            k.Checkpoint.defaultRooms = k.DefaultRooms;
            k.Checkpoint.toActivate = k.ToActivate;
            k.Checkpoint.onRestart = k.OnRestart;
        }
        if (k.StandIn != null) UnityEngine.Object.Destroy(k.StandIn);
        if (k.StandInCopy != null) UnityEngine.Object.Destroy(k.StandInCopy);
    }

    private sealed class KeptRooms
    {
        public CheckPoint Checkpoint;
        public List<GameObject> NewRooms, DefaultRooms;
        public GameObject StandIn, StandInCopy;
        public GameObject ToActivate;
        public UnityEngine.Events.UnityEvent OnRestart;
    }

    // The respawn ran to its end: the rooms are put back, and where and when it
    // happened is kept.
    private static void AfterRespawn(CheckPoint __instance)
    {
        RestoreRooms();
        respawnedAt = __instance;
        respawnTime = Time.unscaledTime;
        respawnPlace = MonoSingleton<NewMovement>.Instance != null
            ? MonoSingleton<NewMovement>.Instance.transform.position : Vector3.zero;
        // Quiet for a moment: no ids remembered, nothing woken, and the next snapshot later.
        quietUntil = Time.unscaledTime + 0.3f;
        // The authority's next snapshot is held back by the same 0.3 s.
        snapshotTimer = 0.3f;
    }

    private static Exception RespawnFinalizer(Exception __exception)
    {
        RestoreRooms();
        // Handing the exception back lets Harmony rethrow it after the rooms are put back.
        return __exception;
    }

    private static void Kill(EnemyIdentifier eid)
    {
        applying = true;
        try
        {
            // An asleep enemy is woken to die.
            if (!eid.gameObject.activeInHierarchy) Wake(eid);
            eid.InstaKill();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"KillNet: couldn't kill {eid.name} as the authority did ({e.Message})"); }
        finally { applying = false; }
    }

    // The hit, run on this copy of the enemy.
    private static void HandleDamage(int from, System.IO.BinaryReader r)
    {
        uint id = r.ReadUInt32();
        string partPath = r.ReadString();
        var force = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var point = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        float multiplier = r.ReadSingle();
        float critMultiplier = r.ReadSingle();
        byte flags = r.ReadByte();
        // The tail, when there is one: the enemy's kind and where the hitter had it,
        // and the hitter.
        int kind = -1;
        Vector3 at = point;
        string hitter = "";
        // A player's hit has the tail when at least 16 bytes remain: a 4-byte kind and a 3-float
        // place. A recorded one (from -1) has none: its hitter follows the flags, set by ReplayHit.
        if (from >= 0 && r.BaseStream.Length - r.BaseStream.Position >= 4 * 4)
        {
            kind = r.ReadInt32();
            at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (r.BaseStream.Length - r.BaseStream.Position > 0) hitter = r.ReadString();
        }
        var eid = Lookup(id, 0.5f);
        // The one who plays Minos runs hits on his Minos Prime, whatever id they name.
        if (MinosMode.IAmMinos && kind == (int)EnemyType.MinosPrime && MinosControl.Eid != null) eid = MinosControl.Eid;
        bool byPlace = false;
        if (eid == null || eid.dead) // not here, or dead: the nearest one of its kind instead
            if (kind >= 0)
            {
                eid = Nearest(kind, at);
                byPlace = eid != null;
            }
        // Only the first eight hits taken per level are logged.
        if (toldTaken < 8) {toldTaken++;
            Plugin.Log.LogInfo(eid == null
                ? $"KillNet: player {from} hit enemy {id} ({(kind >= 0 ? ((EnemyType)kind).ToString() : "?")}), which isn't here (or is dead)"
                : $"KillNet: player {from} hit {eid.name} ({hitter}, x{multiplier:0.##}, health {eid.health:0.#}{(byPlace ? $"; found by where it is, its name {id} isn't here" : "")})");}
        if (eid == null || eid.dead) return;
        if (!eid.gameObject.activeInHierarchy) Wake(eid);
        // An enemy found by place has no matching part path, so the hit lands on its root.
        var target = byPlace ? eid.transform : Find(eid.transform, partPath);
        try
        {
            if (hitter.Length > 0) eid.hitter = hitter;
            // A replayed hit comes with -1 and credits no one.
            if (from >= 0) lastHit[eid] = from; // who gets the credit for the kill
            // This stops the patched DeliverDamage from taking this hit as one's own for the kill
            // credit. It is reset in finally even when the hit throws.
            OthersHit = true;
            // Flag bits: 1 tryForExplode, 2 ignoreTotalDamageTakenMultiplier, 4 fromExplosion.
            eid.DeliverDamage(target.gameObject, force, point, multiplier,
                (flags & 1) != 0, critMultiplier, null, (flags & 2) != 0, (flags & 4) != 0);
        }
        catch (Exception e)
        { Plugin.Log.LogWarning($"KillNet: player {from}'s hit on {eid.name} failed ({e.Message})"); }
        finally { OthersHit = false; }
    }

    // The living enemy of the given kind nearest to a place, within eight metres.
    private static EnemyIdentifier Nearest(int kind, Vector3 at)
    {
        var tracker = MonoSingleton.GetInstance(typeof(EnemyTracker)) as EnemyTracker;
        var current = tracker != null ? tracker.GetCurrentEnemies() : null;
        if (current == null) return null;
        EnemyIdentifier nearest = null;
        // This is 8 squared. Only enemies within 8 m of the hitter's place can be picked.
        float best = 64f;
        foreach (var eid in current)
        {
            if (eid == null || eid.dead || (int)eid.enemyType != kind || Pvp.Is(eid)) continue;
            float d = (eid.transform.position - at).sqrMagnitude;
            if (d < best) { best = d; nearest = eid; }
        }
        return nearest;
    }

    // --------------------------------------------------------- per-enemy patches
    public static void Install(Harmony harmony)
    {
        Hook(harmony, "DeliverDamage", nameof(OnDeliverDamage), null);
        Hook(harmony, "InstaKill", nameof(OnInstaKill), null);
        Hook(harmony, "ProcessDeath", nameof(OnProcessDeath), nameof(AfterProcessDeath));
        Hook(harmony, "UpdateTarget", null, nameof(AfterUpdateTarget));
        try
        {
            harmony.Patch(AccessTools.Method(typeof(CheckPoint), "OnRespawn"),
                prefix: new HarmonyMethod(typeof(EnemySync), nameof(BeforeRespawn)),
                postfix: new HarmonyMethod(typeof(EnemySync), nameof(AfterRespawn)),
                finalizer: new HarmonyMethod(typeof(EnemySync), nameof(RespawnFinalizer)));
        }
        catch (Exception e) { Plugin.Log.LogError($"KillNet: couldn't hook ULTRAKILL's CheckPoint.OnRespawn ({e.Message}); dying brings rooms back with others in the level"); }
        // Paths change when a checkpoint starts or activates, so ids are worked out again after
        // both.
        foreach (var method in new[] { "Start", "ActivateCheckPoint" })
        {
            try
            {
                harmony.Patch(AccessTools.Method(typeof(CheckPoint), method),
                    postfix: new HarmonyMethod(typeof(EnemySync), nameof(CheckpointsChanged)));
            }
            catch (Exception e) { Plugin.Log.LogError($"KillNet: couldn't hook ULTRAKILL's CheckPoint.{method} ({e.Message}); enemies may not match after checkpoints"); }
        }
    }

    private static void Hook(Harmony harmony, string method, string prefix, string postfix)
    {
        try
        {
            harmony.Patch(AccessTools.Method(typeof(EnemyIdentifier), method),
                prefix != null ? new HarmonyMethod(typeof(EnemySync), prefix) : null,
                postfix != null ? new HarmonyMethod(typeof(EnemySync), postfix) : null);
        }
        catch (Exception e) { Plugin.Log.LogError($"KillNet: couldn't hook ULTRAKILL's EnemyIdentifier.{method} ({e.Message}); shared enemies won't fully work"); }
    }

    // One of the authority's enemies, heard of in the last two seconds.
    private static bool IsPuppet(EnemyIdentifier eid, out uint id)
    {
        id = IdOf(eid);
        // An enemy not heard of for two seconds is treated as this screen's own.
        return states.TryGetValue(id, out var state) && Time.unscaledTime - state.At < 2f;
    }

    // The blood a forwarded hit would have made here, since the hit itself
    // doesn't run on this copy.
    public static void Bleed(EnemyIdentifier eid, GameObject target, float multiplier, float critMultiplier, bool fromExplosion)
    {
        var bloodsplatterManager = MonoSingleton.GetInstance(typeof(BloodsplatterManager)) as BloodsplatterManager;
        // Crit adds on top of the base: multiplier 1 with crit 0 gives 1, and a limb; 0.5 with
        // crit 0.5 gives 0.75, and a small splatter.
        float killingHitMultiplier = multiplier + multiplier * critMultiplier;
        // Fire hits make no blood here.
        if (bloodsplatterManager == null || killingHitMultiplier <= 0 || eid.hitter == "fire") return;
        GameObject gobj = bloodsplatterManager.GetGore(
            killingHitMultiplier >= 1f ? GoreType.Limb : GoreType.Small, eid, fromExplosion);
        if (gobj == null) return;

        gobj.transform.position = target != null ? target.transform.position : eid.transform.position;
        var zone = eid.GetGoreZone();
        if (zone != null && zone.goreZone != null)
            gobj.transform.SetParent(zone.goreZone, true);

        if (gobj.GetComponent<Bloodsplatter>() is Bloodsplatter bloodsplatter)
            bloodsplatter.GetReady();
    }

    // A hit on a copy, sent to the authority (or to the given player) to be run there.
    private static bool ForwardHit(EnemyIdentifier eid, GameObject target, Vector3 force, Vector3 hitPoint,
        float multiplier, bool tryForExplode, float critMultiplier, bool ignoreTotalDamageTakenMultiplier, bool fromExplosion,
        int toPlayer = int.MinValue)
    {
        uint id = IdOf(eid);
        // A hit going to a named player is sent even when the enemy is dead at the authority's.
        if (toPlayer == int.MinValue && deadThere.Contains(id)) return true; // dead there: nothing to send
        // The part path is relative to the enemy. It is empty when the target is the enemy itself
        // or isn't below it.
        string part = target != null && target.transform != eid.transform && target.transform.IsChildOf(eid.transform)
            ? PathOf(target.transform, eid.transform) : "";
        // These are the same bits HandleDamage reads back.
        byte flags = (byte)((tryForExplode ? 1 : 0) | (ignoreTotalDamageTakenMultiplier ? 2 : 0) | (fromExplosion ? 4 : 0));
        // Also the kind and where the hitter had it: when the id isn't found there,
        // the nearest one of the same kind is hit.
        int kind = (int)eid.enemyType;
        var at = eid.transform.position;
        string hitter = eid.hitter ?? "";
        if (toldSent < 5) {toldSent++;
            Plugin.Log.LogInfo($"KillNet: hit {eid.name} ({id}, {hitter}, x{multiplier:0.##}): sent to player {Room.AuthorityId}, who runs it");}
        KillNet.Send(Damage, toPlayer != int.MinValue ? KillNet.ToPlayer : KillNet.ToAuthority, w =>
        {
            w.Write(id);
            w.Write(part);
            w.Write(force.x);
            w.Write(force.y);
            w.Write(force.z);
            w.Write(hitPoint.x);
            w.Write(hitPoint.y);
            w.Write(hitPoint.z);
            w.Write(multiplier);
            w.Write(critMultiplier);
            w.Write(flags);
            w.Write(kind);
            w.Write(at.x);
            w.Write(at.y);
            w.Write(at.z);
            w.Write(hitter);
        }, toPlayer != int.MinValue ? toPlayer : 0);
        return true;
    }

    internal static void KillNow(EnemyIdentifier eid) => Kill(eid);
    internal static void ShowHealth(EnemyIdentifier eid, float h) => SetHealth(eid, h);

    // A hit here: recorded, and on a puppet sent to the authority instead of run.
    private static bool OnDeliverDamage(EnemyIdentifier __instance, GameObject target, Vector3 force, Vector3 hitPoint,
        float multiplier, bool tryForExplode, float critMultiplier, bool ignoreTotalDamageTakenMultiplier, bool fromExplosion, GameObject sourceWeapon)
    {
        if (ReplayPlayer.Active || ReplayPlayer.Pending)
        {
            // During a replay, only hits fed in by ReplayHit run.
            if (!applying) return false; // in a replay, only the recorded hits run
        }
        if (Pvp.Is(__instance))
        {
            try { Pvp.Hit(__instance, target, force, hitPoint, multiplier, critMultiplier, sourceWeapon, fromExplosion); }
            catch (Exception e) { Plugin.Log.LogWarning($"PvP: couldn't send a hit ({e.Message})"); }
            return false;
        }
        if (MinosControl.CopyHitting && !applying) return false;
        // Hits whose hitter is "enemy" never take the kill credit.
        if (!applying && !OthersHit && __instance != null && !__instance.dead && __instance.hitter != "enemy") lastHit[__instance] = Room.MyId; // one's own hit, not an enemy's
        // Recorded before the puppet check, so hits forwarded to the authority are recorded too.
        if (Replay.Recording && __instance != null && !__instance.dead)
            try { Replay.EnemyHit(IdOf(__instance), (target == null || target.transform == __instance.transform || !target.transform.IsChildOf(__instance.transform)) ? "" : PathOf(target.transform, __instance.transform), force, hitPoint, multiplier, critMultiplier, (byte)((tryForExplode ? 1 : 0) | (ignoreTotalDamageTakenMultiplier ? 2 : 0) | (fromExplosion ? 4 : 0)), __instance.hitter); } catch { }
        if (!applying && MinosControl.IsBody(__instance))
        {
            // A hit on the body Minos is played with: run by the one who plays him, sent to him by the rest.
            if (MinosMode.IAmMinos) return true;
            if (__instance.hitter == "fire") return false;
            if (!__instance.dead) { try { ForwardHit(__instance, target, force, hitPoint, multiplier, tryForExplode, critMultiplier, ignoreTotalDamageTakenMultiplier, fromExplosion, MinosMode.MinosId); DamageNumbers.Sent(__instance, target, hitPoint, multiplier, critMultiplier); Bleed(__instance, target, multiplier, critMultiplier, fromExplosion); } catch (Exception e) { Plugin.Log.LogWarning($"minos: couldn't send a hit on him ({e.Message})"); } }
            return false;
        }
        // The authority, or a hit being applied, runs the game's own code.
        if (!Puppets || applying || __instance == null) return true;
        if (!IsPuppet(__instance, out uint id)) // not one of the authority's enemies
        {
            if (toldLocal < 5) {toldLocal++;
                Plugin.Log.LogInfo($"KillNet: hit {__instance.name} ({id}) here: the authority hasn't said where it is lately ({states.Count} of its enemies heard of)");}
            // An enemy the authority hasn't spoken of lately is hurt here, unless it is dead
            // there.
            return !deadThere.Contains(id); // dead there: not hurt here
        }
        // Fire on a puppet is neither forwarded nor run here.
        if (__instance.hitter == "fire") return false;
        try
        {
            ForwardHit(__instance, target, force, hitPoint, multiplier, tryForExplode, critMultiplier, ignoreTotalDamageTakenMultiplier, fromExplosion, int.MinValue);
            DamageNumbers.Sent(__instance, target, hitPoint, multiplier, critMultiplier);
            Bleed(__instance, target, multiplier, critMultiplier, fromExplosion);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"KillNet: couldn't send a hit ({e.Message})"); }
        // Returning false skips the game's damage on this copy.
        return false; // run by the authority
    }

    // A puppet, a PvP enemy or Minos' body isn't killed on its own here.
    private static bool OnInstaKill(EnemyIdentifier __instance)
    {
        if (!MinosControl.IsBody(__instance))
            return !Pvp.Is(__instance) && (!Puppets || applying || __instance == null || !IsPuppet(__instance, out _));
        return MinosMode.IAmMinos || applying;
    }

    private static bool OnProcessDeath(EnemyIdentifier __instance, out bool __state)
    {
        // The postfix is told whether the enemy was alive going in. Only a fresh death is credited
        // and told.
        __state = __instance != null && !__instance.dead;
        if (Pvp.Is(__instance)) { __state = false; return false; }
        // Only the one who plays Minos, or a death being applied, lets his body die.
        if (MinosControl.IsBody(__instance)) return MinosMode.IAmMinos || applying;
        return !Puppets || applying || __instance == null || !IsPuppet(__instance, out _);
    }

    // A death here: credited to whoever hit last, and told to everyone by the
    // authority (or the recorder).
    private static void AfterProcessDeath(EnemyIdentifier __instance, bool __state)
    {
        if (!__state || __instance == null) return;
        // When no hit was recorded, the killer is int.MinValue.
        int killer = lastHit.TryGetValue(__instance, out int k) ? k : int.MinValue;
        lastHit.Remove(__instance);
        // Score is counted here only when alone or as the authority. A puppet gets its credit from
        // the authority's Died message.
        if (!Room.Shared || Authority)
        {
            if (killer == Room.MyId && !ReplayPlayer.Active && !MinosControl.IsBody(__instance)) Score.Killed();
        }
        // Only the authority, or a lone recorder, tells of deaths.
        if (!Authority && !Recorder) return;
        uint id = IdOf(__instance);
        KillNet.Send(Died, KillNet.ToRoom, w => { w.Write(id); w.Write(killer); }, 0);
    }

    // At the authority's, an enemy after the player turns to a remote player that
    // is clearly nearer (within eight tenths of the distance).
    private static void AfterUpdateTarget(EnemyIdentifier __instance)
    {
        // Minos' own rule comes first and skips everything below.
        if (MinosControl.TargetFor(__instance, out var minosTarget)) { __instance.target = minosTarget; return; }
        // The switch happens only at the authority's, only for enemies targeting the player, and
        // never for a Virtue.
        if (!Authority || __instance == null || __instance.target == null || !__instance.target.isPlayer
            || __instance.enemyType == EnemyType.Virtue) { AtMinos(__instance); return; }
        try
        {
            var here = __instance.transform.position;
            // Squared distances are compared, so 0.64 is 0.8 squared. With the player 10 m away,
            // best is 64, and a remote player has to be nearer than 8 m to take over.
            float best = (__instance.target.position - here).sqrMagnitude * 0.64f;
            EnemyTarget nearest = null;
            foreach (var other in RemotePlayers.Targets())
            {
                float d = (other.position - here).sqrMagnitude;
                if (d < best) { best = d; nearest = other; }
            }
            if (nearest != null) __instance.target = nearest;
        }
        catch { }
        AtMinos(__instance);
    }

    // The one who plays Minos is his enemies' target as Minos, not as the player.
    private static void AtMinos(EnemyIdentifier eid)
    {
        // Minos' body, and enemies not after the player, are left as they are.
        if (!MinosMode.IAmMinos || eid == null || eid.target == null || !eid.target.isPlayer || MinosControl.IsBody(eid)) return;
        var self = MinosControl.SelfTarget;
        if (self != null) eid.target = self;
    }
}
