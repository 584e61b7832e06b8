// Stand-in for the game's combat data: attacks and their sweeps, items, hit data, skills, status
// effects and effect lists. Names, signatures and private fields are the game's ones that the
// plug-in resolves and patches.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile, Overhead }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1;
    public float m_attackOffset;
    public float m_attackRayWidth = .2f;
    public float m_attackAngle = 90;
    public float m_maxYAngle;
    public float m_forceMultiplier = 1;
    public float m_staggerMultiplier = 1;
    public float m_raiseSkillAmount = 1;
    public bool m_multiHit = true;
    public bool m_hitFriendly;
    public bool m_hitThroughWalls;
    public bool m_attach;
    Humanoid m_character;
    ItemDrop.ItemData m_weapon;
    int m_currentAttackCainLevel;
    float m_startTime;
    bool m_entered, m_done;
    static int s_wallMask;

    public Attack Clone() => (Attack)MemberwiseClone();
    public bool IsDone() => m_done;

    /// <summary>Starts the swing; a chained attack started within a second goes on to its next level.</summary>
    internal bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previous)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_attackChainLevels > 1 && previous != null && previous.m_attackAnimation == m_attackAnimation && Time.time - previous.m_startTime < 1.5f)
            m_currentAttackCainLevel = (previous.m_currentAttackCainLevel + 1) % m_attackChainLevels;
        m_startTime = Time.time;
        character.GetComponent<ZSyncAnimation>().SetTrigger(m_attackChainLevels > 1 ? m_attackAnimation + m_currentAttackCainLevel : m_attackAnimation);
        return true;
    }

    /// <summary>Done once the animation has left its attack state (or never reached it).</summary>
    internal void Update(bool inAttackState)
    {
        if (inAttackState) m_entered = true;
        else if (m_entered || Time.time - m_startTime > .3f) m_done = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: DoProjectileAttack(); break;
            case AttackType.None: break;
            default: DoMeleeAttack(); break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_character.transform;
        attackDir = m_character.transform.forward;
    }

    void DoMeleeAttack()
    {
        GetMeleeAttackDir(out var originJoint, out var attackDir);
        Sweep(originJoint.position + Vector3.up * m_attackHeight + m_character.transform.right * m_attackOffset, attackDir, m_attackAngle);
    }

    void DoAreaAttack() => Sweep(m_character.transform.position + Vector3.up * m_attackHeight, m_character.transform.forward, 360);

    /// <summary>The archer's shot reaches its target at once.</summary>
    void DoProjectileAttack()
    {
        var target = m_character.GetBaseAI() ? m_character.GetBaseAI().GetTargetCreature() : null;
        if (!target) return;
        var point = target.GetCenterPoint();
        target.Damage(MakeHit(target, point, (point - m_character.GetCenterPoint()).normalized));
    }

    /// <summary>Hits every enemy whose collider is within range and angle of the origin and not behind a wall.</summary>
    void Sweep(Vector3 origin, Vector3 direction, float angle)
    {
        if (s_wallMask == 0) s_wallMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        bool hitAny = false;
        foreach (var target in Character.GetAllCharacters().ToArray())
        {
            if (!target || target == m_character || target.IsDead() || !m_hitFriendly && !BaseAI.IsEnemy(m_character, target) || !target.GetCollider()) continue;
            var point = target.GetCollider().ClosestPoint(origin);
            var flat = Vector3.ProjectOnPlane(point - origin, Vector3.up);
            if ((point - origin).magnitude > m_attackRange + m_attackRayWidth ||
                flat.sqrMagnitude > .0001f && Vector3.Angle(Vector3.ProjectOnPlane(direction, Vector3.up), flat) > angle / 2 ||
                !m_hitThroughWalls && Physics.Linecast(origin, point, s_wallMask, QueryTriggerInteraction.Ignore)) continue;
            target.Damage(MakeHit(target, point, flat.sqrMagnitude > .0001f ? flat.normalized : direction));
            hitAny = true;
            if (!m_multiHit) break;
        }
        if (!hitAny) return;
        // A landed swing pauses the attacker's animation for a moment.
        m_character.GetComponent<CharacterAnimEvent>().FreezeFrame(.15f);
        if (m_character is Player player) player.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    HitData MakeHit(Character target, Vector3 point, Vector3 direction)
    {
        var shared = m_weapon.m_shared;
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(), m_point = point, m_dir = direction, m_hitCollider = target.GetCollider(),
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            m_ranged = m_attackType == AttackType.Projectile, m_dodgeable = shared.m_dodgeable, m_blockable = shared.m_blockable,
            m_pushForce = shared.m_attackForce * m_forceMultiplier, m_staggerMultiplier = m_staggerMultiplier,
            m_skill = shared.m_skillType, m_skillRaiseAmount = m_raiseSkillAmount,
        };
        hit.SetAttacker(m_character);
        ModifyDamage(hit, m_character is Player player ? player.GetRandomSkillFactor(shared.m_skillType) : 1);
        return hit;
    }

    void ModifyDamage(HitData hitData, float damageFactor) => hitData.m_damage.Modify(damageFactor);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_quality = 1;
        public int m_worldLevel;
        public int m_stack = 1;
        /// <summary>
        /// This stub returns the shared base damages and ignores quality and world level, which the
        /// game uses to scale the damage.
        /// </summary>
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public class SharedData
        {
            public string m_name = "";
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new() { m_attackType = Attack.AttackType.None };
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 20;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1;
            public float m_backstabBonus = 1;
            public bool m_blockable = true;
            public bool m_dodgeable = true;
            public int m_hitVariant;
            public int m_toolTier;
        }
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce;
        public void Modify(float multiplier) { m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; }
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public bool m_ranged, m_dodgeable, m_blockable;
    public float m_pushForce, m_backstabBonus = 1, m_staggerMultiplier = 1, m_skillLevel, m_skillRaiseAmount = 1;
    public short m_toolTier, m_itemLevel;
    public byte m_itemWorldLevel;
    public Skills.SkillType m_skill;
    public int m_statusEffectHash, m_variant;
    ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : default;
    public Character GetAttacker()
    {
        var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return instance ? instance.GetComponent<Character>() : null;
    }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11 }
}

public class StatusEffect : Object
{
    public int NameHash() => name.Aggregate(17, (hash, c) => hash * 31 + c);
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new();
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (var effect in m_statusEffects) effect.ModifyAttack(skill, ref hitData);
    }
}

public class EffectList
{
    public sealed class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Creates each enabled prefab's instance, playing its sound, for two seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID characterID)
    {
        var instances = new List<GameObject>();
        foreach (var data in m_effectPrefabs)
        {
            if (!data.m_enabled || !data.m_prefab) continue;
            var instance = new GameObject(data.m_prefab.name + "(Clone)");
            instance.transform.position = basePos;
            var sound = data.m_prefab.GetComponent<AudioSource>();
            if (sound)
            {
                var audio = instance.AddComponent<AudioSource>();
                audio.clip = sound.clip;
                audio.Play();
            }
            Object.Destroy(instance, 2);
            instances.Add(instance);
        }
        return instances.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips;
}
