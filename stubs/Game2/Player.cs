// Stand-in for the game's player classes (the host is not on this machine): only what the plugin uses.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class NewMovement : MonoSingleton<NewMovement>
{
    public int hp = 100;
    public float antiHp;
    public bool dead;
    public bool activated = true;
    public bool endlessMode;
    public Rigidbody rb;
    public CameraController cc;
    public GroundCheck gc;
    public Collider playerCollider;
    public DeathSequence deathSequence;
    public bool boost;
    public float boostCharge = 300f;
    public bool sliding;
    public bool walking;
    public float slamForce;
    public float windState;
    public GameObject dodgeParticle;
    public AudioClip dodgeSound;
    public GameObject fallParticle;

    float slideSafety;
    GameObject currentSlideParticle;
    GameObject slideScrape;
    AudioSource aud;

    protected override void Awake()
    {
        base.Awake();
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (playerCollider == null) playerCollider = GetComponent<Collider>();
        if (gc == null) gc = GetComponentInChildren<GroundCheck>(true);
        if (cc == null) cc = GetComponentInChildren<CameraController>(true);
        if (aud == null) aud = GetComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (dead || !activated) return;
        float dt = Time.deltaTime;
        boostCharge = Mathf.Min(300f, boostCharge + 70f * dt);
        windState = Mathf.Max(0f, windState - dt);
        if (slideSafety > 0f) slideSafety = Mathf.Max(0f, slideSafety - dt);
        if (boost && windState <= 0f) boost = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier = 1f, bool explosion = false,
        bool instablack = false, float hardDamageMultiplier = 0.35f, bool ignoreInvincibility = false)
    {
        if (dead || damage <= 0) return;
        if (invincible && !ignoreInvincibility && windState > 0f) return;
        hp -= damage;
        antiHp = Mathf.Min(99f, antiHp + (instablack ? damage : damage * hardDamageMultiplier));
        var stats = StatsManager.Instance;
        if (stats != null) stats.tookDamage = true;
        var style = StyleHUD.Instance;
        if (style != null && scoreLossMultiplier > 0f) style.RemovePoints(Mathf.RoundToInt(damage * scoreLossMultiplier));
        if (hp > 0) return;
        hp = 0;
        dead = true;
        activated = false;
        if (deathSequence != null) deathSequence.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHealth(int health, bool silent, bool fromExplosion = false, bool bloodsplatter = true)
    {
        if (dead) return;
        int cap = Mathf.Max(1, 100 - Mathf.RoundToInt(antiHp));
        hp = Mathf.Min(cap, hp + Mathf.Max(0, health));
    }

    public void Respawn()
    {
        dead = false;
        hp = 100;
        antiHp = 0f;
        boost = false;
        sliding = false;
        slamForce = 0f;
        boostCharge = 300f;
        if (rb != null) rb.velocity = Vector3.zero;
    }

    public void ActivatePlayer()
    {
        activated = true;
        if (rb != null) rb.isKinematic = false;
    }

    public void Parry(EnemyIdentifier eid = null, string customParryText = "")
    {
        hp = 100;
        antiHp = 0f;
        var style = StyleHUD.Instance;
        if (style != null) style.AddPoints(100, "ultrakill.parry", null, eid, -1, customParryText ?? "", "");
    }

    public void LandingImpact()
    {
        slamForce = 0f;
        if (gc != null) gc.heavyFall = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StartSlide()
    {
        if (sliding || dead) return;
        sliding = true;
        slideSafety = 1f;
    }

    public void StopSlide()
    {
        sliding = false;
        if (currentSlideParticle != null) Object.Destroy(currentSlideParticle);
        currentSlideParticle = null;
        DetachSlideScrape();
    }

    void DetachSlideScrape()
    {
        if (slideScrape == null) return;
        slideScrape.transform.SetParent(null, true);
        Object.Destroy(slideScrape, 2f);
        slideScrape = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void TryDash()
    {
        if (dead || boostCharge < 100f) return;
        boostCharge -= 100f;
        Dodge();
    }

    void Dodge()
    {
        boost = true;
        windState = 0.5f;
        if (sliding) StopSlide();
        if (aud != null && dodgeSound != null) { aud.clip = dodgeSound; aud.Play(); }
    }
}

public class PlayerAnimations : MonoSingleton<PlayerAnimations>
{
    Transform chest;
    Transform head;
    Transform rightArm;
    Transform leftArm;
    GameObject[] weapons;
    GameObject[] altweapons;
    float leftArmWeight;

    float shootSpeed;
    float punchSpeed;
    float landForce;
    bool airborne;
    int coinsTossed;
    float punchTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(float speed = 1f) => shootSpeed = speed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Punch(float speed = 1f)
    {
        punchSpeed = speed;
        punchTimer = 0.5f / Mathf.Max(0.1f, speed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CoinToss() => coinsTossed++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump() => airborne = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Land(float force = 1f)
    {
        airborne = false;
        landForce = force;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        punchTimer = Mathf.Max(0f, punchTimer - Time.deltaTime);
        leftArmWeight = Mathf.MoveTowards(leftArmWeight, punchTimer > 0f ? 1f : 0f, Time.deltaTime * 5f);
    }
}

public class Punch : MonoBehaviour
{
    public ItemIdentifier heldItem;
    public bool punching;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PunchStart()
    {
        punching = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceHold(ItemIdentifier itid)
    {
        if (itid == null) return;
        heldItem = itid;
        itid.pickedUp = true;
        itid.transform.SetParent(transform, false);
        itid.transform.localPosition = Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceHeldObject(ItemPlaceZone[] placeZones, Transform target)
    {
        if (heldItem == null || target == null) return;
        var item = heldItem;
        heldItem = null;
        item.pickedUp = false;
        item.transform.SetParent(target, true);
        item.transform.localPosition = item.putDownPosition;
        if (placeZones != null)
            foreach (var zone in placeZones) if (zone != null) zone.CheckItem();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParryProjectile(Projectile proj)
    {
        if (proj == null) return;
        proj.transform.rotation = transform.rotation;
        proj.speed = Mathf.Max(proj.speed, 1f) * 2f;
    }
}

public enum WeaponVariant { Blue, Green, Red, Gold }

public class WeaponDescriptor : ScriptableObject
{
    public string weaponName;
    public WeaponVariant variationColor;
}

public class WeaponIcon : MonoBehaviour
{
    public WeaponDescriptor weaponDescriptor;
}

public class WeaponIdentifier : MonoBehaviour
{
    public bool alternateVersion;
}

/// <summary>
/// These weapon classes are empty here, while the game's versions carry each weapon's firing code.
/// </summary>
public class Revolver : MonoBehaviour { }
public class Shotgun : MonoBehaviour { }
public class ShotgunHammer : MonoBehaviour { }
public class Nailgun : MonoBehaviour { }
public class Railcannon : MonoBehaviour { }
public class RocketLauncher : MonoBehaviour { }

public class RevolverBeam : MonoBehaviour
{
    public BeamType beamType;
    public GameObject sourceWeapon;
    public bool fake;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (fake) sourceWeapon = null;
    }
}

public class WeaponCharges : MonoSingleton<WeaponCharges>
{
    public float raicharge;

    void Update() => Charge(Time.deltaTime);

    public void Charge(float amount)
    {
        if (amount > 0f) raicharge = Mathf.Min(5f, raicharge + amount);
    }
}

public class RailcannonMeter : MonoSingleton<RailcannonMeter>
{
    public Image[] meters;
    public Image colorlessMeter;
    public GameObject[] altHudPanels;
}

public class PlayerInput
{
    public InputActionState Move = Make("Move");
    public InputActionState Jump = Make("Jump");
    public InputActionState Dodge = Make("Dodge");
    public InputActionState Slide = Make("Slide");
    public InputActionState Fire1 = Make("Fire1");
    public InputActionState Fire2 = Make("Fire2");
    public InputActionState Punch = Make("Punch");
    public InputActionState Hook = Make("Hook");
    public InputActionState Pause = Make("Pause");

    static InputActionState Make(string name) => new InputActionState(new InputAction(name));

    InputActionState[] All => new[] { Move, Jump, Dodge, Slide, Fire1, Fire2, Punch, Hook, Pause };

    public void Enable()
    {
        foreach (var s in All) s.Action?.Enable();
    }

    public void Disable()
    {
        foreach (var s in All) s.Action?.Disable();
    }
}
