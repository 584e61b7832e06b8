// Stand-in for the game's world and prefabs: the ground, the network and scene objects, a player,
// hostile humanoids and the weapons they hold, built the way the game's prefabs are laid out
// (body, capsule, animator with its states and events, animation sync, equipment, AI, loot).
using System.Collections.Generic;
using UnityEngine;

public static class Prefabs
{
    static readonly Dictionary<string, (Attack.AttackType type, string animation, int chain, Skills.SkillType skill, float damage, float range)> s_weapons = new()
    {
        ["sword"] = (Attack.AttackType.Horizontal, "swing_longsword", 3, Skills.SkillType.Swords, 20, 2),
        ["mace"] = (Attack.AttackType.Vertical, "swing_mace", 0, Skills.SkillType.Clubs, 20, 2),
        ["atgeir"] = (Attack.AttackType.Area, "atgeir_secondary", 0, Skills.SkillType.Polearms, 16, 2.5f),
        ["fists"] = (Attack.AttackType.Horizontal, "punch", 2, Skills.SkillType.Unarmed, 6, 1.5f),
        ["bow"] = (Attack.AttackType.Projectile, "bow_fire", 0, Skills.SkillType.Bows, 15, 30),
        ["club"] = (Attack.AttackType.Vertical, "swing_club", 0, Skills.SkillType.Clubs, 10, 2),
    };

    /// <summary>The ground, the world's network and scene, and the camera.</summary>
    public static void StartWorld()
    {
        var ground = new GameObject("terrain", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        ground.GetComponent<BoxCollider>().center = new Vector3(0, -.5f, 0);
        ground.GetComponent<BoxCollider>().size = new Vector3(500, 1, 500);
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene));
        new GameObject("Main Camera", typeof(GameCamera));
    }

    public static ItemDrop.ItemData Weapon(string name)
    {
        var (type, animation, chain, skill, damage, range) = s_weapons[name];
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = name;
        item.m_shared.m_skillType = skill;
        item.m_shared.m_damages = skill is Skills.SkillType.Swords or Skills.SkillType.Polearms ? new() { m_slash = damage } : new() { m_blunt = damage };
        item.m_shared.m_attack = new() { m_attackType = type, m_attackAnimation = animation, m_attackChainLevels = chain, m_attackRange = range };
        return item;
    }

    public static Player Player(Vector3 position)
    {
        var player = Character<Player>("Player", position, 100, false);
        player.m_unarmedWeapon = Weapon("fists");
        var hit = new GameObject("sfx_perfectblock", typeof(AudioSource));
        hit.GetComponent<AudioSource>().clip = new AudioClip { name = "perfect_block" };
        player.m_perfectBlockEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hit } };
        var dodge = new GameObject("sfx_dodge", typeof(AudioSource));
        dodge.GetComponent<AudioSource>().clip = new AudioClip { name = "dodge" };
        player.m_dodgeEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = dodge } };
        hit.SetActive(false);
        dodge.SetActive(false);
        return player;
    }

    /// <summary>A hostile humanoid with a club, or a bow when ranged, that drops what it is given.</summary>
    public static Humanoid Enemy(string name, Vector3 position, float health, bool ranged, string drop = null, int amount = 0)
    {
        var enemy = Character<Humanoid>(name, position, health, true);
        enemy.m_rightItem = Weapon(ranged ? "bow" : "club");
        var crit = new GameObject("sfx_crit", typeof(ZSFX), typeof(AudioSource));
        crit.GetComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = "critical_hit" } };
        crit.SetActive(false);
        enemy.m_critHitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = crit } };
        if (drop != null)
            enemy.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = new GameObject(drop), m_amountMin = amount });
        return enemy;
    }

    static T Character<T>(string name, Vector3 position, float health, bool hostile) where T : Humanoid
    {
        var gameObject = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        gameObject.transform.position = position;
        var capsule = gameObject.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0, .9f, 0);
        capsule.radius = .4f;
        capsule.height = 1.8f;
        gameObject.AddComponent<Rigidbody>();
        gameObject.AddComponent<Animator>().runtimeAnimatorController = Controller();
        foreach (var type in new[] { typeof(ZSyncAnimation), typeof(CharacterAnimEvent), typeof(VisEquipment) }) gameObject.AddComponent(type);
        if (hostile) gameObject.AddComponent<BaseAI>();
        var hand = new GameObject("RightHand").transform;
        hand.SetParent(gameObject.transform);
        hand.localPosition = new Vector3(.35f, 1.2f, .3f);
        var model = new GameObject("weapon", typeof(MeshFilter), typeof(MeshRenderer));
        model.transform.SetParent(hand);
        model.transform.localPosition = new Vector3(0, 0, .6f);
        var equipment = gameObject.GetComponent<VisEquipment>();
        equipment.m_rightHand = hand;
        equipment.SetRightItem(model);
        var character = gameObject.AddComponent<T>();
        character.m_name = name;
        character.m_health = health;
        if (hostile) gameObject.AddComponent<CharacterDrop>();
        return character;
    }

    /// <summary>Idle, stagger, block recovery, dodge and each weapon's swing, its hit frame half way.</summary>
    static RuntimeAnimatorController Controller()
    {
        var controller = new RuntimeAnimatorController();
        void State(string name, string tag, float length, bool loop = false, params AnimationEvent[] events)
        {
            controller.states.Add(new AnimatorState { name = name, tag = tag, clip = new AnimationClip { name = name, length = length, isLooping = loop, events = events } });
            controller.parameters.Add(new AnimatorControllerParameter { name = name, type = AnimatorControllerParameterType.Trigger });
        }
        State("idle", "", 1, true);
        State("stagger", "stagger", 1);
        State("blockhit", "freeze", .4f);
        State("dodge", "dodge", .6f);
        foreach (var (_, animation, chain, _, _, _) in s_weapons.Values)
            for (int level = 0; level < System.Math.Max(1, chain); level++)
                State(chain > 1 ? animation + level : animation, "attack", 1, false,
                    new AnimationEvent { functionName = "OnWeaponTrailStart", time = .25f },
                    new AnimationEvent { functionName = "OnAttackTrigger", time = .5f });
        controller.parameters.Add(new AnimatorControllerParameter { name = "blocking", type = AnimatorControllerParameterType.Bool });
        return controller;
    }
}
