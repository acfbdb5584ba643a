// Stand-in for the game's player, weapons and input (the host is not on this machine): only what the plugin uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

/// <summary>
/// Models the camera, weapons, fists and input with simple local rules. Camera shake drops by 3 per
/// unscaled second, offsets the camera by 0.1 times the amount and snaps back at zero, and pitch is
/// clamped to ±90 degrees. SwitchWeapon takes a slot counted from 1 and wraps the variation, so −1
/// with three variations picks 2; ForceWeapon then searches every slot to set both indices.
/// InputActionState records a press time at most once per frame, and HoldTime is measured from it.
/// RegisterState keeps one GameState per key, replacing any earlier one.
/// </summary>
public class CameraController : MonoSingleton<CameraController>
{
    public Camera cam;
    public bool activated = true;
    public float rotationX;
    public float rotationY;
    public Vector3 defaultPos;
    public float cameraShaking;

    protected override void Awake()
    {
        base.Awake();
        if (cam == null) cam = GetComponent<Camera>();
        defaultPos = transform.localPosition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (cameraShaking > 0f)
        {
            cameraShaking = Mathf.Max(0f, cameraShaking - Time.unscaledDeltaTime * 3f);
            transform.localPosition = defaultPos + Random.insideUnitSphere * (cameraShaking * 0.1f);
            if (cameraShaking <= 0f) transform.localPosition = defaultPos;
        }
        if (activated) ApplyRotations(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CameraShake(float shakeAmount)
    {
        if (shakeAmount > cameraShaking) cameraShaking = shakeAmount;
    }

    public void StopShake()
    {
        cameraShaking = 0f;
        transform.localPosition = defaultPos;
    }

    public void ResetCamera(float degreesY, float degreesX = 0f)
    {
        rotationY = degreesY;
        rotationX = degreesX;
    }

    public void ApplyRotations(bool onlyCamera)
    {
        rotationX = Mathf.Clamp(rotationX, -90f, 90f);
        transform.localRotation = Quaternion.AngleAxis(-rotationX, Vector3.right);
        if (!onlyCamera && transform.parent != null) transform.parent.rotation = Quaternion.Euler(0f, rotationY, 0f);
    }
}

public enum HookState { Ready, Pulling }

public class HookArm : MonoSingleton<HookArm>
{
    public HookState state;
}

public class GroundCheck : MonoBehaviour
{
    public bool onGround;
    public bool heavyFall;
    readonly HashSet<Collider> touching = new HashSet<Collider>();

    void OnTriggerEnter(Collider other) { if (other != null && !other.isTrigger) touching.Add(other); }

    void OnTriggerExit(Collider other) { touching.Remove(other); }

    void Update() => UpdateState();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateState()
    {
        touching.RemoveWhere(c => c == null || !c.enabled);
        onGround = touching.Count > 0;
        if (onGround) heavyFall = false;
    }
}

public class GunControl : MonoSingleton<GunControl>
{
    public bool activated = true;
    public List<List<GameObject>> slots = new List<List<GameObject>>();
    public int currentSlotIndex;
    public int currentVariationIndex;
    public GameObject currentWeapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (currentWeapon != null && currentWeapon.activeSelf != activated) currentWeapon.SetActive(activated);
    }

    public void SwitchWeapon(int targetSlotIndex, int? targetVariationIndex = null, bool useRetainedVariation = false, bool cycleSlot = false, bool cycleVariation = false)
    {
        int slot = targetSlotIndex - 1;
        if (slot < 0 || slot >= slots.Count || slots[slot] == null || slots[slot].Count == 0) return;
        int at = targetVariationIndex ?? 0;
        if (cycleVariation && slot == currentSlotIndex - 1) at = currentVariationIndex + 1;
        at = ((at % slots[slot].Count) + slots[slot].Count) % slots[slot].Count;
        currentSlotIndex = targetSlotIndex;
        currentVariationIndex = at;
        ForceWeapon(slots[slot][at], true);
    }

    public void ForceWeapon(GameObject weapon, bool setActive = true)
    {
        if (weapon == null) return;
        if (currentWeapon != null && currentWeapon != weapon) currentWeapon.SetActive(false);
        currentWeapon = weapon;
        for (int s = 0; s < slots.Count; s++)
        {
            int at = slots[s] != null ? slots[s].IndexOf(weapon) : -1;
            if (at >= 0) { currentSlotIndex = s + 1; currentVariationIndex = at; }
        }
        if (setActive) weapon.SetActive(true);
    }
}

public class FistControl : MonoSingleton<FistControl>
{
    public bool activated = true;
    public GameObject currentArmObject;
    public Punch currentPunch;
    public ItemIdentifier heldObject;
    int currentVarNum;
    List<GameObject> spawnedArms = new List<GameObject>();

    public void ForceArm(int varNum, bool animation = false)
    {
        if (spawnedArms.Count == 0) return;
        currentVarNum = Mathf.Clamp(varNum, 0, spawnedArms.Count - 1);
        for (int i = 0; i < spawnedArms.Count; i++)
            if (spawnedArms[i] != null) spawnedArms[i].SetActive(activated && i == currentVarNum);
        currentArmObject = spawnedArms[currentVarNum];
        currentPunch = currentArmObject != null ? currentArmObject.GetComponent<Punch>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NoFist()
    {
        activated = false;
        if (currentArmObject != null) currentArmObject.SetActive(false);
    }

    public void YesFist()
    {
        activated = true;
        if (currentArmObject != null) currentArmObject.SetActive(true);
    }
}

public class DualWield : MonoBehaviour { }

public class Chainsaw : MonoBehaviour { }

public class GunSetter : MonoSingleton<GunSetter>
{
    public AssetReference[] revolverPierce, revolverRicochet, revolverTwirl;
    public AssetReference[] shotgunGrenade, shotgunPump, shotgunRed;
    public AssetReference[] nailMagnet, nailOverheat, nailRed;
    public AssetReference[] railCannon, railHarpoon, railMalicious;
    public AssetReference[] rocketBlue, rocketGreen, rocketRed;
}

public class GunColorPreset
{
    public Color color1, color2, color3;
}

public class GunColorController : MonoSingleton<GunColorController>
{
    public bool[] hasUnlockedColors = new bool[5];
    public int[] presets = new int[5];
    public int[] altPresets = new int[5];
    public GunColorPreset[] currentColors = new GunColorPreset[5];
    public GunColorPreset[] currentAltColors = new GunColorPreset[5];
}

public class GunColorGetter : MonoBehaviour
{
    public Material[] defaultMaterials;
    public Material[] coloredMaterials;
    public int weaponNumber;
    public bool altVersion;
}

public class InputActionState
{
    public InputAction Action;
    int sampledFrame = -1;
    int performedFrame = -1;
    float performedTime;

    public InputActionState(InputAction action) { Action = action; }

    void Sample()
    {
        if (Time.frameCount == sampledFrame) return;
        sampledFrame = Time.frameCount;
        if (Action != null && Action.WasPressedThisFrame()) { performedFrame = Time.frameCount; performedTime = Time.time; }
    }

    public bool IsPressed { [MethodImpl(MethodImplOptions.NoInlining)] get => Action != null && Action.IsPressed(); }
    public bool WasPerformedThisFrame { [MethodImpl(MethodImplOptions.NoInlining)] get => Action != null && Action.WasPressedThisFrame(); }
    public bool WasCanceledThisFrame { [MethodImpl(MethodImplOptions.NoInlining)] get => Action != null && Action.WasReleasedThisFrame(); }
    public float HoldTime { [MethodImpl(MethodImplOptions.NoInlining)] get { Sample(); return IsPressed ? Time.time - performedTime : 0f; } }
    public float PerformedTime { [MethodImpl(MethodImplOptions.NoInlining)] get { Sample(); return performedTime; } }
    public int PerformedFrame { [MethodImpl(MethodImplOptions.NoInlining)] get { Sample(); return performedFrame; } }

    public T ReadValue<T>() where T : struct => Action != null ? Action.ReadValue<T>() : default;
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource;
}

public enum ItemType { None, Skull, Skull2, Torch }

public class ItemIdentifier : MonoBehaviour
{
    public ItemType itemType;
    public bool pickedUp;
    public bool infiniteSource;
    public bool reverseTransformSettings;
    public Vector3 putDownPosition;
    public Vector3 putDownRotation;
    public Vector3 putDownScale = Vector3.one;
}

public class ItemPlaceZone : MonoBehaviour
{
    internal bool filled;

    public void CheckItem()
    {
        filled = GetComponentInChildren<ItemIdentifier>() != null;
    }
}

public class CheatsController : MonoSingleton<CheatsController>
{
    public bool cheatsEnabled;
}

public class CheatsManager : MonoSingleton<CheatsManager>
{
    internal int bindsHandled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleCheatBind()
    {
        var cheats = MonoSingleton<CheatsController>.Instance;
        if (cheats != null && cheats.cheatsEnabled) bindsHandled++;
    }

    void Update() => HandleCheatBind();
}

public enum HudColorType { railcannonFull, railcannonCharging }

public class ColorBlindSettings : MonoSingleton<ColorBlindSettings>
{
    public Color healthBarColor = Color.red;
    public Color[] variationColors = { new Color(0.3f, 0.6f, 1f), new Color(0.3f, 1f, 0.3f), new Color(1f, 0.25f, 0.25f) };
    internal Color railcannonFullColor = new Color(0.25f, 0.85f, 1f);
    internal Color railcannonChargingColor = new Color(1f, 0.5f, 0.1f);

    public Color GetHudColor(HudColorType hct)
        => hct == HudColorType.railcannonFull ? railcannonFullColor : railcannonChargingColor;
}

public class HudController : MonoBehaviour
{
    public bool altHud;
    public bool colorless;
    public GameObject gunCanvas;
    GameObject altHudObj;

    public void CheckSituation()
    {
        if (gunCanvas != null)
        {
            var canvas = gunCanvas.GetComponent<Canvas>();
            if (canvas != null) canvas.enabled = !altHud;
        }
        if (altHudObj != null) altHudObj.SetActive(altHud);
    }
}

public enum LockMode { None, Lock }

public class GameState
{
    internal string key;
    public LockMode playerInputLock;
    public LockMode cameraInputLock;
    public int priority;

    public GameState(string key) { this.key = key; }
}

public class GameStateManager
{
    public static GameStateManager Instance { get; } = new GameStateManager();
    readonly List<GameState> states = new List<GameState>();

    public void RegisterState(GameState newState)
    {
        states.RemoveAll(s => s.key == newState.key);
        states.Add(newState);
    }

    public void PopState(string stateKey) => states.RemoveAll(s => s.key == stateKey);
}

public class DeathSequence : MonoBehaviour
{
    public void EndSequence()
    {
        gameObject.SetActive(false);
        var stats = MonoSingleton<StatsManager>.Instance;
        if (stats != null) stats.Restart();
    }
}
