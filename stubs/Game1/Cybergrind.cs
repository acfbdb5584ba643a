// Stand-in for the game's Cyber Grind, results and level list (the host is not on this machine): only what the plugin uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ArenaPattern : ScriptableObject { }

public class CyberRankData
{
    public float[] preciseWavesByDifficulty = new float[6];
    public int[] kills = new int[6];
    public int[] style = new int[6];
    public float[] time = new float[6];
}

/// <summary>
/// Best Cyber Grind results live only in this static object while the process runs, with one slot
/// for each difficulty from 0 to 5; the game's own saver keeps them in its save files on disk.
/// </summary>
public static class GameProgressSaver
{
    static readonly CyberRankData best = new CyberRankData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CyberRankData GetBestCyber()
    {
        var copy = new CyberRankData();
        best.preciseWavesByDifficulty.CopyTo(copy.preciseWavesByDifficulty, 0);
        best.kills.CopyTo(copy.kills, 0);
        best.style.CopyTo(copy.style, 0);
        best.time.CopyTo(copy.time, 0);
        return copy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetBestCyber(FinalCyberRank fcr)
    {
        if (fcr == null) return;
        var prefs = MonoSingleton<PrefsManager>.Instance;
        int diff = Mathf.Clamp(prefs != null ? prefs.GetInt("difficulty", 0) : 0, 0, 5);
        best.preciseWavesByDifficulty[diff] = fcr.savedWaves;
        best.kills[diff] = fcr.savedKills;
        best.style[diff] = fcr.savedStyle;
        best.time[diff] = fcr.savedTime;
    }
}

public class EndlessGrid : MonoSingleton<EndlessGrid>
{
    public int currentWave;
    public ArenaPattern[] patterns = new ArenaPattern[0];
    public List<EnemyType> enemyDeck = new List<EnemyType>();
    public ArenaPattern[] CurrentPatternPool { get; private set; } = new ArenaPattern[0];
    internal readonly List<EnemyType> spawnQueue = new List<EnemyType>();
    internal ArenaPattern currentPattern;
    bool started;

    void Start() => CurrentPatternPool = (ArenaPattern[])patterns.Clone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        if (started || other == null || !other.CompareTag("Player")) return;
        started = true;
        ShuffleDecks();
        NextWave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextWave()
    {
        currentWave++;
        if (CurrentPatternPool.Length > 0) currentPattern = CurrentPatternPool[(currentWave - 1) % CurrentPatternPool.Length];
        GetEnemies();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShuffleDecks()
    {
        var pool = CurrentPatternPool;
        for (int i = pool.Length - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        for (int i = enemyDeck.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (enemyDeck[i], enemyDeck[j]) = (enemyDeck[j], enemyDeck[i]);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetEnemies()
    {
        spawnQueue.Clear();
        if (enemyDeck.Count == 0) return;
        int count = 2 + currentWave;
        for (int i = 0; i < count; i++) spawnQueue.Add(GetNextEnemy());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnemyType GetNextEnemy()
    {
        if (enemyDeck.Count == 0) return default;
        return enemyDeck[Random.Range(0, enemyDeck.Count)];
    }
}

public class LeaderboardController : MonoSingleton<LeaderboardController>
{
    internal readonly List<string> submitted = new List<string>();

    /// <summary>
    /// A score is only added as a line of text to submitted; the game's controller sends it to
    /// Steam leaderboards.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitCyberGrindScore(int difficulty, float wave, int kills, int style, float seconds)
    {
        submitted.Add($"cybergrind {difficulty}: {wave} waves, {kills} kills, {style} style, {seconds:0.0} s");
    }
}

public class FinalCyberRank : MonoBehaviour
{
    public float savedWaves;
    public int savedKills;
    public int savedStyle;
    public float savedTime;
    public TMP_Text bestWaveText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameOver()
    {
        var grid = MonoSingleton<EndlessGrid>.Instance;
        var stats = MonoSingleton<StatsManager>.Instance;
        savedWaves = grid != null ? grid.currentWave : 0;
        savedKills = stats != null ? stats.kills : 0;
        savedStyle = stats != null ? stats.stylePoints : 0;
        savedTime = stats != null ? stats.seconds : 0f;
        var prefs = MonoSingleton<PrefsManager>.Instance;
        int diff = Mathf.Clamp(prefs != null ? prefs.GetInt("difficulty", 0) : 0, 0, 5);
        var best = GameProgressSaver.GetBestCyber();
        if (savedWaves > best.preciseWavesByDifficulty[diff])
        {
            GameProgressSaver.SetBestCyber(this);
            best = GameProgressSaver.GetBestCyber();
        }
        var board = MonoSingleton<LeaderboardController>.Instance;
        if (board != null) board.SubmitCyberGrindScore(diff, savedWaves, savedKills, savedStyle, savedTime);
        if (bestWaveText != null) bestWaveText.text = "BEST: " + best.preciseWavesByDifficulty[diff].ToString("0.##");
        gameObject.SetActive(true);
    }
}

public class FinalRank : MonoSingleton<FinalRank>
{
    public TMP_Text totalRank;
    public string targetLevelName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelChange(bool force = false)
    {
        if (!string.IsNullOrEmpty(targetLevelName)) SceneHelper.LoadScene(targetLevelName);
    }
}

public static class GetMissionName
{
    const int Layers = 8, PerLayer = 4;

    public static IEnumerable<int> EnumerateMissionNumbers()
    {
        for (int i = 1; i <= Layers * PerLayer; i++) yield return i;
    }

    public static string GetMissionNumberOnly(int missionNumber)
        => missionNumber < 1 ? "" : $"{(missionNumber - 1) / PerLayer}-{(missionNumber - 1) % PerLayer + 1}";

    public static string GetSceneName(int missionNumber)
        => missionNumber < 1 ? "Main Menu" : "Level " + GetMissionNumberOnly(missionNumber);

    public static string GetMissionNameOnly(int missionNumber)
        => missionNumber < 1 ? "" : "MISSION " + GetMissionNumberOnly(missionNumber);
}

public class LevelSelectPanel : MonoBehaviour
{
    public int levelNumber;
    Sprite origSprite;

    void Start()
    {
        var child = transform.Find("Image");
        var image = child != null ? child.GetComponent<Image>() : null;
        if (origSprite == null && image != null) origSprite = image.sprite;
    }
}
