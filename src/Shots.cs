using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Torrara
{
    // The other players' projectiles, beams and explosions. Everyone in the room runs their own game,
    // and the shooter's copy of a shot is what everybody believes: their game does the aiming, the
    // flying, the exploding and the hitting, and reports what it fired, where it's got to and when it's
    // gone. Everybody else spawns the prefabs as harmless copies: no collider, no scripts, nothing
    // moving itself, moved along by the reports. Pellets, nails and anything without a prefab are
    // drawn as tracer lines instead.
    internal static class Shots
    {
        // The message type that carries shots.
        public const byte Fired = 20;

        /// <summary>
        /// These kind bytes are on the wire, so every player's build must use the same values.
        /// </summary>
        private const byte KindBeam = 0;
        private const byte KindSpawn = 1;
        private const byte KindMove = 2;
        private const byte KindGone = 3;
        private const byte KindBoom = 4;  // a harmless copy of an explosion somebody's shot made
        private const float MoveEvery = 0.1f;
        private const int PerMessage = 250;
        private static GameObject maker;            // where the copies we have to instantiate ourselves get made

        // Spawn a copy under a game object that's switched off, so the copy's own awake doesn't run
        // from the Instantiate call: it waits until the caller has made the copy safe and switches it on.
        public static GameObject MakeOff(GameObject prefab, Vector3 at, Quaternion rotation)
        {
            // Unity's `== null` is also true once the holder has been destroyed, so a destroyed
            // holder is made again. It stays switched off so nothing instantiated under it wakes.
            if (maker == null)
            {
                maker = new GameObject("Torrara (making other players' things)");
                maker.SetActive(false);
            }
            // Remember the copy, so the patches don't take it for a shot of ours.
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, rotation, maker.transform);
            // The id recorded is the copy's own. IsMade checks the root, and each caller detaches
            // the copy from `maker` before switching it on, so the copy is its own root from then
            // on.
            Shots.made.Add(made.GetInstanceID());
            return made;
        }

        // True when this one is one of ours: something somebody else's game fired that we put in
        // the room. Counting it as a shot of ours would send it back to the room again.
        public static bool IsMade(Component c)
            => c != null && made.Contains(c.transform.root.gameObject.GetInstanceID());

        // Spawned copies are named "Name(Clone)", possibly more than once over; the real prefab is
        // the part before the marks.
        public static string PrefabName(GameObject go)
        {
            string n = go.name;
            while (n.EndsWith("(Clone)", StringComparison.Ordinal))
                n = n.Substring(0, n.Length - 7).TrimEnd();
            return n;
        }

        private static readonly HashSet<int> made = new HashSet<int>();        // ours, so the patches don't count them as somebody's
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static float scannedAt = -100f;
        private static GameObject Prefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A cached prefab that has since been unloaded fails `g != null` and falls through to
            // a rescan.
            if (prefabs.TryGetValue(name, out GameObject g) && g != null) return g;
            // Scan the loaded assets for it, at most once every so often.
            if (Time.unscaledTime - scannedAt < 30f) return null;   // scanning is work; doing it every shot a scene doesn't have is wasteful
            scannedAt = Time.unscaledTime;
            foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
                if (o != null && !o.scene.IsValid() && o.transform.parent == null && !prefabs.ContainsKey(o.name))
                    prefabs[o.name] = o;
            return prefabs.TryGetValue(name, out g) ? g : null;
        }

        // Hooks the Start of the shots that fly, so our own get tracked.
        public static void Install(Harmony harmony)
        {
            Hook(harmony, typeof(Grenade), "GrenadeAfter");
            Hook(harmony, typeof(Cannonball), "CannonballAfter");
            Hook(harmony, typeof(Coin), "CoinAfter");
            Hook(harmony, typeof(Harpoon), "HarpoonAfter");
        }
        private static void Hook(Harmony harmony, Type type, string postfix)
        {
            try
            {
                harmony.Patch(AccessTools.Method(type, "Start"),
                    postfix: new HarmonyMethod(typeof(Shots), postfix));
            }
            catch (Exception e)
            {
                // A failed hook is logged and the remaining types are still hooked.
                Plugin.Log.LogError("KillNet: couldn't hook ULTRAKILL's " + type.Name + ".Start (" + e.Message
                    + "); other players won't see those");
            }
        }

        // Only what was fired from a weapon counts; an enemy's grenade doesn't.
        private static void GrenadeAfter(Grenade __instance)
        { if (!__instance.enemy && __instance.sourceWeapon != null) Track(__instance); }
        private static void CannonballAfter(Cannonball __instance)
        { if (__instance.sourceWeapon != null) Track(__instance); }
        private static void CoinAfter(Coin __instance)
        { if (__instance.sourceWeapon != null) Track(__instance); }
        private static void HarpoonAfter(Harpoon __instance)
        { if (__instance.sourceWeapon != null) Track(__instance); }

        // A beam of ours: the prefab it came from and the line between its two ends, so the others
        // can draw the same beam over the same spots.
        public static void Beam(RevolverBeam beam)
        {
            // Only beams from the player's weapons count, never the copies we made of others'
            // beams.
            if (!Room.Sharing || beam == null || IsMade(beam) || beam.sourceWeapon == null) return;
            LineRenderer line = beam.GetComponent<LineRenderer>();
            if (line == null || line.positionCount < 2) return;
            Vector3 start = line.GetPosition(0), end = line.GetPosition(line.positionCount - 1);
            // Positions are sent in world space whatever space the line uses.
            if (!line.useWorldSpace) { start = line.transform.TransformPoint(start); end = line.transform.TransformPoint(end); }
            string name = PrefabName(beam.gameObject);
            // Only the fallback line's look depends on this flag.
            byte rail = (byte)(beam.beamType == BeamType.Railcannon ? 1 : 0);
            pending.Add(w => { w.Write(KindBeam); w.Write(name); w.Write(rail); Write(w, start); Write(w, end); });
        }

        // A shot of ours that's flying now: the thing itself, the id the room knows it by, and where
        // it was when last reported.
        private sealed class Mine { public Component C; public uint Id; public Vector3 Last; }
        private static readonly Dictionary<int, Mine> mine = new Dictionary<int, Mine>();   // component → its entry, for the watching below
        public static void Track(Component thing)
        {
            if (!Room.Sharing || thing == null || IsMade(thing)) return;
            int key = thing.GetInstanceID();
            // Each component is reported to the room only once.
            if (mine.ContainsKey(key)) return;
            Mine m = new Mine { C = thing, Id = nextId++, Last = thing.transform.position };
            mine[key] = m;
            // Carry the velocity it's flying by, so the others' copies keep flying between reports.
            Rigidbody body = thing.GetComponent<Rigidbody>();
            // Above 1 unit/s the body's own velocity is used. Otherwise the shot faces forward at
            // its speed, but never under 50.
            Vector3 vel = body != null && !body.isKinematic && body.velocity.sqrMagnitude > 1f
                ? body.velocity
                : (thing is Projectile p ? thing.transform.forward * Mathf.Max(p.speed, 50f) : thing.transform.forward * 50f);
            string name = PrefabName(thing.gameObject);
            // These values are copied now; the writer runs at the end of the frame and must send
            // where the shot was when it started.
            Vector3 at = thing.transform.position;
            Quaternion rot = thing.transform.rotation;
            uint id = m.Id;
            pending.Add(w => { w.Write(KindSpawn); w.Write(id); w.Write(name); Write(w, at); Write(w, rot); Write(w, vel); });
        }

        // An explosion of ours: the room gets the same bang without the harm. Only the player's own
        // explosions, and each spawned object only once.
        public static void Explosion(Explosion e)
        {
            // An enemy's explosion is never sent, and neither is one with neither of these two
            // player markers set.
            if (!Room.Sharing || e == null || IsMade(e) || e.enemy
                || (e.sourceWeapon == null && e.playerProjectileForceDirection == null)) return;
            GameObject go = e.gameObject;
            for (Transform t = e.transform; t != null; t = t.parent)
                if (t.name.EndsWith("(Clone)", StringComparison.Ordinal)) { go = t.gameObject; break; }
            int key = go.GetInstanceID();
            if (boomed.ContainsKey(key)) return;
            // Entries expire after 10 s in Frame, so the dictionary doesn't grow for the whole
            // level.
            boomed[key] = Time.unscaledTime;
            string name = PrefabName(go);
            Vector3 at = go.transform.position;
            Vector3 scale = go.transform.lossyScale;
            Quaternion rot = go.transform.rotation;
            List<Vector2> sizes = new List<Vector2>();
            foreach (Explosion child in go.GetComponentsInChildren<Explosion>(true)) sizes.Add(new Vector2(child.maxSize, child.speed));
            // The count is capped at 255 to fit a byte, and the loop stops at the same cap, so the
            // reader's count always matches the pairs written.
            pending.Add(w => { w.Write(KindBoom); w.Write(name); Write(w, at); Write(w, rot); Write(w, scale); w.Write((byte)Mathf.Min(sizes.Count, 255)); for (int i = 0; i < sizes.Count && i < 255; i++) { w.Write(sizes[i].x); w.Write(sizes[i].y); } });
        }

        // Called once a frame: which of ours stopped flying (or exists no more), and where the rest
        // has got to, said out once every tenth of a second.
        private static readonly Dictionary<int, float> boomed = new Dictionary<int, float>();
        private static uint nextId = 1;
        private static float moveTimer;
        public static void Frame()
        {
            if (boomed.Count > 0)
            {
                List<int> old = null;
                // Keys are collected first, because a dictionary can't be changed while it's being
                // enumerated.
                foreach (var kv in boomed) if (Time.unscaledTime - kv.Value > 10f) { if (old == null) old = new List<int>(); old.Add(kv.Key); }
                if (old != null) foreach (int key in old) boomed.Remove(key);
            }
            // The timer counts down, so the first frame after loading already reports positions.
            bool move = (moveTimer -= Time.unscaledDeltaTime) <= 0f;
            if (move) moveTimer = MoveEvery;
            if (mine.Count > 0)
            {
                List<int> gone = null;
                foreach (var kv in mine)
                {
                    Mine m = kv.Value;
                    // This is copied to a local so the queued writer keeps this entry's id.
                    uint id = m.Id;
                    // When sharing stops, every tracked shot is dropped without a gone record.
                    if (m.C == null || !m.C.gameObject.activeInHierarchy || !Room.Sharing)
                    {
                        (gone ?? (gone = new List<int>())).Add(kv.Key);
                        if (Room.Sharing)
                            pending.Add(w => { w.Write(KindGone); w.Write(id); });
                    }
                    else if (move)
                    {
                        Vector3 at = m.C.transform.position;
                        // This is the distance since the last report divided by the nominal
                        // interval, not the measured time. For example, 3 units moved gives a
                        // velocity of 30 units per second.
                        Vector3 vel = (at - m.Last) / MoveEvery;
                        m.Last = at;
                        pending.Add(w => { w.Write(KindMove); w.Write(id); Write(w, at); Write(w, vel); });
                    }
                }
                if (gone != null) foreach (int key in gone) mine.Remove(key);
            }
            if (pending.Count > 0)
            {
                if (Room.Sharing)
                    for (int start = 0; start < pending.Count; start += PerMessage)
                    {
                        // Records go out in chunks of at most 250, each prefixed with its count.
                        // For example, 600 records become messages of 250, 250 and 100.
                        List<Action<BinaryWriter>> part = pending.GetRange(start, Mathf.Min(PerMessage, pending.Count - start));
                        KillNet.Send(Fired, KillNet.ToRoom, w => { w.Write(part.Count); foreach (var action in part) action(w); });
                    }
                // This is cleared even when not sharing, so records queued while sharing was off
                // aren't sent later.
                pending.Clear();
            }
            Animate();
        }
        private static readonly List<Action<BinaryWriter>> pending = new List<Action<BinaryWriter>>();
        private static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static void Write(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        private static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        private static Quaternion ReadRotation(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        // Somebody else fired / moved / vanished.
        public static void Handle(int from, BinaryReader r)
        {
            // what a replay already plays for this sender isn't shown a second time
            if (ReplayPlayer.RealGuns(from)) return;
            // Each record's length depends on its kind, so an unknown kind leaves no way to find
            // the next one; the loop returns rather than read garbage.
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                byte kind = r.ReadByte();
                if (kind == KindBeam)
                {
                    string name = r.ReadString();
                    byte rail = r.ReadByte();
                    Vector3 a = ReadVector(r), b = ReadVector(r);
                    ShowBeam(name, rail == 1, a, b);
                    RemotePlayers.Fired(from);
                }
                else if (kind == KindSpawn)
                {
                    uint id = r.ReadUInt32();
                    string name = r.ReadString();
                    Vector3 at = ReadVector(r);
                    Quaternion rot = ReadRotation(r);
                    Vector3 v = ReadVector(r);
                    Spawn(Key(from, id), name, at, rot, v);
                    // a thrown coin isn't a shot by them
                    if (name.IndexOf("Coin", StringComparison.OrdinalIgnoreCase) < 0)
                        RemotePlayers.Fired(from);
                }
                else if (kind == KindMove)
                {
                    uint id = r.ReadUInt32();
                    Vector3 at = ReadVector(r), v = ReadVector(r);
                    // The id and both vectors are read before the lookup, so a move for a shot we
                    // never spawned still consumes its bytes and the next record starts in the
                    // right place.
                    if (!flying.TryGetValue(Key(from, id), out Flying f)) continue;
                    f.Pos = at;
                    f.Vel = v;
                    f.At = Time.time;
                }
                else if (kind == KindGone)
                {
                    // The id is read before the lookup, so an unknown shot doesn't leave the rest
                    // of the message out of step.
                    long key = Key(from, r.ReadUInt32());
                    if (!flying.TryGetValue(key, out Flying f)) continue;
                    Remove(f);
                    flying.Remove(key);
                }
                else if (kind == KindBoom)
                {
                    // A harmless copy: the same radius and speed on each of the prefab's explosions,
                    // but it hurts nobody.
                    string name = r.ReadString();
                    Vector3 at = ReadVector(r);
                    Quaternion rot = ReadRotation(r);
                    Vector3 scale = ReadVector(r);
                    int sizeCount = r.ReadByte();
                    Vector2[] sizes = new Vector2[sizeCount];
                    for (int j = 0; j < sizeCount; j++) sizes[j] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    Boom(name, at, rot, scale, sizes);
                }
                else return;
            }
        }
        /// <summary>
        /// The sender goes in the high 32 bits and the shot id in the low ones, so two players' id
        /// 7 never collide. For example, sender 3 and id 7 give 0x0000000300000007.
        /// </summary>
        private static long Key(int from, uint id) => ((long)from << 32) | id;

        // A beam between two points, drawn the way the game draws one: a copy of the prefab, marked
        // fake so it hurts nothing, with its line stretched over those two spots — so the shot has
        // the gun's texture, colours and width. Failing that, a plain line in the gun's colour.
        private static void ShowBeam(string name, bool rail, Vector3 a, Vector3 b)
        {
            GameObject prefab = Prefab(name);
            if (prefab != null && prefab.GetComponent<RevolverBeam>() != null
                && prefab.GetComponent<LineRenderer>() != null)
            {
                try
                {
                    GameObject beam = MakeOff(prefab, a, Quaternion.LookRotation(b - a));
                    // The flag is set before SetActive, so the beam's own scripts see it from
                    // their first run.
                    beam.GetComponent<RevolverBeam>().fake = true;      // hurts nothing
                    LineRenderer line = beam.GetComponent<LineRenderer>();
                    line.useWorldSpace = true;
                    line.positionCount = 2;
                    line.SetPosition(0, a);
                    line.SetPosition(1, b);
                    // Keeping the world pose matters here, because the copy leaves the
                    // switched-off holder at the spot it was made.
                    beam.transform.SetParent(null, true);
                    beam.SetActive(true);
                    return;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("KillNet: couldn't show another player's " + name + " (" + e.Message + ")");
                }
            }
            // The fallback for a railcannon is cyan, 0.6 wide and lasts 0.5 s. Anything else is
            // pale yellow, 0.25 wide and lasts 0.15 s.
            LineTracer(a, b,
                rail ? new Color(0.3f, 0.8f, 1f) : new Color(1f, 0.95f, 0.5f),
                rail ? 0.6f : 0.25f, rail ? 0.5f : 0.15f);
        }

        // Somebody else's shot in flight: its copy (or a tracer line), the last reported position and
        // velocity and when they came, and where it's drawn now. Between reports the frame moves it
        // smoothly a little ahead of the last one.
        private sealed class Flying
        {
            public GameObject Go;
            public LineRenderer Line;
            public Vector3 Pos, Vel, Shown;
            public float At;
            public bool Face;
            public string Name;
        }
        private static readonly Dictionary<long, Flying> flying = new Dictionary<long, Flying>();
        private static bool IsPellet(string name)
            => name.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) >= 0
            || (name.StartsWith("Nail", StringComparison.Ordinal) && !name.StartsWith("NailAlt", StringComparison.Ordinal));

        // The shots of somebody else's that are within `reach` of the eye and either very close or
        // ahead of it, coins aside: handed over and their copies removed.
        public static void TakeNear(Vector3 eye, Vector3 forward, float reach, List<(int from, uint id, string name)> got)
        {
            if (flying.Count == 0) return;
            List<long> taken = new List<long>();
            foreach (var kv in flying)
            {
                Flying f = kv.Value;
                if (f.Go == null || f.Name == null || f.Name.IndexOf("Coin", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Vector3 d = f.Shown - eye;
                float dist = d.magnitude;
                if (dist >= reach) continue;
                // Within 1.5 units counts regardless of direction. Otherwise the shot must lie
                // within about 63° of `forward`, since its cosine is 0.45.
                if (dist < 1.5f || Vector3.Dot(forward, d / dist) > .45f) taken.Add(kv.Key);
            }
            foreach (long key in taken)
            {
                // This splits the key back apart: the high half is the sender, the low half is the
                // id.
                got.Add(((int)(key >> 32), (uint)(key & 0xFFFFFFFF), flying[key].Name));
                Remove(flying[key]);
                flying.Remove(key);
            }
        }

        // One of our own shots, by the id the room knows it by, destroyed as it's flying; the room
        // hears it's gone from the watching in `Frame`.
        public static bool Cancel(uint id)
        {
            foreach (var kv in mine)
            {
                // Destroy takes effect at the end of the frame; Frame then finds the component
                // missing and reports it gone.
                if (kv.Value.Id != id || kv.Value.C == null) continue;
                UnityEngine.Object.Destroy(kv.Value.C.gameObject);
                return true;
            }
            return false;
        }
        private static void Spawn(long key, string name, Vector3 at, Quaternion rot, Vector3 v)
        {
            // Past 400 shots in flight, new spawns are ignored.
            if (flying.Count > 400) return;   // a room this loud somewhere else shouldn't be able to fill this one with shells
            // Coins don't face their velocity; Animate spins them instead, at 1440° a second,
            // which is four turns.
            Flying f = new Flying { Pos = at, Vel = v, Shown = at, At = Time.time, Face = name.IndexOf("Coin", StringComparison.OrdinalIgnoreCase) < 0, Name = name };
            bool pellet = IsPellet(name);   // pellets and nails are only ever drawn as tracers
            GameObject prefab = pellet ? null : Prefab(name);
            if (prefab != null)
            {
                try
                {
                    GameObject go = MakeOff(prefab, at, rot);
                    LooksOnly(go);      // deals nothing, throws nothing, moves itself nowhere
                    go.transform.SetParent(null, true);
                    go.SetActive(true);
                    f.Go = go;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("KillNet: couldn't show another player's " + name + " (" + e.Message + ")");
                }
            }
            if (f.Go == null)
            {
                // No copy: a tracer line instead, thin for pellets and nails.
                if (pellet)
                    f.Line = Line(new Color(1f, 0.9f, 0.55f), name.StartsWith("Nail", StringComparison.Ordinal) ? .05f : .08f);
                else
                    f.Line = Line(new Color(1f, 0.85f, 0.4f), 0.1f);
                // Without the sprite shader there is no line either, and the shot is not tracked.
                if (f.Line == null) return;
                f.Go = f.Line.gameObject;
                f.Line.SetPosition(0, at);
                // Both ends start on the spawn point; Animate stretches the line from the next
                // frame on.
                f.Line.SetPosition(1, at);
            }
            // A repeated spawn for the same key replaces the old copy instead of leaving it
            // orphaned.
            if (flying.TryGetValue(key, out Flying old)) Remove(old);
            flying[key] = f;
        }

        // An explosion somebody else's shot made: the same prefab at the same size and scale, with
        // every explosion in it made harmless.
        private static void Boom(string name, Vector3 at, Quaternion rot, Vector3 scale, Vector2[] sizes)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null || prefab.GetComponentInChildren<Explosion>(true) == null) return;
            try
            {
                GameObject go = MakeOff(prefab, at, rot);
                // The copy is under `maker`, a fresh object at identity, so local scale equals the
                // sender's lossy scale. SetParent below keeps it in world space.
                go.transform.localScale = scale;                 // what they scaled the shot to
                Explosion[] all = go.GetComponentsInChildren<Explosion>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    Explosion e = all[i];
                    // Sizes pair with explosions by index. Both sides take GetComponentsInChildren
                    // of the same prefab, and explosions past the sent count keep the prefab's
                    // values.
                    if (i < sizes.Length) { e.maxSize = sizes[i].x; e.speed = sizes[i].y; }
                    // before it's switched on, so its Start doesn't do damage
                    e.harmless = true;
                    e.damage = 0;
                    e.enemyDamageMultiplier = 0f;
                    e.sourceWeapon = null;
                }
                go.transform.SetParent(null, true);
                go.SetActive(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("KillNet: couldn't show another player's " + name + " (" + e.Message + ")");
            }
        }

        // The same prefab, with everything that could make it do anything taken off it — or to it —
        // first: what's left is the gun's texture and shape.
        private static void LooksOnly(GameObject go)
        {
            // Joints go first, because a Rigidbody can't be destroyed while a Joint on it still
            // requires it.
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
            // several passes, for scripts that can't go while another one still needs them
            for (int pass = 0; pass < 3; pass++)
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
        }

        private static void Remove(Flying f)
        {
            if (f.Go != null) UnityEngine.Object.Destroy(f.Go);
        }

        private static Material material;   // one for every tracer and fallback line ever: lines don't
                                             // each need their own, and the shader isn't free to find every time
        private static Material Mat()
        {
            if (material == null)
            {
                // If the shader isn't in the build, this is null and no lines are drawn at all.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) return null;
                material = new Material(shader);
            }
            return material;
        }
        private static LineRenderer Line(Color color, float width)
        {
            Material mat = Mat();
            if (mat == null) return null;
            LineRenderer line = new GameObject("Torrara other player's shot").AddComponent<LineRenderer>();
            line.sharedMaterial = mat;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.numCapVertices = 2;
            line.startColor = line.endColor = color;
            line.startWidth = line.endWidth = width;
            return line;
        }

        // A fading line for a beam that couldn't be drawn from its prefab — kept apart from the
        // flying ones, because it lives on its own clock.
        private sealed class Tracer { public LineRenderer Line; public float Born, Life; }
        private static readonly List<Tracer> tracers = new List<Tracer>();
        private static void LineTracer(Vector3 a, Vector3 b, Color color, float width, float life)
        {
            // Past 300 live tracers, new beams are not drawn.
            if (tracers.Count > 300) return;   // plenty on screen already
            LineRenderer line = Line(color, width);
            if (line == null) return;
            line.SetPosition(0, a);
            line.SetPosition(1, b);
            tracers.Add(new Tracer { Line = line, Born = Time.time, Life = life });
        }

        private static void Animate()
        {
            // Going backwards keeps RemoveAt from skipping the entry after a removed one.
            for (int i = tracers.Count - 1; i >= 0; i--)
            {
                Tracer t = tracers[i];
                float age = Time.time - t.Born;
                if (t.Line == null || age > t.Life)
                {
                    if (t.Line != null) UnityEngine.Object.Destroy(t.Line.gameObject);
                    tracers.RemoveAt(i);
                    continue;
                }
                Color c = t.Line.startColor;
                // Alpha falls linearly from 1 when drawn to 0 at the end of its life.
                c.a = 1 - age / t.Life;
                t.Line.startColor = t.Line.endColor = c;
            }
            if (flying.Count == 0) return;
            List<long> gone = new List<long>();
            float now = Time.time;
            foreach (var kv in flying)
            {
                Flying f = kv.Value;
                // A shot not heard from in 8 s is dropped, even if no gone record ever arrives.
                if (f.Go == null || now - f.At > 8f) { gone.Add(kv.Key); continue; }
                // Extrapolation is capped at 0.25 s. For example, at 100 units/s with 0.4 s since
                // the report, the shot is drawn 25 units past the report.
                Vector3 target = f.Pos + f.Vel * Mathf.Min(now - f.At, .25f);   // a touch ahead of the last report, never far ahead
                Vector3 before = f.Shown;
                // The fraction is 1 - exp(-25·dt), so smoothing doesn't depend on frame rate. At
                // 60 fps this is about 0.34 of the gap per frame. A gap of 30 units or more snaps
                // straight to the target.
                f.Shown = (target - f.Shown).sqrMagnitude < 30f * 30f
                    ? Vector3.Lerp(f.Shown, target, 1 - Mathf.Exp(-25f * Time.deltaTime))
                    : target;       // far apart is new, not far behind
                // clipped to what's there: a shot shouldn't be drawn through a wall here just
                // because the shooter's copy of it went past it
                Vector3 away = f.Shown - before;
                // Only environment geometry clips a shot, and triggers are ignored. Steps under
                // 0.01 units aren't tested.
                if (away.sqrMagnitude > .0001f && Physics.Raycast(before, away.normalized, out RaycastHit hit, away.magnitude, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                    f.Shown = hit.point;
                if (f.Line != null)
                {
                    // The tail sits two steps behind `before`, so the line is three times this
                    // frame's movement long and points back along the path.
                    f.Line.SetPosition(0, Vector3.LerpUnclamped(before, f.Shown, -2f));
                    f.Line.SetPosition(1, f.Shown);
                }
                else
                {
                    f.Go.transform.position = f.Shown;
                    // Below 1 unit/s the direction is too unreliable to face, so the rotation is
                    // left as it was.
                    if (f.Face && f.Vel.sqrMagnitude > 1f) f.Go.transform.rotation = Quaternion.LookRotation(f.Vel);
                    else if (!f.Face) f.Go.transform.Rotate(Vector3.up, 1440f * Time.deltaTime, Space.Self);
                }
            }
            foreach (long key in gone) { Remove(flying[key]); flying.Remove(key); }
        }

        // A new level: everything shown, tracked or cached belongs to the old one.
        public static void LevelChanged()
        {
            foreach (Tracer t in tracers) { if (t.Line != null) UnityEngine.Object.Destroy(t.Line.gameObject); }
            tracers.Clear();
            foreach (Flying f in flying.Values) Remove(f);
            flying.Clear();
            // Reports queued in the old level are not sent into the new one.
            pending.Clear();
            mine.Clear();
            boomed.Clear();
            made.Clear();       // those all went with the level too
            prefabs.Clear(); scannedAt = -100f;   // and scan again for the new level's prefabs
        }
    }
}
