// The host's part of the stand-in game: builds the world, loads plugins the way the loader does,
// and turns each typed line into what the player does, then runs one frame. Program.cs and the
// tests drive it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

public sealed class Host
{
    private readonly List<object> _plugins = new List<object>();
    private readonly Player _player;
    private DateTime _lastFrameUtc = DateTime.UtcNow;

    public Host(string playerName, string language)
    {
        GameObject.Live.Clear();
        Terminal.commands.Clear();
        ZNet.instance = new ZNet();
        ZNetScene.instance = new ZNetScene();
        Terminal.m_terminal = new Terminal();
        Chat.instance = new Chat();
        Localization.instance = new Localization(language);
        GameObject body = (GameObject)UnityEngine.Object.Instantiate(new GameObject(playerName, typeof(Player)), new Vector3(0f, 0f, 0f), Quaternion.identity);
        _player = body.GetComponent<Player>();
        _player.m_playerName = playerName;
        Player.m_localPlayer = _player;
    }

    public void Start(IEnumerable<string> pluginPaths)
    {
        foreach (string path in pluginPaths)
        {
            // Each plugin type is created with Activator.CreateInstance rather than added as a
            // component to a GameObject as BepInEx does, and only Awake is sent, with no Start
            // call.
            foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                object plugin = Activator.CreateInstance(type);
                _plugins.Add(plugin);
                Send(plugin, "Awake");
            }
        }
        Terminal.InitTerminal();
    }

    public void Type(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (line.StartsWith("/", StringComparison.Ordinal))
        {
            Chat.instance.m_input.text = line;
            Chat.instance.InputText();
        }
        else if (words.Length > 0) Act(words, line);
        Frame();
    }

    public void Stop()
    {
        foreach (object plugin in _plugins) Send(plugin, "OnDestroy");
    }

    private void Act(string[] words, string line)
    {
        switch (words[0])
        {
            case "look": Look(); break;
            case "use": Use(); break;
            case "hit": Hit(words.Length > 1 ? Number(words[1]) : 10f); break;
            case "walk": Walk(Number(words[1]), Number(words[2])); break;
            case "hold": Hold(words); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(Number(words[1]))); break;
            default: Terminal.m_terminal.TryRunCommand(line); break;
        }
    }

    /// <summary>
    /// Frames run only when a line is typed, with dt the real time since the previous frame, so
    /// "wait 0.6" makes the next frame at least 0.6 s long; Unity runs frames continuously and may
    /// call OnGUI more than once per frame.
    /// </summary>
    private void Frame()
    {
        DateTime now = DateTime.UtcNow;
        float dt = (float)(now - _lastFrameUtc).TotalSeconds;
        _lastFrameUtc = now;
        foreach (object plugin in _plugins) Send(plugin, "Update");
        foreach (GameObject thing in GameObject.Live.ToList())
        {
            MonsterAI ai = thing.GetComponent<MonsterAI>();
            if (ai != null && GameObject.Live.Contains(thing)) ai.UpdateAI(dt);
        }
        foreach (object plugin in _plugins) Send(plugin, "OnGUI");
    }

    private void Look()
    {
        GameObject target = Nearest(o => true);
        if (target == null)
        {
            Console.WriteLine("Nothing there.");
            return;
        }
        Console.WriteLine(Call(target, "GetHoverText"));
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "({0:0.0} m away)", Distance(target)));
    }

    private void Use()
    {
        GameObject target = Nearest(o => true);
        if (target == null || !(Call(target, "Interact", _player, false, false) is true)) Console.WriteLine("Nothing happens.");
    }

    private void Hit(float damage)
    {
        GameObject target = Nearest(o => o.GetComponent<Character>() != null);
        if (target == null)
        {
            Console.WriteLine("Nothing to hit.");
            return;
        }
        Character character = target.GetComponent<Character>();
        Console.WriteLine("You hit " + character.m_name + ".");
        character.Damage(new HitData { m_damage = damage });
    }

    private void Walk(float x, float z)
    {
        Vector3 at = _player.transform.position;
        _player.transform.position = new Vector3(at.x + x, at.y, at.z + z);
        Console.WriteLine("You are at " + _player.transform.position + ".");
    }

    private void Hold(string[] words)
    {
        bool empty = words.Length < 3;
        _player.m_rightItem = empty ? null : new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = words[1], m_food = Number(words[2]) } };
        Console.WriteLine(empty ? "Your hands are empty." : "You hold " + words[1] + ".");
    }

    private GameObject Nearest(Func<GameObject, bool> match)
    {
        return GameObject.Live.Where(o => o != _player.gameObject && match(o)).OrderBy(Distance).FirstOrDefault();
    }

    private float Distance(GameObject thing)
    {
        return Vector3.Distance(thing.transform.position, _player.transform.position);
    }

    private static object Call(GameObject target, string method, params object[] args)
    {
        foreach (Component component in target.Components)
        {
            MethodInfo found = component.GetType().GetMethod(method);
            if (found != null) return found.Invoke(component, args);
        }
        return null;
    }

    private static void Send(object plugin, string message)
    {
        plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
    }

    private static float Number(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
