// Stand-in for the game's singleton base (the host is not on this machine): only what the plugin uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class MonoSingleton : MonoBehaviour
{
    static readonly Dictionary<Type, MonoSingleton> registered = new Dictionary<Type, MonoSingleton>();

    protected static void Register(Type type, MonoSingleton instance) => registered[type] = instance;

    protected static MonoSingleton Registered(Type type)
        => registered.TryGetValue(type, out var m) && m != null ? m : null;

    public static MonoBehaviour GetInstance(Type type)
    {
        if (type == null) return null;
        var found = Registered(type);
        if (found != null) return found;
        if (!typeof(MonoSingleton).IsAssignableFrom(type)) return null;
        var single = typeof(MonoSingleton<>).MakeGenericType(type);
        if (!single.IsAssignableFrom(type)) return null;
        return single.GetProperty("Instance").GetValue(null) as MonoBehaviour;
    }

    protected virtual void Awake() => Register(GetType(), this);

    protected virtual void OnDestroy()
    {
        if (registered.TryGetValue(GetType(), out var m) && ReferenceEquals(m, this)) registered.Remove(GetType());
    }
}

public abstract class MonoSingleton<T> : MonoSingleton where T : MonoSingleton<T>
{
    public static T Instance
    {
        get
        {
            if (Registered(typeof(T)) is T t) return t;
            t = UnityEngine.Object.FindObjectOfType<T>();
            if (t != null) Register(typeof(T), t);
            return t;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        Register(typeof(T), this);
    }
}
