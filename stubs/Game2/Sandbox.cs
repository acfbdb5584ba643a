// Stand-in for the game's sandbox classes (the host is not on this machine): only what the plugin uses.
using System;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class SavedVector3
{
    public float x, y, z;

    public SavedVector3() { }
    public SavedVector3(Vector3 v) { x = v.x; y = v.y; z = v.z; }

    public Vector3 ToVector3() => new Vector3(x, y, z);
}

[Serializable]
public class SavedQuaternion
{
    public float x, y, z, w = 1f;

    public SavedQuaternion() { }
    public SavedQuaternion(Quaternion q) { x = q.x; y = q.y; z = q.z; w = q.w; }

    public Quaternion ToQuaternion() => new Quaternion(x, y, z, w);
}

[Serializable]
public class SavedAlterData
{
    public string Key;
    public string Value;
}

[Serializable]
public class SavedRadiance
{
    public bool Enabled;
    public float Tier = 1f;
}

[Serializable]
public class SavedGeneric
{
    public string ObjectIdentifier;
    public SavedVector3 Position;
    public SavedQuaternion Rotation;
    public SavedVector3 Scale;
    public SavedAlterData[] Data;
    [JsonIgnore] public SpawnableObject Spawnable;
}

[Serializable]
public class SavedProp : SavedGeneric
{
    public bool Kinematic;
}

[Serializable]
public class SavedBlock : SavedGeneric
{
    public SavedVector3 BlockSize;
}

[Serializable]
public class SavedEnemy : SavedGeneric
{
    public SavedRadiance Radiance;
}

public class SpawnableObject : ScriptableObject
{
    public string identifier;
    public GameObject gameObject;
    public EnemyType enemyType;
    public Sprite gridIcon;

    public SpawnableInstance InstantiateSpawnable(SavedGeneric saved, Transform parent = null, bool loaded = false)
    {
        if (gameObject == null) return null;
        var position = saved?.Position != null ? saved.Position.ToVector3() : Vector3.zero;
        var rotation = saved?.Rotation != null ? saved.Rotation.ToQuaternion() : Quaternion.identity;
        var made = UnityEngine.Object.Instantiate(gameObject, position, rotation);
        if (parent != null) made.transform.SetParent(parent, true);
        if (saved?.Scale != null) made.transform.localScale = saved.Scale.ToVector3();
        var instance = made.GetComponent<SpawnableInstance>();
        if (instance == null) instance = made.AddComponent<SpawnableInstance>();
        instance.sourceObject = this;
        if (loaded && saved is SavedProp prop && prop.Kinematic) instance.Pause(true);
        return instance;
    }
}

public class SpawnableObjectsDatabase : ScriptableObject
{
    public SpawnableObject[] enemies;
}

public class SpawnMenu : MonoBehaviour
{
    public SpawnableObjectsDatabase objects;
}

public class SpawnableInstance : MonoBehaviour
{
    public SpawnableObject sourceObject;
    public bool frozen;

    public virtual void Pause(bool freezeBody = true)
    {
        frozen = true;
        var rb = GetComponent<Rigidbody>();
        if (rb != null && freezeBody) rb.isKinematic = true;
    }

    public virtual void Resume()
    {
        frozen = false;
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = false;
    }
}

public class SandboxProp : SpawnableInstance
{
    public SavedProp SaveProp() => new SavedProp
    {
        ObjectIdentifier = sourceObject != null ? sourceObject.identifier : null,
        Position = new SavedVector3(transform.position),
        Rotation = new SavedQuaternion(transform.rotation),
        Scale = new SavedVector3(transform.localScale),
        Kinematic = frozen,
    };
}

public class SandboxNavmesh : MonoSingleton<SandboxNavmesh>
{
    bool isDirty;

    /// <summary>
    /// Here this only raises a flag, which LateUpdate clears again in the same frame, and no
    /// navmesh is ever rebuilt, unlike the game's sandbox navmesh, which rebuilds after spawned
    /// objects change.
    /// </summary>
    public void MarkAsDirty(SpawnableInstance instance)
    {
        if (instance != null) isDirty = true;
    }

    void LateUpdate() => isDirty = false;
}

namespace Sandbox.Arm
{
    public interface ISandboxArmMode { }

    public class ManipulatedObject
    {
        public SpawnableInstance spawnable;
    }

    public class MoveMode : ISandboxArmMode
    {
        public ManipulatedObject manipulatedObject;
    }

    public class SandboxArm : MonoBehaviour
    {
        public ISandboxArmMode currentMode;
    }
}
