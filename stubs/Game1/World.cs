// Stand-in for the game's level objects (the host is not on this machine): only what the plugin uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;

/// <summary>
/// Gives level objects small one-shot or per-frame behaviour. The Environment mask is layers 8 and
/// 24, and every other value gives 0. Arenas, breakables, glass and switches act only once, and
/// Elevator moves toward its chosen stop at 10 units per second. Flammable heat drops by one per
/// second and the object stays in its enemy's burners list while it burns. Explosion grows from
/// zero at speed × maxSize per second and hits each enemy once for damage/10 × multiplier, so 50
/// gives 5. OnRespawn moves the player, then replaces newRooms with fresh clones of defaultRooms.
/// </summary>
public enum LMD { Environment }

public static class LayerMaskDefaults
{
    public static int Get(LMD lmd) => lmd == LMD.Environment ? (1 << 8) | (1 << 24) : 0;
}

public class DefaultReferenceManager : MonoSingleton<DefaultReferenceManager>
{
    public GameObject superExplosion;
}

public class Door : MonoBehaviour
{
    public bool locked;
    internal bool open;

    internal void Lock() { locked = true; open = false; }
}

public class DoorController : MonoBehaviour
{
    public int type;
    bool enemyIn;
    List<EnemyIdentifier> doorUsers = new List<EnemyIdentifier>();

    void Update()
    {
        doorUsers.RemoveAll(e => e == null || e.dead);
        var door = GetComponentInParent<Door>();
        if (door != null && !door.locked) door.open = enemyIn || doorUsers.Count > 0;
    }
}

public class ActivateArena : MonoBehaviour
{
    public bool activated;
    public Door[] doors = new Door[0];

    void OnTriggerEnter(Collider other)
    {
        if (other != null && other.CompareTag("Player")) Activate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate()
    {
        if (activated) return;
        activated = true;
        foreach (var door in doors) if (door != null) door.Lock();
    }
}

public class ActivateNextWave : MonoBehaviour
{
    public bool activated;
    public int deadEnemies;
    public int enemyCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (!activated && enemyCount > 0 && deadEnemies >= enemyCount) activated = true;
    }
}

public class Breakable : MonoBehaviour
{
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float multiplier = 1f)
    {
        if (broken) return;
        broken = true;
        gameObject.SetActive(false);
    }
}

public class Glass : MonoBehaviour
{
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shatter()
    {
        if (broken) return;
        broken = true;
        foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
    }
}

public class Elevator : MonoBehaviour
{
    public Transform[] stops = new Transform[0];
    public int targetStop;
    internal float speed = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveToFloor(int target)
    {
        if (stops == null || target < 0 || target >= stops.Length) return;
        targetStop = target;
    }

    void FixedUpdate()
    {
        if (stops == null || targetStop < 0 || targetStop >= stops.Length || stops[targetStop] == null) return;
        transform.position = Vector3.MoveTowards(transform.position, stops[targetStop].position, speed * Time.fixedDeltaTime);
    }
}

public class HookPoint : MonoBehaviour
{
    public bool active = true;
    public UnityEvent<string> onHook = new UnityEvent<string>();
    public UnityEvent<string> onUnhook = new UnityEvent<string>();
    public UnityEvent<string> onReach = new UnityEvent<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hooked() => onHook?.Invoke("");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unhooked() => onUnhook?.Invoke("");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reached(Vector3 position) => onReach?.Invoke("");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchPulled()
    {
        if (!active) return;
        active = false;
    }
}

public class LimboSwitch : MonoBehaviour
{
    public bool beenPressed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pressed()
    {
        if (beenPressed) return;
        beenPressed = true;
    }
}

public class Flammable : MonoBehaviour
{
    public bool burning;
    public bool secondary;
    public float heat;
    bool enemy;
    EnemyIdentifierIdentifier eidid;

    void Awake()
    {
        eidid = GetComponent<EnemyIdentifierIdentifier>();
        enemy = eidid != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Burn(float newHeat, bool noInstaDamage = false)
    {
        if (newHeat > heat) heat = newHeat;
        burning = heat > 0f;
        var eid = enemy && eidid != null ? eidid.eid : null;
        if (burning && eid != null && eid.burners != null && !eid.burners.Contains(this)) eid.burners.Add(this);
    }

    void Update()
    {
        if (!burning) return;
        heat -= Time.deltaTime;
        if (heat > 0f) return;
        heat = 0f;
        burning = false;
        var eid = enemy && eidid != null ? eidid.eid : null;
        if (eid != null && eid.burners != null) eid.burners.Remove(this);
    }
}

public class Explosion : MonoBehaviour
{
    public bool enemy;
    public bool harmless;
    public int damage = 50;
    public float enemyDamageMultiplier = 1f;
    public float maxSize = 10f;
    public float speed = 1f;
    public GameObject sourceWeapon;
    public Vector3? playerProjectileForceDirection;
    readonly HashSet<EnemyIdentifier> hit = new HashSet<EnemyIdentifier>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        hit.Clear();
        transform.localScale = Vector3.zero;
    }

    void Update()
    {
        float size = transform.localScale.x + speed * maxSize * Time.deltaTime;
        if (size >= maxSize) { Destroy(gameObject); return; }
        transform.localScale = Vector3.one * size;
    }

    void OnTriggerEnter(Collider other) => Collide(other);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Collide(Collider other)
    {
        if (harmless || other == null) return;
        var part = other.GetComponent<EnemyIdentifierIdentifier>();
        var eid = part != null ? part.eid : other.GetComponentInParent<EnemyIdentifier>();
        if (eid == null || eid.dead || !hit.Add(eid)) return;
        Vector3 away = (other.transform.position - transform.position).normalized;
        eid.DeliverDamage(other.gameObject, away * 50000f, other.transform.position, damage / 10f * enemyDamageMultiplier, false, 0f, sourceWeapon, false, true);
    }
}

public class Grenade : MonoBehaviour
{
    public bool enemy;
    public GameObject sourceWeapon;
    float born;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { born = Time.time; }
}

public class Cannonball : MonoBehaviour
{
    public GameObject sourceWeapon;
    float born;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { born = Time.time; }
}

public class Coin : MonoBehaviour
{
    public GameObject sourceWeapon;
    float born;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { born = Time.time; }
}

public class Harpoon : MonoBehaviour
{
    public GameObject sourceWeapon;
    float born;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { born = Time.time; }
}

public class BrushBlock : SpawnableInstance
{
    public SavedBlock SaveBrushBlock() => new SavedBlock
    {
        ObjectIdentifier = sourceObject != null ? sourceObject.identifier : null,
        Position = new SavedVector3(transform.position),
        Rotation = new SavedQuaternion(transform.rotation),
        Scale = new SavedVector3(Vector3.one),
        BlockSize = new SavedVector3(transform.localScale),
    };
}

public enum BeamType { Revolver, Railcannon }

public class CheckPoint : MonoBehaviour
{
    internal bool activated;
    public List<GameObject> defaultRooms = new List<GameObject>();
    public List<GameObject> newRooms = new List<GameObject>();
    public GameObject toActivate;
    public UnityEvent onRestart;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        defaultRooms?.RemoveAll(r => r == null);
        newRooms?.RemoveAll(r => r == null);
    }

    void OnTriggerEnter(Collider other)
    {
        if (!activated && other != null && other.CompareTag("Player")) ActivateCheckPoint();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateCheckPoint()
    {
        activated = true;
        var stats = MonoSingleton<StatsManager>.Instance;
        if (stats != null) stats.currentCheckPoint = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRespawn()
    {
        var nm = MonoSingleton<NewMovement>.Instance;
        if (nm != null) nm.transform.position = transform.position;
        if (nm != null && nm.rb != null) nm.rb.velocity = Vector3.zero;
        if (newRooms != null)
            foreach (var room in newRooms) if (room != null) Destroy(room);
        var made = new List<GameObject>();
        if (defaultRooms != null)
            foreach (var room in defaultRooms)
            {
                if (room == null) continue;
                var copy = Instantiate(room, room.transform.parent);
                copy.SetActive(true);
                made.Add(copy);
            }
        newRooms = made;
        if (toActivate != null) toActivate.SetActive(true);
        onRestart?.Invoke();
    }
}

public class CutsceneSkip : MonoBehaviour
{
    public float addToTimer;
    public UnityEvent<string> onSkip = new UnityEvent<string>();
    bool waitingForInput;
    float timeLeft;
    bool printLengthOfCutscene;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { timeLeft = addToTimer; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable()
    {
        waitingForInput = true;
        timeLeft = addToTimer;
        ShowText(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (!waitingForInput) return;
        timeLeft = Mathf.Max(0f, timeLeft - Time.deltaTime);
        var input = MonoSingleton<InputManager>.Instance;
        if (input == null || input.InputSource == null || input.InputSource.Pause == null || !input.InputSource.Pause.WasPerformedThisFrame) return;
        waitingForInput = false;
        if (printLengthOfCutscene) Debug.Log("cutscene skipped with " + timeLeft + " s left");
        onSkip?.Invoke("");
        ShowText(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDisable()
    {
        waitingForInput = false;
        ShowText(false);
    }

    static void ShowText(bool on)
    {
        var text = MonoSingleton<CutsceneSkipText>.Instance;
        if (text == null) return;
        if (on) text.Show(); else text.Hide();
    }
}

public class CutsceneSkipText : MonoSingleton<CutsceneSkipText>
{
    public void Show() => SetShown(true);

    public void Hide() => SetShown(false);

    void SetShown(bool on)
    {
        var text = GetComponent<TMPro.TMP_Text>();
        if (text != null) text.enabled = on;
    }
}

public static class AssetHelper
{
    public static GameObject LoadPrefab(AssetReference reference)
        => reference == null ? null : Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey).WaitForCompletion();
}
