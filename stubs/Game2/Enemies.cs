// Stand-in for the game's enemy classes (the host is not on this machine): only what the plugin uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using UnityEngine.AI;

public enum MPAttack { Combo, Boxing }

public class MinosPrime : MonoBehaviour
{
    public Transform aimingBone;

    EnemyIdentifier eid;
    Animator anim;
    Rigidbody rb;
    NavMeshAgent nma;
    GroundCheckEnemy gce;
    SwingCheck2 sc;
    bool activated = true;
    bool inAction;
    bool swinging;
    bool jumping;
    bool tracking;
    bool fullTracking;
    bool hasRiderKicked;
    int downSwingAmount;
    int attackAmount;
    float cooldown;
    float originalHp;
    float actionLeft;
    Vector3 playerPos;
    MPAttack previousCombo = MPAttack.Boxing;
    MPAttack lastAttack;

    void Awake()
    {
        eid = GetComponent<EnemyIdentifier>();
        anim = GetComponentInChildren<Animator>(true);
        rb = GetComponent<Rigidbody>();
        nma = GetComponent<NavMeshAgent>();
        gce = GetComponentInChildren<GroundCheckEnemy>(true);
        sc = GetComponentInChildren<SwingCheck2>(true);
        if (eid != null) originalHp = eid.health;
    }

    bool Grounded => gce == null || gce.onGround;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (!activated || (eid != null && eid.dead)) return;
        float dt = Time.deltaTime;
        CustomPhysics();
        if (eid != null && eid.target != null) playerPos = eid.target.position;
        if (tracking)
        {
            var to = playerPos - transform.position;
            if (!fullTracking) to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to.normalized);
        }
        if (inAction)
        {
            actionLeft -= dt;
            if (actionLeft <= 0f) { DamageStop(); StopAction(); }
            return;
        }
        if (cooldown > 0f) { cooldown = Mathf.Max(0f, cooldown - dt); return; }
        if (eid == null || eid.target == null) return;
        if (Grounded) PickGroundedAttack();
        else PickAirAttack();
    }

    void CustomPhysics()
    {
        if (rb == null || rb.isKinematic) return;
        if (Grounded)
        {
            jumping = false;
            hasRiderKicked = false;
            downSwingAmount = 0;
            return;
        }
        var v = rb.velocity;
        rb.velocity = new Vector3(v.x, Mathf.Max(v.y - 60f * Time.deltaTime, -100f), v.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PickGroundedAttack()
    {
        attackAmount++;
        switch (attackAmount % 4)
        {
            case 0: ProjectilePunch(); break;
            case 1: Combo(); break;
            case 2: Dropkick(); break;
            default: Uppercut(); break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PickAirAttack()
    {
        attackAmount++;
        if (!hasRiderKicked) RiderKick();
        else if (downSwingAmount < 2) DownSwing();
        else DropAttack();
    }

    void Begin(string state, float length)
    {
        inAction = true;
        swinging = true;
        tracking = true;
        fullTracking = false;
        actionLeft = length;
        if (sc != null) sc.damaging = true;
        if (anim != null) anim.Play(state, 0, 0f);
    }

    void Combo()
    {
        if (previousCombo == MPAttack.Combo) { Boxing(); return; }
        Begin("Combo", 1.5f);
        previousCombo = lastAttack = MPAttack.Combo;
    }

    void Boxing()
    {
        Begin("Boxing", 1.5f);
        previousCombo = lastAttack = MPAttack.Boxing;
    }

    void Dropkick() => Begin("Dropkick", 1f);

    void Uppercut()
    {
        Begin("Uppercut", 1f);
        if (rb != null) rb.velocity = new Vector3(rb.velocity.x, 50f, rb.velocity.z);
    }

    void ProjectilePunch() => Begin("ProjectilePunch", 1f);

    void Jump()
    {
        jumping = true;
        if (anim != null) anim.Play("Jump", 0, 0f);
        if (rb != null) rb.velocity = new Vector3(rb.velocity.x, 50f, rb.velocity.z);
    }

    void RiderKick()
    {
        hasRiderKicked = true;
        Begin("RiderKick", 1f);
        var origin = aimingBone != null ? aimingBone.position : transform.position;
        AirRaycastAttack(playerPos - origin);
    }

    void DropAttack()
    {
        Begin("DropAttack", 1f);
        AirRaycastAttack(Vector3.down);
    }

    void DownSwing()
    {
        downSwingAmount++;
        Begin("DownSwing", 1f);
        if (rb != null) rb.isKinematic = true;
    }

    void TeleportOnGround()
    {
        var away = transform.position - playerPos;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f) away = -transform.forward;
        transform.position = new Vector3(playerPos.x, transform.position.y, playerPos.z) + away.normalized * 10f;
    }

    void TeleportAnywhere() => transform.position = playerPos + Vector3.up * 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AirRaycastAttack(Vector3 direction)
    {
        if (direction.sqrMagnitude < 0.0001f) return;
        var d = direction.normalized;
        var flat = new Vector3(d.x, 0f, d.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized);
        if (rb != null) { rb.isKinematic = false; rb.velocity = d * 100f; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAction()
    {
        inAction = false;
        swinging = false;
        tracking = false;
        fullTracking = false;
        actionLeft = 0f;
        cooldown = Mathf.Max(cooldown, 0.5f);
        if (rb != null && !Grounded) rb.isKinematic = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageStop()
    {
        swinging = false;
        if (sc != null) sc.damaging = false;
    }

    public void StopTracking()
    {
        tracking = false;
        fullTracking = false;
    }
}

public class SwingCheck2 : MonoBehaviour
{
    public bool damaging;
    public EnemyIdentifier eid;
    int damage = 30;

    void OnTriggerEnter(Collider other) => CheckCollision(other);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CheckCollision(Collider other)
    {
        if (!damaging || other == null) return;
        var nm = other.GetComponentInParent<NewMovement>();
        if (nm != null) { nm.GetHurt(damage, true); damaging = false; }
    }
}

public class Projectile : MonoBehaviour
{
    public float speed = 100f;
    public EnemyType safeEnemyType;
    int damage = 25;

    void Update() => transform.position += transform.forward * speed * Time.deltaTime;

    void OnTriggerEnter(Collider other) => Collided(other);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Collided(Collider other)
    {
        if (other == null) return;
        var nm = other.GetComponentInParent<NewMovement>();
        if (nm != null) nm.GetHurt(damage, true);
        else
        {
            var hit = other.GetComponentInParent<EnemyIdentifier>();
            if (hit != null && hit.enemyType == safeEnemyType) return;
        }
        Destroy(gameObject);
    }
}

public class PhysicalShockwave : MonoBehaviour
{
    public EnemyType enemyType;
    int damage = 25;

    void OnTriggerEnter(Collider other) => CheckCollision(other);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CheckCollision(Collider other)
    {
        if (other == null) return;
        var nm = other.GetComponentInParent<NewMovement>();
        if (nm != null) nm.GetHurt(damage, true);
    }
}

/// <summary>
/// The game's V2 is an enemy that moves and fights; here it keeps only these fields and has no
/// behaviour at all.
/// </summary>
public class V2 : MonoBehaviour
{
    public SkinnedMeshRenderer smr;
    public GameObject[] weapons;
    public Transform[] aimAtTarget;
    public GameObject slideEffect;
    public GameObject dodgeEffect;
    public GameObject jumpSound;
    public GameObject dashJumpSound;
}

namespace ULTRAKILL.Enemy
{
    public enum TargetType { Enemy }

    public struct TargetData
    {
        public Vector3 position;
        public Vector3 realPosition;
        public Vector3 headPosition;
        public Vector3 realHeadPosition;
        public Quaternion rotation;
        public Vector3 velocity;
    }

    public class TargetTracker
    {
        readonly List<ITarget> targets = new List<ITarget>();

        public void RegisterTarget(ITarget target, CancellationToken token)
        {
            if (target == null || token.IsCancellationRequested || targets.Contains(target)) return;
            targets.Add(target);
            token.Register(() => targets.Remove(target));
        }
    }
}

namespace ULTRAKILL.Portal
{
    using ULTRAKILL.Enemy;

    public class PortalManagerV2 : MonoSingleton<PortalManagerV2>
    {
        public TargetTracker TargetTracker { get; } = new TargetTracker();
    }
}
