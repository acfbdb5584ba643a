using System.Collections.Generic;
using UnityEngine;

namespace Torrara;

// the other players in the room, as things ULTRAKILL can see and hit. every machine makes the same little enemy
// for each of them, named by number, so the eid ties them to everything that already knows how to hit and bleed
static internal class Pvp
{
    // a hit on someone's target, sent to the player who was hit: damage, kind, where from, push
    public const byte HitMessage = 22;
    // a hit (or a parry) parried and sent back at whoever threw it
    public const byte ParriedMessage = 23;
    // where they've just shed blood
    public const byte BledMessage = 24;
    // shots punched out of the air: their gunner is told
    public const byte ShotParriedMessage = 25;

    // what they were hit by, so it's ULTRAKILL's own feel: 0 a bullet (the revolver, the coin, the lightning bolt),
    // 1 a close hit (fist, hammer, saw), 2 whatever's flying, 3 a blast, 4 the railcannon
    const byte KindBeam = 0, KindMelee = 1, KindShot = 2, KindBlast = 3, KindRail = 4;
    // units to feel: a V1 hit is ~10x what it says
    const float ToV1 = 10f;
    const float RailHit = 70f;        // a railcannon round
    const float BlastCap = 45f;       // a blast
    const float HitCap = 55f;         // no single hit, however stacked, is more than this
    const float FrameCap = 80f;       // and a frame in total
    // a PARRY here is a punch thrown shortly before the other side's fire arrives
    const float ParryWindow = 0.3f;

    static readonly HashSet<string> Weapons = new()
    {
        // the ways ULTRAKILL hurts a living enemy (the hitter's name)
        "revolver", "coin", "lightningbolt", "railcannon", "shotgun", "shotgunzone", "nail", "sawblade",
        "chainsaw", "chainsawbounce", "chainsawzone", "chainsawprojectile", "explosion", "ffexplosion", "punch",
        "heavypunch", "hammer", "hammerzone", "drill", "drillpunch", "harpoon", "cannonball", "projectile",
        "ground slam", "zapper", "zap", "aftershock",
    };
    // hitters that aren't someone's play: enemies and the things around you
    static readonly HashSet<string> NotWeapons = new() { "enemy", "hook", "blocked", "fire", "deathzone", "environment", "acid", "secret", "maurice" };

    // Player number to the target standing in for them
    static readonly Dictionary<int, Target> targets = new();
    // the same targets by their eid's id
    static readonly HashSet<int> eids = new();
    // this frame's hits, by player hit: several shots landing together become one message, with the SUM as the damage
    static readonly Dictionary<int, Pending> pending = new();
    sealed class Pending
    {
        public float Hp, Once;         // Once = a blast or a railcannon round: one big hit, doesn't ride the next
        public byte Kind;
        public float Biggest;          // and its kind/spot follow the one that hurt most
        public Vector3 Push, At;
    }
    // where every other player's feet are, read off the positions messages as they're applied.
    // Cleared at Begin, filled by Place across the frame's applies, read after them all
    static readonly List<Vector3> places = new();
    /// <summary>
    /// this is the live list, not a copy. It is only complete after the frame's applies and is
    /// emptied at the next Begin.
    /// </summary>
    public static List<Vector3> Places() => places;

    // a body, a head and a grab cylinder, in the scale ULTRAKILL itself hurts at
    sealed class Target
    {
        public int Player;
        public GameObject Root;
        public EnemyIdentifier Eid;
        public Transform Body;           // the torso: most hits land here
        public Transform Head;           // the weak point: TAGGED "Head" too; the body is tagged "Body"
        public Transform Grab;           // a feet-to-head cylinder on its own layer, trigger, no gravity
        public CapsuleCollider BodyShape, GrabShape;
        public SphereCollider HeadShape, Middle;   // the middle one is a small trigger
        public bool Seen;                        // heard from this frame
    }

    // whether this little "enemy" is someone playing
    public static bool Is(EnemyIdentifier eid) => eid != null && eids.Count > 0 && eids.Contains(eid.GetInstanceID());

    // PvP is on, a room exists, and nobody's been drawn into the boss mode
    public static bool On => Room.Shared && Room.Pvp && !MinosMode.Active;

    public static bool IsWeapon(string hitter) => Weapons.Contains(hitter);

    // a new frame of positions: nobody's been seen yet
    public static void Begin() { places.Clear(); foreach (var t in targets.Values) t.Seen = false; }

    public static void Place(int player, Vector3 feet, float yaw, bool ultrakill, bool sliding, bool alive)
    {
        if (!On || !alive) return;
        // an existing target whose eid is gone or dead is dropped here, so the next check makes a
        // new one.
        if (targets.TryGetValue(player, out var existing) && existing.Root != null)
        {
            if (existing.Eid == null || existing.Eid.dead) { Remove(existing); targets.Remove(player); }   // a machine down and back up: a fresh one
        }
        if (!targets.TryGetValue(player, out var t) || t.Root == null)
        {
            t = Make(player);
            if (t == null) return;
            targets[player] = t;
        }
        t.Seen = true;
        places.Add(feet);
        float u = Coords.U;
        // a standing ULTRAKILL body is 2.3u tall, 1.8u otherwise
        float height = (ultrakill ? V1Body.TallBlocks : 1.8f) * u;
        float r = (ultrakill ? 0.5f : 0.35f) * u;
        if (sliding) height *= 0.5f;   // ...half that when they slide
        // the head is a sphere on top, the body a shorter cylinder under it where most hits land
        float head = Mathf.Min(0.3f * u, height * 0.2f);
        t.BodyShape.radius = r;
        //the cylinder is kept short of the head so a hit on their head is a head shot, not a body shot
        t.BodyShape.height = Mathf.Max(height - head * 1.2f, r * 2f);
        t.Body.localPosition = new Vector3(0f, t.BodyShape.height * 0.5f, 0f);
        t.HeadShape.radius = head;
        t.Head.localPosition = new Vector3(0f, height - head, 0f);
        t.GrabShape.radius = r * 1.1f;
        t.GrabShape.height = height;
        t.Grab.localPosition = new Vector3(0f, height * 0.5f, 0f);
        if (t.Middle != null)
            t.Middle.center = new Vector3(0f, height * 0.5f, 0f);
        // their body turns with them: the root is rotated as well as moved
        t.Root.transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
        // the root starts inactive from Make, and End hides it when it wasn't heard from.
        if (!t.Root.activeSelf) t.Root.SetActive(true);   // back if standing still got them hidden
    }

    // the frame has gone on: whoever hasn't been heard from this time gets hidden, and with PvP off they all go
    public static void End()
    {
        List<int> gone = null;
        foreach (var kv in targets)
        {
            var t = kv.Value;
            // a root destroyed from outside leaves a dead entry, and it is dropped.
            if (t.Root == null) { (gone ??= new()).Add(kv.Key); continue; }
            if (!t.Seen && t.Root.activeSelf) t.Root.SetActive(false);
            if (!On) (gone ??= new()).Add(kv.Key);
        }
        // removed after the loop because the dictionary can't change while it is being walked.
        if (gone != null) foreach (var n in gone) { Remove(targets[n]); targets.Remove(n); }
    }

    // a new level: their targets go and come again with their positions
    public static void LevelChanged()
    {
        foreach (var t in targets.Values) Remove(t);
        targets.Clear();
        eids.Clear();
        pending.Clear();   // a hit collected for the old level is none of this one's
        places.Clear();
    }

    static void Remove(Target t)
    {
        // leaving the tracker is best effort; a failure there still lets the root be destroyed.
        if (t.Eid != null) { eids.Remove(t.Eid.GetInstanceID()); try { (MonoSingleton.GetInstance(typeof(EnemyTracker)) as EnemyTracker)?.RemoveEnemy(t.Eid); } catch { } }
        if (t.Root != null) Object.Destroy(t.Root);
    }

    static Target Make(int player)
    {
        var nm = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
        if (nm == null) return null;
        var root = new GameObject($"Torrara player {player} (PvP target)");
        //the root starts inactive, so the eid's Awake/Start waits until Place() activates it with the level loaded
        root.SetActive(false);
        var t = new Target { Player = player, Root = root };
        try
        {
            // the "enemy"
            var eid = root.AddComponent<EnemyIdentifier>();
            eid.enemyType = EnemyType.Stray;
            eid.enemyClass = EnemyClass.Machine;
            eid.dontUnlockBestiary = true;           // kept out of the bestiary
            eid.dontCountAsKills = true;             // ...and kills are the one thing they mustn't count
            eid.ignorePlayer = true;
            eid.flammables = new List<Flammable>(); eid.burners = new List<Flammable>();
            eid.weaknesses = new string[0]; eid.weaknessMultipliers = new float[0];
            eid.activateOnDeath = new GameObject[0];
            // health is set high, as damage here goes over the network rather than into the eid.
            eid.health = 999f;
            t.Eid = eid;
            // the parts ULTRAKILL hits: a body and its marked weak point
            t.Body = Part(root.transform, eid, "Body", out var bodyGo);
            t.BodyShape = bodyGo.AddComponent<CapsuleCollider>();
            t.Head = Part(root.transform, eid, "Head", out var headGo);
            t.HeadShape = headGo.AddComponent<SphereCollider>();
            eid.weakPoint = headGo;                 // the head is the weak point
            root.layer = 2;                         // Ignore Raycast: hits go to the parts, not the root
            // the middle: a small trigger on the root
            t.Middle = root.AddComponent<SphereCollider>();
            t.Middle.isTrigger = true;
            t.Middle.radius = 0.05f;
            // their grab cylinder: a trigger on a layer of its own with a kinematic rigidbody and no gravity,
            // so it doesn't shove anything or get shoved
            var grabGo = new GameObject("Grab") { layer = 12 };
            grabGo.transform.SetParent(root.transform, false);
            var grabRb = grabGo.AddComponent<Rigidbody>();
            grabRb.isKinematic = true; grabRb.useGravity = false;
            t.GrabShape = grabGo.AddComponent<CapsuleCollider>();
            t.GrabShape.isTrigger = true;
            t.Grab = grabGo.transform;
            var vision = root.AddComponent<PvpVisionTarget>();
            vision.Eid = eid;
            vision.Body = t.Body;
            vision.Head = t.Head;
            // the player's own colliders never meet them
            if (nm.playerCollider != null)
            {
                Physics.IgnoreCollision(t.BodyShape, nm.playerCollider, true);
                Physics.IgnoreCollision(t.HeadShape, nm.playerCollider, true);
                Physics.IgnoreCollision(t.GrabShape, nm.playerCollider, true);
            }
            eids.Add(eid.GetInstanceID());
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"PvP: couldn't make player {player}'s target ({e.Message}); ULTRAKILL's weapons won't hit them");
            Object.Destroy(root);
            return null;
        }
        if (!loggedMade) { loggedMade = true; Plugin.Log.LogInfo($"PvP: other players are ULTRAKILL targets (player {player}'s made)"); }
        return t;
    }

    // one hittable part: on the Enemy layer, tagged, riding the root, and pointing back at the eid
    static Transform Part(Transform root, EnemyIdentifier eid, string tag, out GameObject go)
    {
        go = new GameObject(tag);
        go.layer = 10;                      // Enemy
        // assigning a tag that isn't defined throws in Unity. The part is still made, but it won't
        // pass as a head.
        try { go.tag = tag; } catch { }     // the weak point test is the tag
        go.transform.SetParent(root, false);
        var rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true;              // a part rides the root, no physics of its own
        rb.useGravity = false;
        // a hit on this collider finds the eid through its EnemyIdentifierIdentifier
        var eii = go.AddComponent<EnemyIdentifierIdentifier>();
        eii.eid = eid;
        return go.transform;
    }

    static int PlayerOf(EnemyIdentifier eid)
    {
        foreach (var t in targets.Values)
            if (t.Eid == eid) return t.Player;
        // 0 means the eid isn't one of ours, and Hit ignores it.
        return 0;
    }

    static bool loggedMade;
    static bool loggedTaken;
    public static int HpBefore, HitBy;   // player HP at the hit, and whose; the death screen's killer reads it

    // one more landed on someone's target. Called from the hit patch.
    public static void Hit(EnemyIdentifier eid, GameObject target, Vector3 force, Vector3 point, float multiplier, float crit, GameObject sourceWeapon, bool fromExplosion)
    {
        int player = PlayerOf(eid);
        string hitter = eid.hitter ?? "";
        // cleared so a later hit that sets no hitter of its own isn't counted under this one's
        // name.
        eid.hitter = "";   // ours: nothing else carries this across
        // player 0 is not one of our targets. A known weapon always counts; any other hitter
        // counts only if it came with a source weapon and isn't an enemy's or the world's.
        if (player == 0 || multiplier <= 0f || (!Weapons.Contains(hitter) && (sourceWeapon == null || NotWeapons.Contains(hitter)))) return;
        // a head shot adds the crit on top
        bool head = target != null && target.CompareTag("Head");
        // multiplier times ten, with the crit added only on a head. Multiplier 1 with crit 1 on
        // the head gives 1 × 2 × 10 = 20, and on the body 10. A negative crit adds nothing.
        float dmg = multiplier * (1f + (head ? Mathf.Max(crit, 0f) : 0f)) * ToV1;
        byte kind;
        switch (hitter)
        {
            case "railcannon": kind = KindRail; dmg = RailHit; break;
            case "revolver": case "coin": case "lightningbolt": kind = KindBeam; dmg = Mathf.Min(dmg, HitCap); break;
            case "punch": case "heavypunch": case "hammer": case "hammerzone": case "drillpunch": case "chainsaw": case "ground slam":
                kind = fromExplosion ? KindBlast : KindMelee; dmg = Mathf.Min(dmg, fromExplosion ? BlastCap : HitCap); break;
            default:
                kind = fromExplosion ? KindBlast : KindShot;
                dmg = Mathf.Min(dmg, fromExplosion ? BlastCap : HitCap);
                break;
        }
        if (!pending.TryGetValue(player, out var hit)) pending[player] = hit = new Pending();
        // blasts and railcannon rounds don't add up. Only the biggest of the frame counts, so two
        // 45 blasts landing together still cost 45, while bullets, punches and shots all add into
        // Hp.
        if (kind == KindBlast || kind == KindRail) hit.Once = Mathf.Max(hit.Once, dmg); else hit.Hp += dmg;
        // the receiver tests its parry against At. For a blast that is the blast's own point, for
        // anything else this player's eyes, so the hit player has to face their attacker to parry
        // it.
        if (dmg > hit.Biggest) { hit.Biggest = dmg; hit.Kind = kind; hit.At = kind == KindBlast ? point : MyEyes(); }
        // each hit's push is weighted by its damage. Only the summed direction is kept, because
        // Frame sets the length by kind.
        hit.Push += force.sqrMagnitude > 1e-6f ? force.normalized * dmg : Vector3.zero;
        // the number shown is scaled by the room's setting. The damage sent is not, since the hit
        // player scales it on arrival.
        DamageNumbers.Add(eid, point != Vector3.zero ? point : target != null ? target.transform.position : eid.transform.position, dmg * Room.PvpDamage, head, false);
        try { EnemySync.Bleed(eid, target, multiplier, head ? crit : 0f, fromExplosion); } catch { }   // the wound is the sighting
        if (loggedHits.Add(hitter + (fromExplosion ? "!" : "")))
            Plugin.Log.LogInfo($"PvP: hit player {player} ({hitter}{(fromExplosion ? ", a blast" : "")}, {dmg:0} damage)");
    }
    static readonly HashSet<string> loggedHits = new();

    // punching: every other player's shot flying near where the gauntlet was pointed is taken out of the air,
    // and each gunner is told which of theirs were parried and what comes back at them
    public static void Punched()
    {
        // the punch time is set before any check, so a punch opens the parry window even when
        // nothing is sent.
        punchedAt = Time.unscaledTime;
        if (!On || Patches.OwnsPlayer) return;
        var nm = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
        var cam = MonoSingleton.GetInstance(typeof(CameraController)) as CameraController;
        if (nm == null || nm.dead || cam == null) return;
        punchedOut.Clear();
        Shots.TakeNear(cam.transform.position, cam.transform.forward, 4f * Coords.U, punchedOut);
        if (punchedOut.Count == 0) return;
        nm.Parry(null, "");   // the punch's parry flash
        var byPlayer = new Dictionary<int, (List<uint> ids, float back)>();
        foreach (var (player, id, proto) in punchedOut)
        {
            // the entry is a tuple copy, so it is written back below after each change.
            if (!byPlayer.TryGetValue(player, out var s)) s = (new List<uint>(), 0f);
            s.ids.Add(id);
            s.back += BackDamage(proto);
            byPlayer[player] = s;
        }
        foreach (var kv in byPlayer)
        {
            int player = kv.Key;
            var ids = kv.Value.ids;
            //how hard the parries come back to them: scaled by the room's setting but capped
            float back = Mathf.Min(kv.Value.back, 60f) * Room.PvpDamage;
            var eyes = cam.transform.position;
            var dir = cam.transform.forward * 12f;
            // for 0.6 s this player's shots and blasts are ignored here, so a shot punched out of
            // the air can't also land from the gunner's side.
            immuneFrom[player] = Time.unscaledTime + 0.6f;
            KillNet.Send(ShotParriedMessage, KillNet.ToPlayer, w =>
            {
                w.Write(back);
                Write(w, eyes);
                Write(w, dir);
                w.Write(ids.Count);
                foreach (uint id in ids) w.Write(id);
            }, player);
            Plugin.Log.LogInfo($"PvP: punched {ids.Count} of player {player}'s shots out of the air ({back:0} damage back)");
        }
    }
    static readonly Dictionary<int, float> immuneFrom = new();     // per-attacker: shots already parried out of the air stop hurting for a moment
    static readonly List<(int, uint, string)> punchedOut = new();

    // what a parried shot does to whoever fired it, by its name
    static float BackDamage(string name)
    {
        // the order matters. Rocket and Grenade are tested first, and NailAlt before Nail, because
        // every NailAlt name also starts with Nail.
        if (name.IndexOf("Rocket", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Grenade", System.StringComparison.OrdinalIgnoreCase) >= 0) return 35f;   // a rocket's blast under their own feet
        if (name.IndexOf("Cannonball", System.StringComparison.OrdinalIgnoreCase) >= 0) return 30f;   // slower, bigger
        if (name.IndexOf("Harpoon", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Drill", System.StringComparison.OrdinalIgnoreCase) >= 0) return 20f;   // fast, and right on them
        if (name.StartsWith("NailAlt", System.StringComparison.Ordinal)) return 12f;
        if (name.StartsWith("Nail", System.StringComparison.Ordinal)) return 3f;       // the rest of the nails
        if (name.IndexOf("Projectile", System.StringComparison.OrdinalIgnoreCase) >= 0) return 4f;
        // a shot by any other name costs 10.
        return 10f;
    }

    // someone punched shots of this player's out of the air: the named ones stop flying, and what they sent back
    // lands here - unless this player is parrying too, which sends it on again
    public static void HandleShotParried(int from, System.IO.BinaryReader r)
    {
        float back = r.ReadSingle();
        var eyes = Read(r);
        var dir = Read(r);
        int n = r.ReadInt32();
        int still = 0;
        // at most 400 ids are cancelled, however many the message claims; the rest are left
        // unread.
        for (int i = 0; i < n && i < 400; i++) if (Shots.Cancel(r.ReadUInt32())) still++;
        var nm = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
        Plugin.Log.LogInfo($"PvP: player {from} parried {n} of this player's shots ({still} still flying here, {back:0} damage back)");
        // a parry with nothing flying back is skipped. A punch facing the parrier within 0.45 s
        // returns it as chain 2, and otherwise it lands.
        if (nm != null && !nm.dead && Room.Pvp && back > 0f && Parrying(eyes, UltraParry.Window))
            ParryBack(nm, from, back, dir, 2);
        else if (nm != null && !nm.dead && Room.Pvp && back > 0f)
            Take(nm, back, 0, dir, $"player {from}'s parry", from);   // nobody parrying: the thrown back lands
    }

    static void ParryBack(NewMovement nm, int from, float hp, Vector3 push, int chain)
    {
        nm.Parry(null, "");
        var eyes = MyEyes();
        var cam = MonoSingleton.GetInstance(typeof(CameraController)) as CameraController;
        var blastAt = cam != null ? cam.transform.position + cam.transform.forward * (2.5f * Coords.U) : eyes;
        UltraParry.Boom(blastAt, chain, true);   // the catch's blast, in front of us
        // the parry makes it harder: 1.5x what they were hit with, up to 250
        float harder = Mathf.Min(hp * 1.5f, 250f);
        var back = -push * 1.25f;
        // the chain rides in one byte, so past 255 it stays 255.
        byte depth = (byte)Mathf.Min(chain, 255);
        KillNet.Send(ParriedMessage, KillNet.ToPlayer, w => { w.Write(harder); w.Write((byte)0); Write(w, blastAt); Write(w, back); w.Write(depth); }, from);
        // chain 2 is the first parry of a parry, shown as x1.
        Plugin.Log.LogInfo($"PvP: ULTRAPARRY x{chain - 1}: parried player {from}'s parry ({harder:0} damage back)");
        ChatLines.Add($"ULTRAPARRY x{chain - 1}! {Party.NameOf(from)}'s parry, parried back");
    }

    // where this player's eyes are: the camera, or the body without one
    static Vector3 MyEyes()
    {
        var cam = MonoSingleton.GetInstance(typeof(CameraController)) as CameraController;
        if (cam != null) return cam.transform.position;
        var mv = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
        return mv != null ? mv.transform.position : Vector3.zero;
    }

    // the frame's hits go out: one message per player hit, with the sum as the damage
    public static void Frame()
    {
        SendBlood();
        if (pending.Count == 0) return;
        // Room.Pvp is a setting read per frame: what a hit costs is decided when it has landed
        if (On)
            foreach (var kv in pending)
            {
                // the frame's total is capped at FrameCap, but never below the one big hit.
                // Bullets summing to 60 plus a 45 blast make 105, sent as 80; a lone 70 railcannon
                // round with no other hits is sent as 70.
                float hp = Mathf.Min(kv.Value.Hp + kv.Value.Once, Mathf.Max(FrameCap, kv.Value.Once));   // a big one is never pulled back
                byte kind = kv.Value.Kind;
                var at = kv.Value.At;
                // the push's length depends on the kind: 28 for a blast, 14 for melee, 10 for a
                // railcannon round, 3 otherwise.
                float push = kind == KindBlast ? 28f : kind == KindMelee ? 14f : kind == KindRail ? 10f : 3f;   // away from the hit, with what it hit with
                var shove = kv.Value.Push.sqrMagnitude > 1e-6f ? kv.Value.Push.normalized * push : Vector3.zero;
                KillNet.Send(HitMessage, KillNet.ToPlayer, w =>   // to the player who was hit
                {
                    w.Write(hp);
                    w.Write(kind);
                    Write(w, at);
                    Write(w, shove);
                }, kv.Key);
            }
        // cleared whether or not anything was sent, so hits collected while PvP is off are
        // dropped.
        pending.Clear();
    }

    // someone's hit (or a parried one coming back) lands on us
    public static void Handle(int from, byte type, System.IO.BinaryReader r)
    {
        float hp = r.ReadSingle();
        byte kind = r.ReadByte();
        Vector3 at = Read(r), shove = Read(r);
        var nm = MonoSingleton.GetInstance(typeof(NewMovement)) as NewMovement;
        if (nm == null || nm.dead || !Room.Pvp || hp <= 0f) return;
        if (kind == KindShot || kind == KindBlast)   // shots of theirs we just punched out of the air don't hurt us
        {
            // only plain hits are ignored, and only shots and blasts from the player whose shots
            // were just punched. Parried returns still land.
            if (type == HitMessage && immuneFrom.TryGetValue(from, out float until) && Time.unscaledTime < until) return;
        }
        if (type == ParriedMessage)
        {
            // a parry coming back at us: parried again it goes on back, otherwise it lands
            int depth = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : 1;
            if (depth >= 2) UltraParry.Boom(at, depth, false);
            if (Parrying(at, UltraParry.Window)) ParryBack(nm, from, hp, shove, depth + 1);
            else Take(nm, hp, 0, shove, depth >= 2 ? $"player {from}'s parry of a parry" : "parried", 0);
            return;
        }
        // the room's setting scales what other players' hits cost
        hp *= Room.PvpDamage;
        // bullets and railcannon rounds can't be parried. Everything else that a punch in the
        // window faced is sent back at full (already scaled) damage instead of landing.
        if (kind == KindBeam || kind == KindRail || !Parrying(at)) Take(nm, hp, kind, shove, $"player {from}", from);
        else
        {
            // parried: their hit never touched us - it turns around instead, back at whoever threw it
            nm.Parry(null, "");
            Plugin.Log.LogInfo($"PvP: parried player {from}'s hit ({hp:0} damage, sent back)");
            var back = -shove;
            // depth 1 marks a first parry, so the thrower only booms on depth 2 and up.
            KillNet.Send(ParriedMessage, KillNet.ToPlayer, w => { w.Write(hp); w.Write((byte)0); Write(w, MyEyes()); Write(w, back); w.Write((byte)1); }, from);
        }
    }

    // the hit, through ULTRAKILL's own GetHurt, with whose it was set for the death screen, and its push
    static void Take(NewMovement nm, float hp, byte kind, Vector3 push, string by, int hitBy = 0)
    {
        // never less than 1, so a 0.4 hit still hurts for 1.
        int dmg = Mathf.Max(1, Mathf.RoundToInt(hp));
        // PvpHit and HitBy are set only for this GetHurt call and reset in finally, even if it
        // throws.
        Patches.PvpHit = true;
        HitBy = hitBy;
        try { nm.GetHurt(dmg, false, 1f, kind == KindBlast, false, 0.35f, false); }
        finally { Patches.PvpHit = false; HitBy = 0; }
        // the push is left out when Patches.OwnsPlayer says the body isn't ours to move.
        if (!Patches.OwnsPlayer && nm.rb != null && push.sqrMagnitude > 0.01f)
        {
            // a blast pushing (10, 0, 0) also lifts by 5.
            var shove = push + (kind == KindBlast ? Vector3.up * push.magnitude * 0.5f : Vector3.zero);   // a blast lifts too
            nm.rb.velocity += shove;
        }
        if (!loggedTaken) { loggedTaken = true; Plugin.Log.LogInfo($"PvP: hit by {by} ({dmg} damage)"); }
    }

    // a hit from a Minecraft player, parried: sent back to them doubled
    public static void ParriedMinecraft(NewMovement nm, uint attacker, float amount, Vector3 from)
    {
        nm.Parry(null, "");
        Destruction.Damage(attacker, amount * 2f, from - nm.transform.position);
        Plugin.Log.LogInfo($"PvP: parried a Minecraft hit ({amount:0.0}, sent back to {attacker})");
    }

    public static bool Parrying(Vector3 from) => Parrying(from, ParryWindow);
    // a punch thrown within the window, facing roughly toward where it comes from
    public static bool Parrying(Vector3 from, float window)
    {
        // punchedAt starts at -100, so nothing counts as a parry before the first punch.
        if (Time.unscaledTime - punchedAt > window || Patches.OwnsPlayer) return false;   // no punch, or the parry window's closed
        var cam = MonoSingleton.GetInstance(typeof(CameraController)) as CameraController;
        if (cam == null) return false;
        var to = from - cam.transform.position;
        // a dot over 0.25 is within about 75° of where the camera faces. A source on top of the
        // camera always counts.
        return to.sqrMagnitude < 0.01f || Vector3.Dot(cam.transform.forward, to.normalized) > 0.25f;   // wide net in front
    }

    static float punchedAt = -100f;

    static bool loggedBlood;

    public static void Bleed(float amount, Vector3 at, int by)
    {
        if (!Room.Shared || amount <= 0f) return;
        // amounts add up until the next send, but only the latest spot is kept.
        bledAmount += amount; bledWhere = at;
        // the last one names who caused it
        if (by != 0) bledBy = by;
    }
    static float bledAmount, bledAt = -100f;
    static Vector3 bledWhere;
    static int bledBy;

    // what this player bled, at most ten times a second
    static void SendBlood()
    {
        // at most once every 0.1 s. The amount keeps adding up in between.
        if (bledAmount <= 0f || Time.unscaledTime - bledAt < 0.1f) return;
        bledAt = Time.unscaledTime;
        // taken and reset before the room check, so blood shed with no shared room is dropped.
        float a = bledAmount; var p = bledWhere; int by = bledBy; bledAmount = 0f; bledBy = 0;
        if (!Room.Shared) return;
        KillNet.Send(BledMessage, KillNet.ToRoom, w => { w.Write(a); Write(w, p); w.Write(by); }, 0);
    }

    public static void HandleBled(int from, System.IO.BinaryReader r)
    {
        float amount = r.ReadSingle();
        var at = Read(r);
        int by = r.ReadInt32();
        // blood from our own hit is skipped, since our hit here already spilled it.
        if (by != 0 && by == Room.MyId) return;   // our own hit already spilled the blood here
        // with no visible target for that player the blood goes at the sent spot, in no gore zone.
        if (!targets.TryGetValue(from, out var t) || t.Root == null || !t.Root.activeInHierarchy)
        {
            try { Spill(at, amount, null); } catch (System.Exception e) { Plugin.Log.LogWarning($"PvP: couldn't spill player {from}'s blood ({e.Message})"); }
            return;
        }
        at = t.Body.position;   // their target's body beats the recorded spot
        try { Spill(at, amount, t.Eid); } catch (System.Exception e) { Plugin.Log.LogWarning($"PvP: couldn't spill player {from}'s blood ({e.Message})"); }
    }

    // someone else's blood, replayed on this machine: a few splashes out of the bloodsplatter pool
    static void Spill(Vector3 at, float amount, EnemyIdentifier eid)
    {
        var bs = MonoSingleton.GetInstance(typeof(BloodsplatterManager)) as BloodsplatterManager;
        if (bs == null) return;
        // 30 or more makes three splashes, 12 to 29 two, less one; 10 and up use limb gore.
        int count = amount >= 30f ? 3 : amount >= 12f ? 2 : 1;
        for (int i = 0; i < count; i++)
        {
            var go = bs.GetGore(amount >= 10f ? GoreType.Limb : GoreType.Small, false, false, false, eid, false);
            if (go == null) continue;
            // each splash lands within 0.4 of the spot.
            go.transform.position = at + Random.insideUnitSphere * 0.4f;
            // in the target's gore zone, so cleanup takes it with the rest
            if (eid != null) { var zone = eid.GetGoreZone(); if (zone != null && zone.goreZone != null) go.transform.SetParent(zone.goreZone, true); }
            var bloodSplat = go.GetComponent<Bloodsplatter>();
            if (bloodSplat != null) bloodSplat.GetReady();
        }
        if (!loggedBlood) { loggedBlood = true; Plugin.Log.LogInfo($"PvP: another player bled here ({amount:0} damage)"); }
    }

    static void Write(System.IO.BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    static Vector3 Read(System.IO.BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
