// Plain stand-in for the game's player and the things a player picks up, written from the
// plugin's calls: each thing picks itself up when used, and a hand holds an item with a food value.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : Component
{
    public static Player m_localPlayer;
    public string m_playerName;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;

    public static List<Player> GetAllPlayers()
    {
        return GameObject.Live.Select(o => o.GetComponent<Player>()).Where(p => p != null).ToList();
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    internal static bool PickUp(Component thing)
    {
        Console.WriteLine("You pick up " + thing.gameObject.name + ".");
        // Picking up only destroys the object and prints a line; nothing enters an inventory,
        // unlike the game, where the item goes to the player's inventory.
        UnityEngine.Object.Destroy(thing.gameObject);
        return true;
    }
}

public class ItemDrop : Component
{
    public bool Interact(Player user, bool hold, bool alt)
    {
        return Pickup();
    }

    public bool Pickup()
    {
        return Player.PickUp(this);
    }

    public string GetHoverText()
    {
        return gameObject.name + "\n[E] Pick up";
    }

    public string GetHoverName()
    {
        return gameObject.name;
    }

    public class ItemData
    {
        public SharedData m_shared;

        public class SharedData
        {
            public string m_name;
            public float m_food;
        }
    }
}

public class Fish : Component
{
    public bool Interact(Player user, bool hold, bool alt)
    {
        return Pickup();
    }

    public bool Pickup()
    {
        return Player.PickUp(this);
    }

    public string GetHoverText()
    {
        return gameObject.name + "\n[E] Pick up";
    }

    public string GetHoverName()
    {
        return gameObject.name;
    }
}

public class Pickable : Component
{
    public bool Interact(Player user, bool hold, bool alt)
    {
        return Pick();
    }

    public bool Pick()
    {
        return Player.PickUp(this);
    }

    public string GetHoverText()
    {
        return gameObject.name + "\n[E] Pick";
    }

    public string GetHoverName()
    {
        return gameObject.name;
    }
}
