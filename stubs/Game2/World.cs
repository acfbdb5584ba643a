// Stand-in for the game's level and scene classes (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public static class SceneHelper
{
    static bool hooked;

    public static string CurrentScene { get { Hook(); return SceneManager.GetActiveScene().name; } }

    public static string PendingScene { get; private set; }

    static void Hook()
    {
        if (hooked) return;
        hooked = true;
        SceneManager.sceneLoaded += (scene, mode) => PendingScene = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadScene(string sceneName, bool noBlocker = false)
    {
        if (string.IsNullOrEmpty(sceneName)) return;
        Hook();
        PendingScene = sceneName;
        SceneManager.LoadSceneAsync(sceneName);
    }
}

[Serializable]
public class UltrakillEvent
{
    public GameObject[] toActivateObjects;
    public UnityEvent onActivate;

    public void Invoke()
    {
        if (toActivateObjects != null)
            foreach (var g in toActivateObjects) if (g != null) g.SetActive(true);
        onActivate?.Invoke();
    }
}

public class ObjectActivator : MonoBehaviour
{
    public bool activated;
    public UltrakillEvent events = new UltrakillEvent();

    void OnTriggerEnter(Collider other)
    {
        if (other != null && other.GetComponentInParent<NewMovement>() != null) Activate(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate(bool again = false)
    {
        if (activated && !again) return;
        activated = true;
        events?.Invoke();
    }
}

public class ObjectActivateInSequence : MonoBehaviour
{
    public GameObject[] objectsToActivate;
    float delay = 0.1f;
    int next;
    float wait;

    void OnEnable()
    {
        next = 0;
        wait = delay;
    }

    void Update()
    {
        if (objectsToActivate == null || next >= objectsToActivate.Length) return;
        wait -= Time.unscaledDeltaTime;
        if (wait > 0f) return;
        wait = delay;
        var g = objectsToActivate[next++];
        if (g != null) g.SetActive(true);
    }
}

public class OutdoorsZone : MonoBehaviour { }

public class WebButton : MonoBehaviour
{
    public string url;
}

public class TramControl : MonoBehaviour
{
    public int currentSpeedStep;
    int maxSpeedStep = 3;
    int minSpeedStep = -3;
    float speedPerStep = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpeedUp()
    {
        if (currentSpeedStep < maxSpeedStep) currentSpeedStep++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpeedDown()
    {
        if (currentSpeedStep > minSpeedStep) currentSpeedStep--;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (currentSpeedStep == 0) return;
        transform.position += transform.forward * (currentSpeedStep * speedPerStep * Time.deltaTime);
    }
}

public class StainVoxelManager : MonoSingleton<StainVoxelManager>
{
    readonly List<Vector3> stains = new List<Vector3>();
    readonly List<Vector3> burning = new List<Vector3>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryIgniteAt(Vector3 worldPosition, int checkSize = 3)
    {
        bool lit = false;
        for (int i = stains.Count - 1; i >= 0; i--)
        {
            if ((stains[i] - worldPosition).sqrMagnitude > checkSize * checkSize) continue;
            burning.Add(stains[i]);
            stains.RemoveAt(i);
            lit = true;
        }
        return lit;
    }
}

public class StaticSceneOptimizer : MonoSingleton<StaticSceneOptimizer>
{
    public Light[] globalLights;
}

public class UnderwaterController : MonoSingleton<UnderwaterController>
{
    public bool inWater;
}

public class TimeController : MonoSingleton<TimeController>
{
    public float timeScaleModifier = 1f;
    float timeScale = 1f;

    public void RestoreTime() => Time.timeScale = timeScale * timeScaleModifier;
}

public class PostProcessV2_Handler : MonoSingleton<PostProcessV2_Handler>
{
    public Camera mainCam;
    public RenderTexture mainTex;
    public RenderTexture depthBuffer;
}
