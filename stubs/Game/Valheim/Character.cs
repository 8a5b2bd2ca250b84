// Stand-in for the game's Character (a creature or player whose health hits take, dying at zero), HitData (a hit
// and who dealt it), SEMan (the status effects a character has) and StatusEffect.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 10f;
    public ZNetView m_nview;
    public HitData m_lastHit;
    public SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan();
        m_nview?.Register<float, ZDOID>("RPC_Damage", RPC_Damage);
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsDead() => m_health <= 0f;
    /// <summary>
    /// These four give fixed answers here; in the game they follow the character's current
    /// animation and physics state.
    /// </summary>
    public bool InAttack() => false;
    public bool InDodge() => false;
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // The owner of the character applies the hit.
    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit.m_damage, hit.m_attacker);

    void RPC_Damage(long sender, float damage, ZDOID attacker)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        m_lastHit = new HitData { m_damage = damage, m_attacker = attacker };
        m_health -= damage;
        if (m_health <= 0f) OnDeath();
    }

    public virtual void OnDeath() => ZNetScene.instance.Destroy(gameObject);
}

public class HitData
{
    public float m_damage;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        var go = ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(m_attacker));
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.NameHash() == nameHash);

    /// <summary>
    /// Ignores the extra arguments and stores the given object itself; the game adds a clone and,
    /// with resetTime, restarts an effect already present.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (!HaveStatusEffect(statusEffect.NameHash())) m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash);
    public void ModifyMaxCarryWeight(ref float limit) { foreach (var effect in m_statusEffects) limit += effect.m_addMaxCarryWeight; }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_addMaxCarryWeight;
    public int NameHash() => name.GetStableHashCode();
}
