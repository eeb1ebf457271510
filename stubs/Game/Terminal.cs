// Plain stand-in for the game's console (F5), chat and language setting, written from the plugin's
// calls: console commands by name, and chat messages delivered to the one peer here.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void ConsoleEvent(ConsoleEventArgs args);

public class ConsoleEventArgs
{
    public string FullLine;
}

public class Terminal
{
    public static Terminal m_terminal;
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public static void InitTerminal()
    {
        new ConsoleCommand("spawn", "spawn PREFAB: a wild one 5 m from the player", SpawnWild);
    }

    public void AddString(string text)
    {
        Console.WriteLine(text);
    }

    public void TryRunCommand(string line)
    {
        string name = line.Trim().Split(' ')[0];
        ConsoleCommand command;
        if (commands.TryGetValue(name, out command)) command.action(new ConsoleEventArgs { FullLine = line.Trim() });
        else AddString("Unknown command: " + name);
    }

    private static void SpawnWild(ConsoleEventArgs args)
    {
        string[] words = args.FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        GameObject prefab = words.Length > 1 ? ZNetScene.instance.GetPrefab(words[1]) : null;
        if (prefab == null)
        {
            m_terminal.AddString("Missing prefab: " + (words.Length > 1 ? words[1] : "(none)"));
            return;
        }
        Vector3 at = Player.m_localPlayer.transform.position;
        UnityEngine.Object.Instantiate(prefab, new Vector3(at.x, at.y, at.z + 5f), Quaternion.identity);
        m_terminal.AddString("Spawned " + prefab.name + ".");
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEvent action;

        /// <summary>
        /// isCheat is ignored, so a cheat command runs here without cheats being enabled, unlike
        /// the game.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            this.action = action;
            commands[command] = this;
        }
    }
}

public class InputField
{
    public string text = "";
}

public class UserInfo
{
    public string Name;
}

public class Talker
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}

public class Chat
{
    public static Chat instance;
    public readonly InputField m_input = new InputField();

    public void InputText()
    {
        string text = m_input.text;
        m_input.text = "";
        SendText(Talker.Type.Normal, text);
    }

    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        // The message goes straight to this peer's RPC_ChatMessage with sender id 1; the game
        // sends it through the network to every peer.
        RPC_ChatMessage(1L, player.transform.position, (int)type, new UserInfo { Name = player.GetPlayerName() }, text);
    }

    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo user, string text)
    {
        Console.WriteLine("[" + (Talker.Type)type + "] " + user.Name + ": " + text);
    }
}

public class Localization
{
    public static Localization instance;
    private readonly string _language;

    public Localization(string language)
    {
        _language = language;
    }

    public string GetSelectedLanguage()
    {
        return _language;
    }
}
