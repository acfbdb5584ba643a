// Stand-in for the game's enemies (the host is not on this machine): only what the plugin uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps enemy state in plain fields and runs each step inline. DeliverDamage adds the crit share
/// for objects tagged Head, applies the total and matching weakness multipliers, and subtracts the
/// result from health, mirroring it into a sibling Enemy when one exists; at zero or below it goes
/// through Death to ProcessDeath, which runs once, activates the death objects and counts a kill.
/// UpdateBuffs turns request counts into flags, and Start scales base health once: 10 × modifier
/// 1.5 × tier 2 gives 30. EnemySpawnableInstance saves radiance and restores it through those
/// counters. GetCurrentEnemies leaves out dead and removed identifiers.
/// </summary>
public enum EnemyType { Stray, Stalker, MinosPrime, Sisyphus, Mannequin, Mandalore, Gutterman, Guttertank, Power, V2, Virtue }

public enum EnemyClass { Husk, Machine }

public enum GoreType { Small, Limb }

public class Enemy : MonoBehaviour
{
    public float health = 10f;
}

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public EnemyClass enemyClass;
    public float health = 10f;
    public bool dead;
    public string hitter;
    public EnemyTarget target;
    public bool isBoss;
    public bool puppet;
    public bool dontUnlockBestiary;
    public bool dontCountAsKills;
    public bool ignorePlayer;
    public GameObject weakPoint;
    public string[] weaknesses = new string[0];
    public float[] weaknessMultipliers = new float[0];
    public GameObject[] activateOnDeath = new GameObject[0];
    public List<Flammable> flammables = new List<Flammable>();
    public List<Flammable> burners = new List<Flammable>();
    public float radianceTier = 1f;
    public bool speedBuff, healthBuff, damageBuff;
    public float speedBuffModifier = 1f, healthBuffModifier = 1f, damageBuffModifier = 1f;
    public int speedBuffRequests, healthBuffRequests, damageBuffRequests;
    public float totalHealthModifier = 1f;
    public float totalDamageTakenMultiplier = 1f;

    void Start()
    {
        var e = GetComponent<Enemy>();
        float baseHealth = e != null ? e.health : health;
        UpdateModifiers();
        health = baseHealth * totalHealthModifier;
        if (e != null) e.health = health;
    }

    void Update()
    {
        if (!dead) UpdateTarget();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModifiers()
    {
        totalHealthModifier = healthBuff ? healthBuffModifier * Mathf.Max(1f, radianceTier) : 1f;
        totalDamageTakenMultiplier = 1f;
    }

    public void UpdateBuffs(bool visualsOnly = false, bool silent = false)
    {
        speedBuff = speedBuffRequests > 0;
        healthBuff = healthBuffRequests > 0;
        damageBuff = damageBuffRequests > 0;
        if (!visualsOnly) UpdateModifiers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget()
    {
        if (ignorePlayer) return;
        if (target == null || target.targetTransform == null) target = EnemyTarget.TrackPlayer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode,
        float critMultiplier = 0f, GameObject sourceWeapon = null, bool ignoreTotalDamageTakenMultiplier = false, bool fromExplosion = false)
    {
        if (dead) return;
        float damage = multiplier;
        if (target != null && target.CompareTag("Head")) damage += multiplier * critMultiplier;
        if (!ignoreTotalDamageTakenMultiplier) damage *= totalDamageTakenMultiplier;
        if (weaknesses != null && hitter != null)
            for (int i = 0; i < weaknesses.Length; i++)
                if (weaknesses[i] == hitter && weaknessMultipliers != null && i < weaknessMultipliers.Length) damage *= weaknessMultipliers[i];
        var e = GetComponent<Enemy>();
        if (e != null) { e.health -= damage; health = e.health; }
        else health -= damage;
        if (health <= 0f) Death(fromExplosion);
    }

    public void ForceGetHealth()
    {
        var e = GetComponent<Enemy>();
        if (e != null) health = e.health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InstaKill()
    {
        if (dead) return;
        health = 0f;
        var e = GetComponent<Enemy>();
        if (e != null) e.health = 0f;
        Death(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death(bool fromExplosion)
    {
        if (dead) return;
        ProcessDeath(fromExplosion);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessDeath(bool fromExplosion = false)
    {
        if (dead) return;
        dead = true;
        if (health > 0f) health = 0f;
        if (activateOnDeath != null)
            foreach (var go in activateOnDeath) if (go != null) go.SetActive(true);
        if (!dontCountAsKills)
        {
            var stats = MonoSingleton<StatsManager>.Instance;
            if (stats != null) stats.kills++;
        }
    }

    public void StartBurning(float heat)
    {
        if (dead) return;
        if (burners == null) burners = new List<Flammable>();
        if (flammables == null) return;
        foreach (var f in flammables)
        {
            if (f == null) continue;
            if (!f.burning) f.Burn(heat, false);
            if (!burners.Contains(f)) burners.Add(f);
        }
    }

    public GoreZone GetGoreZone() => GetComponentInParent<GoreZone>();
}

public class EnemyIdentifierIdentifier : MonoBehaviour
{
    public EnemyIdentifier eid;

    void Awake()
    {
        if (eid == null) eid = GetComponentInParent<EnemyIdentifier>();
    }
}

public class EnemyTarget
{
    public bool isPlayer;
    public Transform targetTransform;
    public EnemyIdentifier enemyIdentifier;

    public EnemyTarget(Transform target)
    {
        targetTransform = target;
        enemyIdentifier = target != null ? target.GetComponentInParent<EnemyIdentifier>() : null;
    }

    public EnemyTarget(EnemyIdentifier eid)
    {
        enemyIdentifier = eid;
        targetTransform = eid != null ? eid.transform : null;
    }

    public Vector3 position => targetTransform != null ? targetTransform.position : Vector3.zero;

    public static EnemyTarget TrackPlayer()
    {
        var nm = MonoSingleton<NewMovement>.Instance;
        if (nm == null) return null;
        return new EnemyTarget(nm.transform) { isPlayer = true };
    }
}

public class EnemyTracker : MonoSingleton<EnemyTracker>
{
    readonly HashSet<EnemyIdentifier> removed = new HashSet<EnemyIdentifier>();

    public List<EnemyIdentifier> GetCurrentEnemies()
    {
        var list = new List<EnemyIdentifier>();
        foreach (var eid in Object.FindObjectsOfType<EnemyIdentifier>())
            if (eid != null && !eid.dead && !removed.Contains(eid)) list.Add(eid);
        return list;
    }

    public void RemoveEnemy(EnemyIdentifier eid)
    {
        if (eid != null) removed.Add(eid);
    }
}

public class EnemyRevolver : MonoBehaviour
{
    public GameObject muzzleFlash;
    public Transform shootPoint;
}

public class EnemyShotgun : MonoBehaviour
{
    public GameObject muzzleFlash;
    public Transform shootPoint;
}

public class EnemyNailgun : MonoBehaviour
{
    public GameObject muzzleFlash;
    public Transform shootPoint;
}

public class GroundCheckEnemy : MonoBehaviour
{
    public bool onGround;
}

public class BossHealthBar : MonoBehaviour
{
    public string bossName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        var source = GetComponentInParent<EnemyIdentifier>();
        if (string.IsNullOrEmpty(bossName) && source != null) bossName = source.enemyType.ToString();
    }
}

public class BossBarManager : MonoSingleton<BossBarManager>
{
    RectTransform containerRect;
}

public class GoreZone : MonoBehaviour
{
    public Transform goreZone;

    void Awake()
    {
        if (goreZone == null) goreZone = transform;
    }
}

public class Bloodsplatter : MonoBehaviour
{
    bool ready;

    public void GetReady()
    {
        ready = true;
        gameObject.SetActive(true);
    }
}

public class BloodsplatterManager : MonoSingleton<BloodsplatterManager>
{
    public GameObject GetGore(GoreType got, EnemyIdentifier eid, bool fromExplosion = false)
        => GetGore(got, false, false, false, eid, fromExplosion);

    public GameObject GetGore(GoreType got, bool isUnderwater, bool isSandified, bool isBlessed, EnemyIdentifier eid = null, bool fromExplosion = false)
    {
        if (isBlessed) return null;
        var go = new GameObject("Gore " + got);
        go.AddComponent<Bloodsplatter>();
        go.SetActive(false);
        return go;
    }
}

public class EnemySpawnableInstance : SpawnableInstance
{
    public EnemyIdentifier eid;

    void Awake()
    {
        if (eid == null) eid = GetComponentInChildren<EnemyIdentifier>(true);
    }

    public SavedEnemy SaveEnemy() => new SavedEnemy
    {
        ObjectIdentifier = sourceObject != null ? sourceObject.identifier : null,
        Position = new SavedVector3(transform.position),
        Rotation = new SavedQuaternion(transform.rotation),
        Scale = new SavedVector3(transform.localScale),
        Radiance = eid == null ? null : new SavedRadiance
        {
            Enabled = eid.speedBuff || eid.healthBuff || eid.damageBuff,
            Tier = eid.radianceTier,
        },
    };

    public void RestoreRadiance(SavedRadiance radiance)
    {
        if (eid == null || radiance == null) return;
        int on = radiance.Enabled ? 1 : 0;
        eid.radianceTier = radiance.Tier;
        eid.speedBuffRequests = eid.healthBuffRequests = eid.damageBuffRequests = on;
        eid.UpdateBuffs();
    }
}

namespace ULTRAKILL.Enemy
{
    public interface ITarget
    {
        int Id { get; }
        TargetType Type { get; }
        EnemyIdentifier EID { get; }
        GameObject GameObject { get; }
        Rigidbody Rigidbody { get; }
        Transform Transform { get; }
        Vector3 Position { get; }
        Vector3 HeadPosition { get; }
        void SetData(ref TargetData data);
        void UpdateCachedTransformData();
    }
}
