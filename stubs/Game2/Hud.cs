// Stand-in for the game's HUD, stats and options classes (the host is not on this machine): only what the plugin uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class StyleRank
{
    public Sprite sprite;
    public float maxMeter = 1000f;
    public float drainSpeed = 1f;
}

public class StyleHUD : MonoSingleton<StyleHUD>
{
    public List<StyleRank> ranks = new List<StyleRank>();
    public int rankIndex;
    public Image rankImage;
    public bool forceMeterOn;
    public TMPro.TMP_Text styleItems;   // the latest bonuses, shown in the meter

    GameObject styleHud;
    Slider styleSlider;
    float rankScale = 1f;
    float currentMeter;
    Queue<string> hudItemsQueue = new Queue<string>();
    readonly Dictionary<string, string> idNameDict = new Dictionary<string, string>();

    public StyleRank currentRank
        => ranks != null && ranks.Count > 0 ? ranks[Mathf.Clamp(rankIndex, 0, ranks.Count - 1)] : null;

    public void RegisterStyleItem(string id, string name)
    {
        if (!string.IsNullOrEmpty(id)) idNameDict[id] = name ?? "";
    }

    public string GetLocalizedName(string id)
        => id != null && idNameDict.TryGetValue(id, out var name) ? name : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPoints(int points, string pointID, GameObject sourceWeapon = null, EnemyIdentifier eid = null,
        int count = -1, string prefix = "", string postfix = "")
    {
        if (points > 0)
        {
            var stats = StatsManager.Instance;
            if (stats != null) stats.stylePoints += points;
            currentMeter += points;
            while (currentRank != null && currentMeter >= currentRank.maxMeter)
            {
                if (rankIndex >= ranks.Count - 1) { currentMeter = currentRank.maxMeter; break; }
                currentMeter -= currentRank.maxMeter;
                rankIndex++;
            }
            rankScale = 1.2f;
        }
        string name = GetLocalizedName(pointID);
        if (name.Length > 0) hudItemsQueue.Enqueue((prefix ?? "") + name + (postfix ?? "") + (count >= 0 ? " x" + count : ""));
        ShowRank();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePoints(int points)
    {
        if (points <= 0) return;
        currentMeter -= points;
        Lower();
        ShowRank();
    }

    void Lower()
    {
        while (currentMeter < 0f)
        {
            if (rankIndex <= 0 || currentRank == null) { currentMeter = 0f; rankIndex = 0; break; }
            rankIndex--;
            currentMeter += currentRank.maxMeter;
        }
    }

    void ShowRank()
    {
        var rank = currentRank;
        if (rankImage != null && rank != null) rankImage.sprite = rank.sprite;
        if (styleSlider != null && rank != null) styleSlider.value = currentMeter / Mathf.Max(1f, rank.maxMeter);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var rank = currentRank;
        if (rank != null && (currentMeter > 0f || rankIndex > 0))
        {
            currentMeter -= Time.deltaTime * rank.drainSpeed * 15f;
            Lower();
        }
        rankScale = Mathf.MoveTowards(rankScale, 1f, Time.deltaTime);
        if (styleHud != null)
        {
            bool visible = forceMeterOn || rankIndex > 0 || currentMeter > 0f;
            if (styleHud.activeSelf != visible) styleHud.SetActive(visible);
        }
        while (hudItemsQueue.Count > 5) hudItemsQueue.Dequeue();
        if (styleItems != null) styleItems.text = string.Join("\n", hudItemsQueue);
        ShowRank();
    }
}

public class StatsManager : MonoSingleton<StatsManager>
{
    static readonly string[] Letters = { "D", "C", "B", "A", "S" };

    public float seconds;
    public int kills;
    public int stylePoints;
    public int restarts;
    public int secrets;
    public bool tookDamage;
    public bool majorUsed;
    public bool infoSent;
    public bool endlessMode;
    public GameObject crosshair;
    public GameObject[] secretObjects;
    public int[] timeRanks;
    public int[] killRanks;
    public int[] styleRanks;
    public CheckPoint currentCheckPoint;
    int rankScore;

    void Update()
    {
        if (!infoSent) seconds += Time.deltaTime;
    }

    public string GetRanks(int[] ranksToCheck, float value, bool reverse, bool addToRankScore = false)
    {
        int passed = 0;
        if (ranksToCheck != null)
            foreach (var r in ranksToCheck)
                if (reverse ? value <= r : value >= r) passed++;
        passed = Mathf.Clamp(passed, 0, Letters.Length - 1);
        if (addToRankScore) rankScore += passed;
        return Letters[passed];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Restart()
    {
        restarts++;
        var nm = NewMovement.Instance;
        if (currentCheckPoint != null)
        {
            if (nm != null) nm.Respawn();
            currentCheckPoint.OnRespawn();
        }
        else SceneHelper.LoadScene(SceneHelper.CurrentScene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendInfo()
    {
        if (infoSent) return;
        infoSent = true;
        GetRanks(timeRanks, seconds, true, true);
        GetRanks(killRanks, kills, false, true);
        GetRanks(styleRanks, stylePoints, false, true);
        var end = MonoSingleton<FinalRank>.Instance;
        if (end != null && end.totalRank != null) end.totalRank.text = Letters[Mathf.Clamp(Mathf.RoundToInt(rankScore / 3f), 0, Letters.Length - 1)];
    }
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused;
    public bool dontUnpause;
    public bool mainMenu;
    public GameObject pauseMenu;

    public void Pause()
    {
        if (paused || mainMenu) return;
        paused = true;
        Time.timeScale = 0f;
        if (pauseMenu != null) pauseMenu.SetActive(true);
    }

    public void UnPause()
    {
        if (!paused) return;
        paused = false;
        Time.timeScale = 1f;
        if (pauseMenu != null) pauseMenu.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitMission()
    {
        UnPause();
        SceneHelper.LoadScene("Main Menu");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartCheckpoint()
    {
        UnPause();
        var stats = StatsManager.Instance;
        if (stats != null) stats.Restart();
    }
}

public class OptionsMenuToManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartCheckpoint()
    {
        var om = OptionsManager.Instance;
        if (om != null) om.RestartCheckpoint();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartMission() => RestartMissionNoConfirm();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartMissionNoConfirm()
    {
        var om = OptionsManager.Instance;
        if (om != null) om.UnPause();
        var stats = StatsManager.Instance;
        if (stats != null) stats.restarts++;
        SceneHelper.LoadScene(SceneHelper.CurrentScene);
    }
}

public class PrefsManager : MonoSingleton<PrefsManager>
{
    /// <summary>
    /// Values live only in this dictionary while the object exists and are never written out,
    /// unlike the game's preferences manager, which keeps settings between sessions.
    /// </summary>
    readonly Dictionary<string, object> prefs = new Dictionary<string, object>();

    public int GetInt(string key, int fallback = 0)
        => prefs.TryGetValue(key, out var v) && v is int i ? i : fallback;

    public float GetFloat(string key, float fallback = 0f)
        => prefs.TryGetValue(key, out var v) && v is float f ? f : fallback;

    public bool GetBool(string key, bool fallback = false)
        => prefs.TryGetValue(key, out var v) && v is bool b ? b : fallback;

    public void SetInt(string key, int value) => prefs[key] = value;
    public void SetFloat(string key, float value) => prefs[key] = value;
    public void SetBool(string key, bool value) => prefs[key] = value;
}
