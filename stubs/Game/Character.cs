// Stand-in for the game's characters: Character, Humanoid, Player, their AI, animation sync, loot
// and equipment. Members carry the game's names, signatures and private fields that the plug-in
// resolves and patches; behaviour is the plain game rule the plug-in's code relies on.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }
    static readonly List<Character> s_characters = new();
    static Character() => Loop.Physics += StepBodies;
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100;
    public bool m_tamed, m_boss;
    public bool m_staggerWhenBlocked = true;
    public EffectList m_critHitEffects = new();
    protected Rigidbody m_body;
    protected Vector3 m_pushForce;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected BaseAI m_baseAI;
    protected CapsuleCollider m_collider;
    protected Vector3 m_moveDir;
    bool m_dead;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponent<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_collider = GetComponent<CapsuleCollider>();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var character in s_characters)
            if (Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }

    /// <summary>
    /// The identifier here is built from the Unity instance ID with a fixed first part of 1, unlike
    /// the game, where it comes from the character's networked object.
    /// </summary>
    public ZDOID GetZDOID() => new(1, (uint)GetInstanceID());
    public bool IsOwner() => true; // every character here lives in this process
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position;
    public CapsuleCollider GetCollider() => m_collider;
    public float GetHealth() => m_health;
    public bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    /// <summary>
    /// Teleporting, cutscene and flying are always false in this stub; the game derives them from
    /// the character's actual state.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool IsFlying() => false;
    /// <summary>
    /// In this stub a character counts as on the ground only when its height is below 0.1, not when
    /// it touches a surface as in the game.
    /// </summary>
    public bool IsOnGround() => transform.position.y < .1f;
    public virtual bool IsDodgeInvincible() => false;
    public BaseAI GetBaseAI() => m_baseAI;
    protected bool InState(string tag) => m_animator && (m_animator.GetCurrentAnimatorStateInfo(0).IsTag(tag) ||
        m_animator.IsInTransition(0) && m_animator.GetNextAnimatorStateInfo(0).IsTag(tag));
    public bool IsStaggering() => InState("stagger");
    public bool CanMove() => !IsDead() && !IsStaggering() && !InState("freeze");

    /// <summary>
    /// This stub ignores the force direction and only fires the animation trigger locally; the game
    /// sends the stagger to the owner as a remote call.
    /// </summary>
    public void Stagger(Vector3 forceDirection) => m_zanim.SetTrigger("stagger");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit.m_dodgeable && IsDodgeInvincible()) return;
        // A blocked hit only pushes back, a little.
        if (this is Humanoid humanoid && humanoid.IsBlocking() && humanoid.BlockAttack(hit, hit.GetAttacker()))
        {
            m_pushForce += hit.m_dir * (hit.m_pushForce * .1f);
            return;
        }
        // A hit on a staggering character is critical: double damage and the critical effect.
        if (IsStaggering())
        {
            hit.m_damage.Modify(2);
            m_critHitEffects.Create(hit.m_point, Quaternion.identity, null, 1, -1, GetZDOID());
        }
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (m_dead) return;
        m_health -= hit.GetTotalDamage();
        m_pushForce += hit.m_dir * hit.m_pushForce;
        if (m_health > 0) return;
        m_health = 0;
        m_dead = true;
        var drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        Destroy(gameObject);
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        UpdateRotation(360, dt, false);
        UpdateWalking(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected float UpdateRotation(float turnSpeed, float dt, bool smooth)
    {
        var target = m_baseAI ? m_baseAI.GetTargetCreature() : null;
        if (!target || !CanMove()) return 0;
        var delta = target.transform.position - transform.position;
        delta.y = 0;
        if (delta.sqrMagnitude < .01f) return 0;
        // Turns about the vertical axis only, the shorter way round.
        float yaw = transform.eulerAngles.y;
        float turn = Mathf.Clamp(((Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg - yaw) % 360 + 540) % 360 - 180, -turnSpeed * dt, turnSpeed * dt);
        transform.rotation = Quaternion.Euler(0, yaw + turn, 0);
        return Mathf.Abs(turn);
    }

    /// <summary>Moves by the move direction and the decaying push; gravity down to the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        if (!m_body) return;
        var velocity = m_moveDir * 4 + m_pushForce;
        velocity.y = m_body.linearVelocity.y;
        m_body.linearVelocity = velocity;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, 8 * dt);
    }

    /// <summary>The physics step: a pending MovePosition, else velocity and gravity.</summary>
    internal static void StepBodies()
    {
        foreach (var character in s_characters.ToArray())
        {
            var body = character.m_body;
            if (!body || body.Step()) continue;
            var velocity = body.linearVelocity;
            var position = body.position;
            if (body.useGravity && (position.y > 0 || velocity.y > 0)) velocity.y -= 9.81f * Time.fixedDeltaTime;
            position += velocity * Time.fixedDeltaTime;
            if (position.y < 0) { position.y = 0; velocity.y = 0; }
            body.linearVelocity = velocity;
            body.position = position;
        }
    }
}

public class Humanoid : Character
{
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_unarmedWeapon;
    protected bool m_blocking;
    protected float m_blockTimer;
    public EffectList m_perfectBlockEffect = new();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;
    public bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone() || InState("attack");
    public bool IsBlocking() => m_blocking && !InAttack();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || !CanMove()) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon, m_previousAttack)) return false;
        m_currentAttack = m_previousAttack = attack;
        return true;
    }

    /// <summary>Animation event at the weapon's hit frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();

    /// <summary>Animation event where the weapon trail starts; the trail itself is rendering.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnWeaponTrailStart() { }

    /// <summary>
    /// A block within a quarter second of raising the shield is perfect: the attacker is staggered
    /// and the perfect-block effect plays. Every block holds a short recovery.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!hit.m_blockable) return false;
        bool perfect = m_blockTimer < .25f;
        if (perfect)
        {
            m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity, transform, 1, -1, GetZDOID());
            if (attacker) attacker.Stagger(-hit.m_dir);
        }
        m_zanim.SetTrigger("blockhit");
        return true;
    }

    protected virtual void LateUpdate()
    {
        m_blockTimer += Time.deltaTime;
        m_currentAttack?.Update(InState("attack"));
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100;
    public EffectList m_dodgeEffects = new();
    public EffectList m_perfectDodgeEffects = new();
    readonly Dictionary<Skills.SkillType, float> m_skills = new();
    readonly SEMan m_seman = new();
    float m_dodgeTimer;
    Vector3 m_lookDir = Vector3.forward;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        if (!m_localPlayer) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public bool InDodge() => m_dodgeTimer > 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsDodgeInvincible() => m_dodgeTimer > .1f;
    /// <summary>
    /// Ghost mode, debug flying, being attached, swimming and being encumbered are fixed to false
    /// in this stub, while the game tracks each of them.
    /// </summary>
    public bool InGhostMode() => false;
    public bool IsDebugFlying() => false;
    public bool IsAttached() => false;
    public bool IsSwimming() => false;
    public bool IsEncumbered() => false;
    public bool IsKnockedBack() => m_pushForce.sqrMagnitude > .01f;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) => m_stamina = Mathf.Max(0, m_stamina - amount);
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.TryGetValue(skill, out var level) ? level : 0;
    public void RaiseSkill(Skills.SkillType skill, float value = 1) => m_skills[skill] = GetSkillLevel(skill) + value;
    public float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Lerp(.5f, 1, GetSkillLevel(skill) / 100);
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetLookDir() => m_lookDir;
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.ShowMessage(type, msg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput() => !Game.IsPaused();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateEyeRotation() => m_lookDir = transform.forward;

    void Update()
    {
        m_dodgeTimer = Mathf.Max(0, m_dodgeTimer - Time.deltaTime);
        if (this != m_localPlayer || !TakeInput()) return;
        // This stub always passes zero mouse look and a zero move direction, and it never passes
        // jump, crouch or run, whereas the game reads these from input.
        SetMouseLook(Vector2.zero);
        SetControls(Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), false, false, false, false, ZInput.GetButtonDown("Dodge"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook) => transform.rotation *= Quaternion.Euler(0, mouseLook.x, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        if (block) m_blockTimer = 0;
        m_blocking = blockHold;
        if (dodge && !InAttack() && HaveStamina(10))
        {
            UseStamina(10);
            m_dodgeTimer = .6f;
            m_zanim.SetTrigger("dodge");
            m_dodgeEffects.Create(transform.position, transform.rotation, transform, 1, -1, GetZDOID());
        }
        // Holding the button keeps on attacking.
        if (!m_blocking && (attack || attackHold)) StartAttack(null, false);
        else if (!m_blocking && (secondaryAttack || secondaryAttackHold)) StartAttack(null, true);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30;
    Character m_targetCreature;
    public Character GetTargetCreature() => m_targetCreature;

    /// <summary>Targets the nearest living enemy in view.</summary>
    void Update() => m_targetCreature = Character.GetAllCharacters()
        .Where(c => c && !c.IsDead() && IsEnemy(GetComponent<Character>(), c) && Vector3.Distance(c.transform.position, transform.position) < m_viewRange)
        .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();

    public static bool IsEnemy(Character a, Character b) =>
        a && b && a != b && a.m_faction != b.m_faction && !(a.IsTamed() && b.IsPlayer()) && !(b.IsTamed() && a.IsPlayer());
}

public class ZSyncAnimation : MonoBehaviour
{
    Animator m_animator;
    void Awake() => m_animator = GetComponent<Animator>();
    public void SetTrigger(string name) => m_animator.SetTrigger(name);
    public void SetBool(string name, bool value) => m_animator.SetBool(name, value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpeed(float speed) => m_animator.speed = speed;
    void FixedUpdate() => SyncParameters(Time.fixedDeltaTime, false);
    /// <summary>Sends the animator's parameters to other clients; one process has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SyncParameters(float dt, bool force) { }
}

/// <summary>Receives animation events; holds the hit pause that freezes the animator, then restores its speed.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    Animator m_animator;
    float m_pauseTimer, m_pauseSpeed = 1;
    void Awake() => m_animator = GetComponent<Animator>();
    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt) => UpdateFreezeFrame(dt);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale) => m_animator.speed = speedScale;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float delay)
    {
        if (m_pauseTimer <= 0) m_pauseSpeed = m_animator.speed;
        m_pauseTimer = delay;
        m_animator.speed = .0001f;
    }
    void UpdateFreezeFrame(float dt)
    {
        if (m_pauseTimer <= 0) return;
        m_pauseTimer -= dt;
        if (m_pauseTimer <= 0) Speed(m_pauseSpeed);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public sealed class Drop { public GameObject m_prefab; public int m_amountMin = 1; }
    public List<Drop> m_drops = new();
    Character m_character;
    void Awake() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drops.Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, d.m_amountMin)).ToList();

    /// <summary>Drops the generated items where the character died.</summary>
    public void OnDeath()
    {
        foreach (var (prefab, amount) in GenerateDropList())
        {
            var item = new GameObject(prefab.name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            item.transform.position = transform.position;
            item.m_itemData.m_stack = amount;
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    GameObject m_rightItemInstance;
    public void SetRightItem(GameObject instance) => m_rightItemInstance = instance;
}

public class GameCamera : MonoBehaviour
{
    void LateUpdate() => UpdateMouseCapture();
    /// <summary>Captures the mouse unless a menu asked for the cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        Cursor.lockState = ZCursor.IsRequested ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = ZCursor.IsRequested;
    }
}
