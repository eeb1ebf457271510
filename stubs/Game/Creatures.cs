// Plain stand-in for the game's creatures, written from the plugin's calls: health and damage,
// taming, and an AI that only picks a target and attacks it. No walking, no pathing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class HitData
{
    public float m_damage;
    public Character m_attacker;
}

public class Character : Component
{
    public string m_name;
    public float m_health;
    public float m_maxHealth;
    public bool m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public void Damage(HitData hit)
    {
        // Damage here subtracts the whole amount, with none of the game's resistances applied.
        m_health = Math.Max(0f, m_health - hit.m_damage);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}/{2} health", m_name, m_health, m_maxHealth));
        if (m_health <= 0f)
        {
            Console.WriteLine(m_name + " dies.");
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        gameObject.GetComponent<BaseAI>()?.OnDamaged(hit.m_damage, hit.m_attacker);
    }

    public string GetHoverName()
    {
        return TamedName();
    }

    public string GetHoverText()
    {
        Tameable tameable = gameObject.GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverText() : GetHoverName();
    }

    internal string TamedName()
    {
        return gameObject.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_tamedName, m_name);
    }
}

public class Tameable : Component
{
    private bool _fed;

    public string GetHoverText()
    {
        return gameObject.GetComponent<Character>().TamedName() + "\n( " + GetStatusString() + " )";
    }

    public string GetStatusString()
    {
        return _fed ? "Fed" : "Hungry";
    }

    public bool Interact(Player user, bool hold, bool alt)
    {
        string name = gameObject.GetComponent<Character>().TamedName();
        ItemDrop.ItemData item = user.m_rightItem;
        if (item == null || item.m_shared.m_food <= 0f)
        {
            Console.WriteLine(name + " is petted.");
            return true;
        }
        user.m_rightItem = null;
        _fed = true;
        Console.WriteLine(name + " eats " + item.m_shared.m_name + ".");
        return true;
    }
}

public class BaseAI : Component
{
    public Character m_targetCreature;

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
    }

    public void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null) SetTarget(attacker);
    }
}

public class MonsterAI : BaseAI
{
    public List<string> m_attacks = new List<string>();
    public GameObject m_follow;

    public void SetFollowTarget(GameObject target)
    {
        m_follow = target;
    }

    public void UpdateAI(float dt)
    {
        if (m_targetCreature != null && m_targetCreature.m_health <= 0f) m_targetCreature = null;
        if (gameObject.GetComponent<Character>().m_tamed && m_targetCreature == null)
        {
            Character prey = NearestWild();
            if (prey != null) SetTarget(prey);
        }
        if (m_targetCreature != null && m_attacks.Count > 0) DoAttack(m_targetCreature);
    }

    public void DoAttack(Character target)
    {
        Character self = gameObject.GetComponent<Character>();
        Console.WriteLine(self.m_name + " attacks " + target.m_name + " with " + m_attacks[0] + ".");
        // Every attack here deals a fixed 10 damage at once, whatever the distance or the listed
        // attack, and nothing moves into range; in the game, damage depends on the attack used.
        target.Damage(new HitData { m_damage = 10f, m_attacker = self });
    }

    internal override Component CopyTo(GameObject owner)
    {
        MonsterAI copy = (MonsterAI)base.CopyTo(owner);
        copy.m_attacks = new List<string>(m_attacks);
        return copy;
    }

    private Character NearestWild()
    {
        return GameObject.Live.Select(o => o.GetComponent<Character>())
            .Where(c => c != null && !c.m_tamed && Vector3.Distance(c.transform.position, transform.position) <= 10f)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
            .FirstOrDefault();
    }
}
