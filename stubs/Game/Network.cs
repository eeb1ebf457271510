// Plain stand-in for the game's network layer, written from the plugin's calls: one peer that is
// the server, a scene of prefabs, and the per-object data (ZDO) that the plugin marks its pets in.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNet
{
    public static ZNet instance;
    public bool m_isServer = true;

    public bool IsServer()
    {
        return m_isServer;
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

    public ZNetScene()
    {
        AddCreature("Wolf", 80f, "bite", typeof(Tameable));
        AddCreature("Boar", 40f, "tusks", typeof(Tameable));
        AddCreature("Lox", 200f, "stomp", typeof(Tameable));
        AddCreature("Chicken", 10f, "peck", typeof(Tameable));
        AddCreature("Deer", 30f, "kick", typeof(Tameable));
        AddCreature("Greyling", 20f, "claws");
        Add(new GameObject("Fish", typeof(ZNetView), typeof(Fish)));
        Add(new GameObject("Wood", typeof(ZNetView), typeof(ItemDrop)));
        Add(new GameObject("Mushroom", typeof(ZNetView), typeof(Pickable)));
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return _prefabs.TryGetValue(name, out prefab) ? prefab : null;
    }

    private void AddCreature(string name, float health, string attack, params Type[] more)
    {
        GameObject prefab = new GameObject(name, new[] { typeof(ZNetView), typeof(Character), typeof(MonsterAI) }.Concat(more).ToArray());
        Character character = prefab.GetComponent<Character>();
        character.m_name = name;
        character.m_health = health;
        character.m_maxHealth = health;
        prefab.GetComponent<MonsterAI>().m_attacks.Add(attack);
        Add(prefab);
    }

    private void Add(GameObject prefab)
    {
        _prefabs[prefab.name] = prefab;
    }
}

public class ZNetView : Component
{
    private ZDO _zdo;

    public ZDO GetZDO()
    {
        // GetZDO never returns null here; in the game a view without a network object gives null.
        if (_zdo == null) _zdo = new ZDO();
        return _zdo;
    }

    public void Destroy()
    {
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class ZDO
{
    public bool Persistent = true;
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();

    public Vector3 Position { get; private set; }

    public string GetString(string key, string defaultValue)
    {
        // String keys are hashed with string.GetHashCode, which on .NET Core changes from one run
        // to the next; the game uses a stable hash, so its keys match across runs.
        return GetString(key.GetHashCode(), defaultValue);
    }

    public string GetString(int key, string defaultValue)
    {
        string value;
        return _strings.TryGetValue(key, out value) ? value : defaultValue;
    }

    public void Set(string key, string value)
    {
        Set(key.GetHashCode(), value);
    }

    public void Set(int key, string value)
    {
        _strings[key] = value;
    }

    public void SetPosition(Vector3 position)
    {
        Position = position;
    }
}

public static class ZDOVars
{
    public static readonly int s_tamedName = "TamedName".GetHashCode();
}
