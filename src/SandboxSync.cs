/*
 * Keeps spawned sandbox pieces in step between the players sharing a room. Frame is called
 * repeatedly: it resets per-level state when the scene changes and marks the level's own pieces.
 * It asks the enemy-making player for what already exists and reads what the spawn arm holds.
 * Every half second Scan finds new or vanished pieces, and every tenth of a second Check finds
 * moves, freezes and data changes. Only the authority hands out net ids: others send Place and
 * adopt the id from the Placed answer. Handle applies incoming messages to byNet and byInst, which
 * Track and Forget fill and empty together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json;
using Sandbox;
using Sandbox.Arm;
using UnityEngine;

namespace Torrara
{
    // Sandbox pieces (blocks, props, enemies) one of us spawns appear for everybody: each is written
    // down in the game's own save format, sent as JSON, and everybody else loads it.
    internal static class SandboxSync
    {
        /// <summary>
        /// Message type bytes passed to KillNet.Send and matched in Handle's switch; Placed answers
        /// both Place and Want.
        /// </summary>
        internal const byte Placed = 45, Place = 46, Removed = 47, Moved = 48, Want = 49, Changed = 50;

        /// <summary>
        /// Written on the wire with each piece; KindOf returns 0 for anything else, and Scan skips
        /// such pieces.
        /// </summary>
        private const byte KindBlock = 1, KindProp = 2, KindEnemy = 3;

        /// <summary>
        /// Pieces by the net id every player shares; a Removed, Moved or Changed message names a
        /// piece only by this id.
        /// </summary>
        private static readonly Dictionary<uint, Item> byNet = new Dictionary<uint, Item>();
        /// <summary>
        /// The same Items keyed by this client's Unity instance id, which differs between players;
        /// Forget clears it by value.
        /// </summary>
        private static readonly Dictionary<int, Item> byInst = new Dictionary<int, Item>();
        // What was already here when we arrived. Never ours.
        private static readonly HashSet<int> native = new HashSet<int>();
        // Our own spawnable that nobody's answered yet: instance -> when we asked
        private static readonly Dictionary<int, (SpawnableInstance inst, float at)> pending = new Dictionary<int, (SpawnableInstance, float)>();
        /// <summary>
        /// Cache of spawnable templates by identifier; it is rebuilt completely on a miss.
        /// </summary>
        private static readonly Dictionary<string, SpawnableObject> spawnables = new Dictionary<string, SpawnableObject>();
        /// <summary>
        /// Draws net ids in NewNet.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Instance ids found by the previous Scan: a piece is reported only once two scans in a
        /// row have seen it.
        /// </summary>
        private static HashSet<int> lastSeen = new HashSet<int>();
        /// <summary>
        /// Scene name at the last LevelChanged; Frame resets everything when the current scene
        /// differs.
        /// </summary>
        private static string scene = "";
        /// <summary>
        /// nativesMarked makes the level's own pieces be recorded once per level; armSeen tells
        /// whether a spawn arm exists here.
        /// </summary>
        private static bool nativesMarked, armSeen;
        /// <summary>
        /// Times of the last Scan and Check, for their half-second and tenth-second pacing.
        /// </summary>
        private static float scanAt, checkAt;
        /// <summary>
        /// Reset to int.MinValue by LevelChanged and when we become authority, so a Want goes out
        /// once per level and per new authority.
        /// </summary>
        private static int wantedFrom = int.MinValue;  // whom we asked what's on this level
        /// <summary>
        /// Pacing for FindObjectOfType: armLookAt every 2 s until an arm is seen, armFindAt every
        /// 0.5 s while the arm reference is lost.
        /// </summary>
        private static float armFindAt = -100f, armLookAt;
        private static SpawnableInstance held;   // the piece the spawn arm is carrying, if anyone is
        private static SandboxArm arm;
        private static EnemyIdentifier heldEnemy; // the enemy the spawn arm is carrying, if it is one
        /// <summary>
        /// dataAt paces the data tick; dataNext shifts which quarter-share of pieces gets
        /// serialised on each tick.
        /// </summary>
        private static float dataAt;
        private static int dataNext;

        /// <summary>
        /// What we last knew and sent about one shared piece; Check compares the live transform
        /// against Pos, Rot, Scale and Frozen.
        /// </summary>
        private sealed class Item
        {
            public uint Net;
            public SpawnableInstance Inst;
            public byte Kind;
            public Vector3 Pos, Scale;
            public Quaternion Rot;
            public bool Frozen;
            public float QuietUntil;   // don't report moves before this time: we made them, it's an answer
            public bool Alive = true;  // an enemy's living; a dead one is left alone
            public string Data = "";   // how it changes from inside, read on the slow clock
            /// <summary>
            /// When the last Moved went out, used to rate-limit moves.
            /// </summary>
            public float SentAt = -100f;
        }

        // We share the room and make its enemies.
        private static bool Authority => Room.Shared && Room.IAmAuthority;

        // --- life of the thing we know about ---

        public static void LevelChanged()
        {
            // Instance ids from the old level mean nothing in the new one, so every index is
            // dropped.
            byNet.Clear(); byInst.Clear(); native.Clear(); pending.Clear();
            nativesMarked = false; armSeen = false; wantedFrom = int.MinValue;
            held = null; heldEnemy = null; arm = null;
            scene = SceneHelper.CurrentScene ?? "";
        }

        // Is this a spawned sandbox enemy, and which net id has it (0 while none is known)?
        public static bool EnemyId(EnemyIdentifier eid, out uint id)
        {
            // The quick exit skips the component search while there is no arm, nothing tracked and
            // nothing asked.
            id = 0;
            if (eid == null || (!armSeen && byNet.Count == 0 && pending.Count == 0)) return false;
            var s = eid.GetComponentInParent<EnemySpawnableInstance>() ?? eid.GetComponentInChildren<EnemySpawnableInstance>(true);
            if (s == null || native.Contains(s.GetInstanceID())) return false;
            // A spawned enemy not yet tracked, for example one still waiting for its Placed
            // answer, returns true with id 0.
            if (byInst.TryGetValue(s.GetInstanceID(), out var it)) id = it.Net;
            return true;
        }

        // Is it in the spawn arm's hand?
        public static bool HeldHere(EnemyIdentifier eid) => heldEnemy != null && eid == heldEnemy;

        public static void Frame(bool inLevel)
        {
            // Detects a scene change even when LevelChanged wasn't called from outside.
            if ((SceneHelper.CurrentScene ?? "") != scene) LevelChanged();

            if (!inLevel) { return; }

            // Runs on the first in-level frame of each level, before any Scan, so pre-existing
            // pieces are never reported as ours.
            if (!nativesMarked)
            {
                // FindObjectsOfTypeAll also returns prefabs and assets; only objects in a valid,
                // loaded scene count.
                nativesMarked = true;
                // Whatever is already loaded belongs to the level, not to us.
                foreach (var s in Resources.FindObjectsOfTypeAll<SpawnableInstance>())
                    if (s != null && s.gameObject.scene.IsValid() && s.gameObject.scene.isLoaded)
                        native.Add(s.GetInstanceID());
            }

            if (!armSeen && Time.unscaledTime - armLookAt > 2f)
            {
                armLookAt = Time.unscaledTime;
                // The Construct scene always has a spawn arm; elsewhere look for one.
                armSeen = scene == "uk_construct" || UnityEngine.Object.FindObjectOfType<SandboxArm>() != null;
            }

            // Nobody to share with: clear the held piece so EnemyId and HeldHere don't report
            // stale holds.
            if (!Room.Shared) { held = null; heldEnemy = null; return; }
            if (!Room.IAmAuthority && wantedFrom != Room.AuthorityId)
            {
                wantedFrom = Room.AuthorityId;
                // Asks the authority for everything already spawned; the answer comes back as
                // Placed messages.
                KillNet.Send(Want, KillNet.ToAuthority, null);
            }
            else if (Room.IAmAuthority) wantedFrom = int.MinValue;

            // No spawn arm and nothing shared yet: nothing to do.
            if (!armSeen && byNet.Count == 0) return;

            // Runs before Check, so Check's test for the piece in hand sees this frame's value.
            Held();

            // Things appear, and the game replaces a room's pieces when somebody goes through a door.
            if (Time.unscaledTime - scanAt > 0.5f) { scanAt = Time.unscaledTime; Scan(); }
            // Things move on their own a lot; ten looks a second is plenty to hand it over.
            if (Time.unscaledTime - checkAt > 0.1f) { checkAt = Time.unscaledTime; Check(); }
        }

        /// <summary>
        /// Reads the piece the spawn arm carries through private fields via Harmony's Traverse. Any
        /// missing field or failed cast leaves held and heldEnemy null.
        /// </summary>
        private static void Held()
        {
            held = null;
            heldEnemy = null;
            if (!armSeen) return;
            if (arm == null && Time.unscaledTime - armFindAt > 0.5f) { armFindAt = Time.unscaledTime; arm = UnityEngine.Object.FindObjectOfType<SandboxArm>(); }
            if (arm == null) return;
            try
            {
                object mode = Traverse.Create(arm).Field("currentMode").GetValue();
                // Only the arm's move mode carries a piece.
                if (!(mode is MoveMode)) return;
                object manip = Traverse.Create(mode).Field("manipulatedObject").GetValue();
                if (manip == null) return;
                held = Traverse.Create(manip).Field("spawnable").GetValue() as SpawnableInstance;
                if (held is EnemySpawnableInstance oei) heldEnemy = oei.eid;
            }
            catch (Exception) { }
        }

        // --- sending ---

        private static byte KindOf(SpawnableInstance s)
            => s is EnemySpawnableInstance ? KindEnemy
             : s is BrushBlock ? KindBlock
             : s is SandboxProp ? KindProp : (byte)0;

        /// <summary>
        /// Takes the game's save object for the piece; kind 0 yields null, which Json and DataOf
        /// treat as nothing to send.
        /// </summary>
        private static SavedGeneric Save(SpawnableInstance s, byte kind) => kind switch
        {
            KindBlock => ((BrushBlock)s).SaveBrushBlock(),
            KindProp => ((SandboxProp)s).SaveProp(),
            KindEnemy => ((EnemySpawnableInstance)s).SaveEnemy(),
            _ => null,
        };

        // Exactly as the game writes it — the same JSON the level file holds.
        private static string Json(SpawnableInstance s, byte kind)
        {
            try
            {
                var g = Save(s, kind);
                return g == null ? null : JsonConvert.SerializeObject(g);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"sandbox: couldn't write {s.name} down ({e.Message})"); return null; }
        }

        // The part of the saved state that changes inside an instance: its data, and an enemy's radiance.
        private static string DataOf(SpawnableInstance s, byte kind)
        {
            try
            {
                var g = Save(s, kind);
                if (g == null) return "";
                // The string is only compared with Item.Data to notice change; it is never sent or
                // parsed.
                string d = g.Data != null ? JsonConvert.SerializeObject(g.Data) : "";
                // the radiance is written right after the data
                if (g is SavedEnemy se && se.Radiance != null) d += JsonConvert.SerializeObject(se.Radiance);
                return d;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// A piece without a source identifier couldn't be rebuilt by others, since Make looks
        /// templates up by that identifier.
        /// </summary>
        private static bool Usable(SpawnableInstance s) => s != null && s.enabled && s.sourceObject != null && !string.IsNullOrEmpty(s.sourceObject.identifier);

        /// <summary>
        /// Draws a nonzero id not yet in byNet; 0 is reserved for "no id" in EnemyId.
        /// </summary>
        private static uint NewNet()
        {
            uint n;
            // Next(1, int.MaxValue) gives 1..2147483646 and the second draw may set the top bit:
            // e.g. 5 with a draw of 1 gives 0x80000005.
            do { n = (uint)random.Next(1, int.MaxValue) ^ (uint)(random.Next(0, 2) << 31); } while (n == 0 || byNet.ContainsKey(n));
            return n;
        }

        private static Item Track(uint net, SpawnableInstance s, byte kind)
        {
            // The 1.5 s quiet window keeps Check from sending back moves and data caused by
            // spawning or applying the piece.
            var it = new Item { Net = net, Inst = s, Kind = kind, QuietUntil = Time.unscaledTime + 1.5f };
            // Takes the current transform as the baseline that Check compares against.
            Remember(it);
            it.Data = DataOf(s, kind);
            byNet[net] = it;
            byInst[s.GetInstanceID()] = it;
            return it;
        }

        private static void Remember(Item it)
        {
            it.Pos = it.Inst.transform.position;
            it.Rot = it.Inst.transform.rotation;
            it.Scale = it.Inst.transform.localScale;
            it.Frozen = it.Inst.frozen;
            // Dead or missing enemy identifiers mark the enemy not alive; Scan and Want treat dead
            // enemies differently.
            if (it.Inst is EnemySpawnableInstance e) it.Alive = e.eid != null && !e.eid.dead;
        }

        /// <summary>
        /// Finds pieces that appeared (reported or requested) and pieces that vanished (sent as
        /// Removed).
        /// </summary>
        private static void Scan()
        {
            var live = new HashSet<int>();
            foreach (var s in UnityEngine.Object.FindObjectsOfType<SpawnableInstance>())
            {
                int key = s.GetInstanceID();
                live.Add(key);
                // Skip level pieces, ones already tracked, unusable ones, and ones first seen in
                // this scan.
                if (native.Contains(key) || byInst.ContainsKey(key) || !Usable(s) || !lastSeen.Contains(key)) continue;
                byte kind = KindOf(s);
                if (kind == 0) continue;
                if (pending.TryGetValue(key, out var p))
                {
                    // A Place unanswered for 3 s is dropped and sent again.
                    if (Time.unscaledTime - p.at < 3f) continue; // asked, not here yet — don't ask again
                    pending.Remove(key);
                }
                string json = Json(s, kind);
                if (json == null) continue;
                // The authority ids and broadcasts at once; origin 0 marks it as not answering
                // anybody's request.
                if (Room.IAmAuthority) { SendPlaced(Track(NewNet(), s, kind), json, 0, 0, KillNet.ToRoom, 0); }
                else
                {
                    // Our local instance id travels as the key; the authority echoes it in Placed
                    // so the existing piece is adopted instead of duplicated.
                    pending[key] = (s, Time.unscaledTime);
                    KillNet.Send(Place, KillNet.ToAuthority, w => { w.Write(key); w.Write(kind); w.Write(json); });
                }
            }
            // Becomes the "seen before" set for the next scan.
            lastSeen = live;

            // Things we know were used up somehow: destroyed in the level, or replaced by a transition.
            List<Item> gone = new List<Item>();
            // Collected first because Forget changes byNet while it is being walked.
            foreach (var it in byNet.Values)
                if (it.Inst == null || !live.Contains(it.Inst.GetInstanceID())) gone.Add(it);
            foreach (var it in gone)
            {
                Forget(it);
                // Still forgotten locally, but a dead enemy's disappearance is announced only by
                // the authority.
                if (it.Kind == KindEnemy && !Room.IAmAuthority && !it.Alive) continue; // a dead enemy: the host reports it
                uint n = it.Net;
                KillNet.Send(Removed, KillNet.ToRoom, w => w.Write(n));
            }
        }

        /// <summary>
        /// Removes every byInst key pointing at this Item, not only the current instance's id.
        /// </summary>
        private static void Forget(Item it)
        {
            byNet.Remove(it.Net);
            var keys = new List<int>();
            foreach (var kv in byInst) if (kv.Value == it) keys.Add(kv.Key);
            foreach (var k in keys) byInst.Remove(k);
        }

        // Did anything move, freeze, change?
        private static void Check()
        {
            // Data is compared at most every 0.25 s; moves are compared every call.
            bool data = Time.unscaledTime - dataAt > 0.25f;
            if (data) dataAt = Time.unscaledTime; // on the slow tick only a share of the pieces is serialised at once
            int n = 0;
            // Round-robin step: with 8 pieces rr is 3, so on each data tick roughly every third
            // piece, by position plus dataNext, is serialised.
            int rr = Mathf.Max(1, byNet.Count / 4 + 1);
            foreach (var it in byNet.Values)
            {
                n++;
                var s = it.Inst;
                if (s == null) continue;
                // Keeps Alive current so Scan's removal rule and Want's skip see it.
                if (s is EnemySpawnableInstance e) it.Alive = e.eid != null && !e.eid.dead;
                var t = s.transform;
                bool freezeChanged = s.frozen != it.Frozen;
                // Thresholds: about 2 cm of position (0.0004 squared), half a degree, and 0.01 of
                // scale.
                bool moved = (t.position - it.Pos).sqrMagnitude > 0.0004f || Quaternion.Angle(t.rotation, it.Rot) > 0.5f
                           || (t.localScale - it.Scale).sqrMagnitude > 0.0001f;
                // The piece in our spawn arm's hand is always ours to report, even inside its
                // quiet window.
                bool mine = s == held;
                // Inside the quiet window changes came from a message or a spawn; the baseline
                // follows them silently.
                if (!mine && Time.unscaledTime < it.QuietUntil)
                {
                    // we put it there; just remember, and don't greet it back
                    if (moved || freezeChanged) Remember(it);
                    if (data) it.Data = DataOf(s, it.Kind);
                }
                else
                {
                    // A freeze change always sends and bypasses the rate limit below.
                    bool send = freezeChanged; // freezing changes how the game treats an instance: never held back
                    if (moved && !send)
                    {
                        // A held enemy is sent by non-authorities only: on the authority the enemy
                        // moves itself.
                        if (mine) send = it.Kind != KindEnemy || !Room.IAmAuthority; // whoever holds one offers it up
                        else if (it.Kind == KindEnemy) send = false;                 // an enemy walking on its own isn't sent
                        else send = s.frozen || Room.IAmAuthority;                   // nobody's: walls are the host's
                    }
                    // At most one Moved per 0.1 s for a held piece and per 0.2 s otherwise; unsent
                    // moves stay pending against the old baseline.
                    if (send && (freezeChanged || Time.unscaledTime - it.SentAt > (mine ? 0.1f : 0.2f)))
                    { it.SentAt = Time.unscaledTime; Remember(it); SendMoved(it); }
                    else if (moved && it.Kind == KindEnemy) Remember(it);
                    // Only this tick's share of pieces is serialised; a change sends the whole
                    // save JSON, not just the data.
                    if (data && (dataNext + n) % rr == 0)
                    {
                        string d = DataOf(s, it.Kind);
                        if (d != it.Data) { it.Data = d; string json = Json(s, it.Kind); if (json != null) { uint net = it.Net; KillNet.Send(Changed, KillNet.ToRoom, w => { w.Write(net); w.Write(json); }); } }
                    }
                }
            }
            // Shifts the share so every piece gets its turn within rr data ticks.
            if (data) dataNext++;
        }

        /// <summary>
        /// Writes the values Remember just stored, in exactly the order the Moved case reads them,
        /// plus the physics velocity when the body isn't kinematic.
        /// </summary>
        private static void SendMoved(Item it)
        {
            var rb = it.Inst.GetComponent<Rigidbody>();
            Vector3 v = rb != null && !rb.isKinematic ? rb.velocity : Vector3.zero;
            uint net = it.Net; Vector3 p = it.Pos, sc = it.Scale; Quaternion q = it.Rot; bool frozen = it.Frozen;
            KillNet.Send(Moved, KillNet.ToRoom, w =>
            {
                w.Write(net); w.Write(p.x); w.Write(p.y); w.Write(p.z);
                w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
                w.Write(sc.x); w.Write(sc.y); w.Write(sc.z); w.Write(frozen);
                w.Write(v.x); w.Write(v.y); w.Write(v.z);
            });
        }

        /// <summary>
        /// origin and originKey name the player and key of an answered Place (0, 0 otherwise);
        /// route and to pick the recipients, as for Want's reply.
        /// </summary>
        private static void SendPlaced(Item it, string json, int origin, int originKey, byte route, int to)
        {
            uint net = it.Net; byte kind = it.Kind;
            KillNet.Send(Placed, route, w => { w.Write(net); w.Write(origin); w.Write(originKey); w.Write(kind); w.Write(json); }, to);
        }

        // --- receiving ---

        private static SpawnableObject Spawnable(string identifier)
        {
            // A cached template destroyed since (a null Unity object) also counts as a miss.
            if (spawnables.TryGetValue(identifier, out var so) && so != null) return so;
            spawnables.Clear();
            foreach (var x in Resources.FindObjectsOfTypeAll<SpawnableObject>())
                if (x != null && !string.IsNullOrEmpty(x.identifier) && !spawnables.ContainsKey(x.identifier)) spawnables[x.identifier] = x;
            return spawnables.TryGetValue(identifier, out so) ? so : null;
        }

        /// <summary>
        /// Rebuilds a piece from save JSON using the game's own instantiation; returns null when
        /// the JSON, identifier or template is missing.
        /// </summary>
        private static SpawnableInstance Make(byte kind, string json)
        {
            SavedGeneric g = kind switch
            {
                KindBlock => JsonConvert.DeserializeObject<SavedBlock>(json),
                KindProp => JsonConvert.DeserializeObject<SavedProp>(json),
                KindEnemy => JsonConvert.DeserializeObject<SavedEnemy>(json),
                _ => null,
            };
            if (g == null || string.IsNullOrEmpty(g.ObjectIdentifier)) return null;
            var so = Spawnable(g.ObjectIdentifier);
            if (so == null) { Plugin.Log.LogWarning($"sandbox: another player spawned {g.ObjectIdentifier}, which this ULTRAKILL hasn't got"); return null; }
            g.Spawnable = so;
            var s = so.InstantiateSpawnable(g, null, true);
            if (s == null) return null;
            // The rotation is set after instantiating.
            if (g.Rotation != null) s.transform.rotation = g.Rotation.ToQuaternion();
            // A frozen prop changes the sandbox navmesh, so it is marked dirty for rebuilding.
            if (kind != KindEnemy && s.frozen && s is SandboxProp && MonoSingleton<SandboxNavmesh>.Instance != null) MonoSingleton<SandboxNavmesh>.Instance.MarkAsDirty(s);
            return s;
        }

        public static void Handle(int from, byte type, BinaryReader r)
        {
            try
            {
                switch (type)
                {
                    case Placed:
                    {
                        uint net = r.ReadUInt32(); int origin = r.ReadInt32(); int originKey = r.ReadInt32();
                        byte kind = r.ReadByte(); string json = r.ReadString();
                        // A net id already known is ignored, so the Placed answers to a repeated
                        // Want or Place create no duplicates.
                        if (byNet.ContainsKey(net)) break;
                        // Our own request answered: if the original piece still exists it is
                        // adopted under the net id instead of spawning a copy.
                        if (origin == Room.MyId && pending.TryGetValue(originKey, out var p))
                        {
                            pending.Remove(originKey);
                            if (p.inst != null) { Track(net, p.inst, kind); break; } // already here; the answer only names it
                        }
                        var s = Make(kind, json);
                        if (s != null) Track(net, s, kind);
                        break;
                    }
                    case Place:
                    {
                        // The fields are read even when we aren't authority.
                        int key = r.ReadInt32(); byte kind = r.ReadByte(); string json = r.ReadString();
                        if (!Room.IAmAuthority) break;
                        var s = Make(kind, json);
                        if (s == null) break;
                        // The authority spawns its own copy and broadcasts it with the requester's
                        // key; the requester adopts its original, everyone else builds one.
                        SendPlaced(Track(NewNet(), s, kind), json, from, key, KillNet.ToRoom, 0);
                        break;
                    }
                    case Removed:
                    {
                        uint net = r.ReadUInt32();
                        if (!byNet.TryGetValue(net, out var it)) break;
                        Forget(it);
                        // Forgotten first, so the next Scan doesn't announce the destruction as a
                        // new Removed.
                        if (it.Inst != null) UnityEngine.Object.Destroy(it.Inst.gameObject);
                        break;
                    }
                    case Moved:
                    {
                        uint net = r.ReadUInt32();
                        Vector3 p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        Quaternion q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        Vector3 sc = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        bool frozen = r.ReadBoolean();
                        // All fields are read before the checks below.
                        Vector3 v = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        // A piece in our hand keeps our position; incoming moves for it are
                        // dropped.
                        if (!byNet.TryGetValue(net, out var it) || it.Inst == null || it.Inst == held) break;
                        // Our Check then treats the applied pose as theirs and doesn't send it
                        // back.
                        it.QuietUntil = Time.unscaledTime + 0.5f;
                        var s = it.Inst;
                        // Freezing goes through the game's Pause and Resume.
                        if (s.frozen != frozen) { if (frozen) s.Pause(true); else s.Resume(); }
                        // Somebody else's enemy walks by itself here: only its freezing is taken over.
                        if (it.Kind == KindEnemy && !Room.IAmAuthority) { Remember(it); break; }
                        var t = s.transform;
                        t.SetPositionAndRotation(p, q);
                        t.localScale = sc;
                        var rb = s.GetComponent<Rigidbody>();
                        // Rigidbody position and velocity are set too, so physics continues from
                        // the sent state.
                        if (rb != null && !rb.isKinematic) { rb.position = p; rb.rotation = q; rb.velocity = v; }
                        Remember(it);
                        break;
                    }
                    case Want:
                    {
                        // Only the authority answers, and only the asking player receives the
                        // pieces.
                        if (!Room.IAmAuthority) break;
                        int sent = 0;
                        foreach (var it in byNet.Values)
                        {
                            // Missing instances and dead enemies are skipped.
                            if (it.Inst == null || (it.Kind == KindEnemy && !it.Alive)) continue; // dead enemies aren't sent
                            string json = Json(it.Inst, it.Kind);
                            if (json == null) continue;
                            SendPlaced(it, json, 0, 0, KillNet.ToPlayer, from); sent++;
                        }
                        if (sent > 0) Plugin.Log.LogInfo($"sandbox: sent player {from} the {sent} things spawned here");
                        break;
                    }
                    case Changed:
                    {
                        uint net = r.ReadUInt32(); string json = r.ReadString();
                        if (!byNet.TryGetValue(net, out var it) || it.Inst == null) break;
                        // Enemies keep their instance; applying radiance, then re-reading Data and
                        // opening a quiet window, stops the change being echoed.
                        if (it.Kind == KindEnemy)
                        {
                            // An enemy is never rebuilt: only its radiance is taken over.
                            var e = JsonConvert.DeserializeObject<SavedEnemy>(json);
                            if (e?.Radiance != null && it.Inst is EnemySpawnableInstance re)
                            {
                                try { re.RestoreRadiance(e.Radiance); }
                                catch (Exception ex) { Plugin.Log.LogInfo($"sandbox: {re.name}'s radiance not changed here ({ex.Message})"); }
                            }
                            it.Data = DataOf(it.Inst, it.Kind); it.QuietUntil = Time.unscaledTime + 1.5f;
                            break;
                        }
                        var s = it.Inst;
                        // Other pieces are rebuilt: the new one is made first, so a failed rebuild
                        // leaves the old one in place.
                        var ns = Make(it.Kind, json);
                        if (ns == null) break;
                        Forget(it);
                        UnityEngine.Object.Destroy(s.gameObject);
                        // The rebuilt piece keeps the same net id, so later messages still find
                        // it.
                        Track(net, ns, it.Kind);
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"sandbox: couldn't take message {type} from player {from} ({e.Message})"); }
        }
    }
}
