/*
 * Turns the local player's attack press into a one-strike counter against a nearby enemy, using
 * Harmony hooks on input, enemy melee swings, incoming damage, blocking, effects, animation and
 * loot generation. Presses reach HandleAttack and incoming contacts reach TryDirect; both go
 * through TryQueueStrike, which checks reach, stamina and posture, starts a dash or short step and
 * the custom swing, and stores the reservation in queued. Update and FixedUpdate tick that
 * reservation and its motion; at the swing's hit frame TryFinishImpact hands off to ConfirmImpact,
 * which runs the game's own sweep on a cloned Attack. While that sweep runs, the impact field lets
 * the damage hooks scale damage, collect hits, mark loot for doubling and apply stagger. Static
 * fields carry per-call context from hook prefixes to postfixes and are restored through __state
 * so nested calls do not clobber an outer one.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Mivolor;

/// <summary>
/// Single plugin instance; every static hook reads it through the static plugin field, which stays
/// null until Awake has resolved and patched everything, so hooks are inert otherwise.
/// </summary>
[BepInEx.BepInPlugin(Id, "Issenheim v" + Version, Version)]
public sealed class MivolorPlugin : BepInEx.BaseUnityPlugin {
    private const string Id = "local.valheim.mivolor";
    private const string Version = "1.0.0";
    /// <summary>
    /// Seconds after the hit frame an aerial strike may keep waiting for contact; ground strikes
    /// use a fixed 0.4 s in TryFinishImpact instead.
    /// </summary>
    private const double AirImpactWindow = 0.65;
    /// <summary>
    /// Minimum spacing in seconds between aerial re-aims, so at most AirRetargetLimit corrections
    /// fit inside AirImpactWindow.
    /// </summary>
    private const double AirRetargetInterval = 0.085;
    private const int AirRetargetLimit = 3;
    /// <summary>
    /// Milliseconds the counter pose is held after a confirmed hit, passed to
    /// counterAnimation.HoldPose.
    /// </summary>
    private const int HitHoldMs = 300;
    /// <summary>
    /// Seconds a perfect-block follow-up may stay buffered while the player is still in block
    /// recovery, checked by state.CanResolveBufferedDeflect.
    /// </summary>
    private const double DeflectRecoveryWindow = 0.75;
    /// <summary>
    /// Milliseconds the player is held in the air after an airborne strike lands on its target.
    /// </summary>
    private const int AirHangMs = 400;
    /// <summary>
    /// Static hook context: melee describes the enemy melee trigger currently running and block the
    /// BlockAttack call in progress; each is saved and restored around its call so nested calls see
    /// the right value.
    /// </summary>
    private static MivolorPlugin plugin;
    private static MeleeContact melee;
    private static PerfectBlock block;
    /// <summary>
    /// Follow-up bookkeeping keyed by network object id: the armed True window, buffered Deflect
    /// and Chain follow-ups, chain depth and struck targets.
    /// </summary>
    private readonly CounterState<ZDOID> state = new();
    /// <summary>
    /// Non-null only while ConfirmImpact runs its sweep; the damage and aim hooks use it to
    /// recognise hits that belong to this counter.
    /// </summary>
    private ImpactSweep impact;
    private readonly CounterFeedback feedback = new();
    private readonly CounterAnimation counterAnimation = new();
    private readonly CounterMotion motion = new();
    private readonly ChainLoot loot = new();
    private readonly CounterStagger stagger = new();
    /// <summary>
    /// Hidden transform reused as a substitute sweep origin when the native origin starts inside
    /// the target's collider; destroyed in Unload.
    /// </summary>
    private Transform meleeOriginOverride;
    /// <summary>
    /// The reserved counter; while it is non-null no new reservation can start and the attack input
    /// is swallowed.
    /// </summary>
    private CounterStrike queued;
    private CounterProfile profile;
    private CounterSync sync;
    private readonly CounterSettings settings = new();
    private Harmony harmony;
    /// <summary>
    /// Private game methods and fields bound once in Awake; if any lookup fails, Awake unloads and
    /// the plugin stays inactive.
    /// </summary>
    private System.Func<Player, bool> takeInput;
    private System.Action<Player> updateEye;
    private System.Action<Attack> meleeSweep;
    private System.Action<Attack, HitData, float> modifyMeleeDamage;
    private System.Action<Attack> areaSweep;
    private AccessTools.FieldRef<Attack, Humanoid> attackCharacter;
    private AccessTools.FieldRef<Attack, int> attackComboIndex;
    private AccessTools.FieldRef<Attack, ItemDrop.ItemData> attackWeapon;
    private AccessTools.FieldRef<Character, Vector3> pushForce;
    private AccessTools.FieldRef<Character, ZSyncAnimation> animation;
    private AccessTools.FieldRef<Character, Animator> playerAnimator;
    private AccessTools.FieldRef<Humanoid, Attack> nativeAttack;
    private AccessTools.FieldRef<Character, Rigidbody> body;
    private System.Action<CharacterAnimEvent, float> updateFreezeFrame;
    /// <summary>
    /// Last seen local player and world; when either changes, BlockedReason drops loot marks,
    /// stagger, input state and the animation.
    /// </summary>
    private Player activePlayer;
    private ZNet activeWorld;
    /// <summary>
    /// Incremented for every melee trigger to give each MeleeContact an id used in trace text.
    /// </summary>
    private long attackSequence;
    private int obstructionMask;
    /// <summary>
    /// Shared scratch list for range queries, cleared before and after each use so stale characters
    /// never leak between searches.
    /// </summary>
    private readonly List<Character> candidates = [];
    /// <summary>
    /// True while ConfirmImpact runs the sweep; blocks new reservations and nested confirmations,
    /// and lets incoming hits pass through AtContact unchanged.
    /// </summary>
    private bool resolving;
    /// <summary>
    /// Set once a counter has taken a press; the still-held button is swallowed until it is
    /// released or pressed again, so it cannot become a vanilla attack.
    /// </summary>
    private bool suppressHeldAttack;
    private int consumedAttackFrame = -1;
    /// <summary>
    /// pendingAttack means a True window is armed and the vanilla attack is withheld until
    /// attackDeadline; pendingSecondary remembers which button armed it.
    /// </summary>
    private bool pendingAttack;
    private bool pendingSecondary;
    private bool bufferedSecondary;
    /// <summary>
    /// Real-time gate that limits buffered Deflect retries to one every 50 ms.
    /// </summary>
    private double nextDeflectAttempt;
    /// <summary>
    /// Push force before a perfect block's damage, the push that block added, and a flag asking
    /// AfterContact to capture it; IsBlockPush compares against the captured push.
    /// </summary>
    private Vector3 blockPushBeforeDamage;
    private Vector3 deflectBlockPush;
    private bool captureDeflectBlockPush;
    /// <summary>
    /// Set from state.Confirm after a hit; while true a non-Chain counter may start during the
    /// starter's recovery, and the player is no longer kept invulnerable by the running animation.
    /// </summary>
    private bool starterReadyDuringRecovery;
    private double attackDeadline;
    private AccessTools.FieldRef<Humanoid, VisEquipment> equipment;
    private AccessTools.FieldRef<VisEquipment, GameObject> rightHandModel;
    /// <summary>
    /// Compared with Time.frameCount in TryDirect so a live button edge is only sampled when no
    /// attack has been recorded for this frame.
    /// </summary>
    private int lastAttackFrame = -1;

    private static readonly System.Guid SupportedGame = new("b3cf4adf-0876-4019-8324-77f50fd4f5af");

    /// <summary>
    /// Creates the config profile first so settings exist even when the game build does not match
    /// and the plugin stays unpatched.
    /// </summary>
    private void Awake() {
        profile = new(Config);
        // Compares the game assembly's module version id with a fixed id; any other build disables
        // the plugin before anything is patched.
        var module = typeof(Character).Module.ModuleVersionId;
        if (module != SupportedGame) {
            Logger.LogWarning($"Issenheim disabled for unsupported Valheim assembly {module}.");
            return;
        }
        // Every Resolve and Patch throws on a missing or mismatched member; the catch unloads
        // whatever was already patched, so the plugin is either fully hooked or not at all.
        try {
            takeInput = (System.Func<Player, bool>)Resolve(typeof(Player), "TakeInput", typeof(bool)).CreateDelegate(typeof(System.Func<Player, bool>));
            updateEye = (System.Action<Player>)Resolve(typeof(Player), "UpdateEyeRotation", typeof(void)).CreateDelegate(typeof(System.Action<Player>));
            // Layers that block line of sight for Geometry, movement and sweep-origin checks; zero
            // means none of the named layers exist.
            obstructionMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            if (obstructionMask == 0) throw new System.InvalidOperationException("No obstruction layers found.");
            harmony = new Harmony(Id);
            // Server sync is created before the connection hook is patched, because
            // ObserveConnection forwards new peers to it.
            sync = new CounterSync(profile.SyncOptions(), OnServerSettingsChanged);
            Patch(typeof(ZNet), "OnNewConnection", typeof(void), null, "ObserveConnection", null, typeof(ZNetPeer));
            meleeSweep = (System.Action<Attack>)Resolve(typeof(Attack), "DoMeleeAttack", typeof(void)).CreateDelegate(typeof(System.Action<Attack>));
            modifyMeleeDamage = (System.Action<Attack, HitData, float>)Resolve(typeof(Attack), "ModifyDamage", typeof(void), typeof(HitData), typeof(float)).CreateDelegate(typeof(System.Action<Attack, HitData, float>));
            areaSweep = (System.Action<Attack>)Resolve(typeof(Attack), "DoAreaAttack", typeof(void)).CreateDelegate(typeof(System.Action<Attack>));
            attackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
            attackComboIndex = AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
            attackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
            body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
            pushForce = AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");
            updateFreezeFrame = (System.Action<CharacterAnimEvent, float>)Resolve(typeof(CharacterAnimEvent), "UpdateFreezeFrame", typeof(void), typeof(float)).CreateDelegate(typeof(System.Action<CharacterAnimEvent, float>));
            animation = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
            playerAnimator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
            nativeAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
            equipment = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
            rightHandModel = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
            Patch(typeof(Attack), "OnAttackTrigger", typeof(void), "MeleeStart", null, "MeleeEnd");
            Patch(typeof(Character), "RPC_Damage", typeof(void), "AtContact", "AfterContact", null, typeof(long), typeof(HitData));
            Patch(typeof(Player), "IsDodgeInvincible", typeof(bool), null, "AddMivolorInvulnerability", null);
            Patch(typeof(Humanoid), "BlockAttack", typeof(bool), "BlockStart", "BlockDone", "BlockEnd", typeof(HitData), typeof(Character));
            Patch(typeof(EffectList), "Create", typeof(GameObject[]), null, "EffectCreated", null, typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID));
            Patch(typeof(Player), "SetControls", typeof(void), "InterceptAttack", null, null, typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool));
            Patch(typeof(Humanoid), "OnAttackTrigger", typeof(void), "AtWeaponImpact", null, null);
            Patch(typeof(Humanoid), "OnWeaponTrailStart", typeof(void), "AllowNativeAttackEvent", null, null);
            Patch(typeof(Humanoid), "StartAttack", typeof(bool), null, "NativeAttackStarted", null, typeof(Character), typeof(bool));
            Patch(typeof(Player), "SetMouseLook", typeof(void), "AllowLook", null, null, typeof(Vector2));
            Patch(typeof(GameCamera), "UpdateMouseCapture", typeof(void), "AllowMouseCapture", null, null);
            Patch(typeof(CharacterAnimEvent), "CustomFixedUpdate", typeof(void), null, "RefreshPlayback", null, typeof(float));
            Patch(typeof(CharacterAnimEvent), "Speed", typeof(void), null, "NativePlaybackSpeed", null, typeof(float));
            Patch(typeof(CharacterAnimEvent), "FreezeFrame", typeof(void), "BeforeNativeFreeze", "RefreshPlayback", null, typeof(float));
            Patch(typeof(ZSyncAnimation), "SetSpeed", typeof(void), null, "NativePlaybackSpeed", null, typeof(float));
            Patch(typeof(ZSyncAnimation), "SyncParameters", typeof(void), "RefreshPlayback", null, null, typeof(float), typeof(bool));
            Patch(typeof(Character), "UpdateRotation", typeof(float), "HoldFacing", null, null, typeof(float), typeof(float), typeof(bool));
            Patch(typeof(Character), "UpdateWalking", typeof(void), null, "AlignCharacter", null, typeof(float));
            Patch(typeof(Character), "Damage", typeof(void), "BeforeSweepDamage", "AfterSweepDamage", null, typeof(HitData));
            Patch(typeof(Character), "ApplyDamage", typeof(void), "AllowDamage", null, null, typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier));
            Patch(typeof(Attack), "GetMeleeAttackDir", typeof(void), null, "AimMeleeSweep", null, typeof(Transform).MakeByRefType(), typeof(Vector3).MakeByRefType());
            Patch(typeof(CharacterDrop), "GenerateDropList", typeof(List<KeyValuePair<GameObject, int>>), "BeforeDropList", "AfterDropList", null);
            // Assigned only after every hook is in place, so hooks that fire during patching still
            // see a null plugin and do nothing.
            plugin = this;
            Logger.LogInfo($"Issenheim ready for Valheim assembly {module}. Solo and co-op.");
        } catch (System.Exception error) {
            Unload();
            Logger.LogError($"Issenheim could not validate its hooks: {error}");
        }
    }

    /// <summary>
    /// Looks only at methods declared on the given type with the exact parameter list, and also
    /// requires an instance method with the expected return type; anything else throws so Awake
    /// aborts.
    /// </summary>
    private static System.Reflection.MethodInfo Resolve(System.Type type, string name, System.Type result, params System.Type[] parameters) {
        var method = AccessTools.DeclaredMethod(type, name, parameters);
        if (method == null || method.IsStatic || method.ReturnType != result) throw new System.MissingMethodException(type.FullName, name);
        return method;
    }

    /// <summary>
    /// Hook names refer to static methods on this class; a null name skips that hook kind.
    /// </summary>
    private void Patch(System.Type type, string name, System.Type result, string prefix, string postfix, string finalizer, params System.Type[] parameters) => harmony.Patch(
        Resolve(type, name, result, parameters),
        prefix: prefix != null ? new(typeof(MivolorPlugin), prefix) : null,
        postfix: postfix != null ? new(typeof(MivolorPlugin), postfix) : null,
        finalizer: finalizer != null ? new(typeof(MivolorPlugin), finalizer) : null);

    private void OnDestroy() => Unload();

    /// <summary>
    /// Clears the static plugin first so any hook that still fires becomes a no-op, then releases
    /// sync, input, animation, feedback, stagger and the origin transform before removing all
    /// patches.
    /// </summary>
    private void Unload() {
        plugin = null;
        sync?.Dispose();
        sync = null;
        ResetInput();
        melee = null;
        block = null;
        counterAnimation.Stop(restorePose: true);
        settings.Close();
        feedback.Dispose();
        stagger.Clear();
        if (meleeOriginOverride) Destroy(meleeOriginOverride.gameObject);
        meleeOriginOverride = null;
        harmony?.UnpatchAll(Id);
        harmony = null;
    }

    private static void ObserveConnection(ZNet __instance, ZNetPeer __0) => plugin?.sync?.ObservePeer(__instance, __0);

    /// <summary>
    /// When the server takes over or releases the settings, any reservation, animation and stagger
    /// built under the old settings is discarded.
    /// </summary>
    private void OnServerSettingsChanged() {
        ResetInput();
        counterAnimation.Stop(restorePose: true);
        stagger.Clear();
        Logger.LogInfo(sync?.FollowingServer ?? false ? "Issenheim is using this server's settings." : "Issenheim restored local settings.");
    }

    /// <summary>
    /// Real time, unaffected by Time.timeScale; every window, expiry and throttle in this class is
    /// measured on this clock.
    /// </summary>
    private static double Now => Time.realtimeSinceStartupAsDouble;

    private bool Ready(Player player) => BlockedReason(player) == null;

    /// <summary>
    /// Returns the first reason the player cannot counter, or null when ready. It has side effects:
    /// it lets sync observe the world and resets all counter state whenever the local player or
    /// world instance changes.
    /// </summary>
    private string BlockedReason(Player player) {
        var world = ZNet.instance;
        sync?.ObserveWorld(world);
        var local = Player.m_localPlayer;
        if (!ReferenceEquals(activePlayer, local) || !ReferenceEquals(activeWorld, world)) {
            loot.Clear();
            stagger.Clear();
            ResetInput();
            counterAnimation.Stop(restorePose: true);
            activePlayer = local;
            activeWorld = world;
        }
        if (sync?.Waiting(Now) ?? false) return "waiting for server settings";
        if (!profile.Enabled.Value) return "disabled in config";
        if (settings.Open) return "Mivolor settings open";
        if (!world || world.IsDedicated()) return "no local player world";
        if (!player || player != local || !player.IsOwner()) return "local player is not ready";
        if (Game.IsPaused() || Time.timeScale <= 0f) return "game paused";
        if (player.IsDead()) return "player dead";
        if (player.IsTeleporting() || player.InCutscene()) return "player spawning, teleporting, or in a cutscene";
        if (player.InGhostMode() || player.IsDebugFlying()) return "player in ghost mode or debug flight";
        return null;
    }

    /// <summary>
    /// Checks posture only. Dodge, stagger, attachment, swimming, a foreign attack or knockback
    /// reject; free movement accepts. When cancelBlockRecovery is set, a knockback equal to the
    /// recorded block push is tolerated, and a player who cannot move is accepted only if
    /// unencumbered and the animator is in, or blending into, a state tagged "freeze".
    /// </summary>
    private bool CanCounter(Player player, bool cancelBlockRecovery = false) {
        // Dodging, stagger, grab, or water traversal invalidates a reservation.
        if (player.InDodge() || player.IsStaggering() || player.IsAttached() || player.IsSwimming() ||
            (player.InAttack() && !counterAnimation.Owns(player)) ||
            (player.IsKnockedBack() && (!cancelBlockRecovery || !IsBlockPush(player)))) return false;
        if (player.CanMove()) return true;
        // Recovery normally suppresses counters until the attack animation
        // returns control. Deflection alone cancels its block-specific
        // stagger; unrelated movement from a player in another resumable
        // state, such as inventory, is left untouched.
        if (!cancelBlockRecovery || player.IsEncumbered()) return false;
        var animator = playerAnimator(player);
        if (animator) return animator.GetCurrentAnimatorStateInfo(0).IsTag("freeze") ||
                (animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).IsTag("freeze"));
        return false;
    }

    /// <summary>
    /// True when a deflect push was recorded and the current push is no larger than it and points
    /// the same way within dot 0.995 (about 5.7°). Recorded (2,0,0) and current (1.5,0,0.1) give
    /// dot ≈ 0.998, so it matches.
    /// </summary>
    private bool IsBlockPush(Player player) {
        var force = pushForce(player);
        return deflectBlockPush.sqrMagnitude > 0.0001f && force.sqrMagnitude <= deflectBlockPush.sqrMagnitude + 0.0001f &&
            Vector3.Dot(force.normalized, deflectBlockPush.normalized) > 0.995f;
    }

    /// <summary>
    /// Runs as the Play callback for Deflect strikes. Calls the game's UpdateFreezeFrame with
    /// float.MaxValue on the player's animation event component, zeroes the push only if it is
    /// still the recorded block push, and forgets that push so it is not matched again.
    /// </summary>
    private void CancelBlockRecovery(Player player) {
        var animEvent = playerAnimator(player).GetComponent<CharacterAnimEvent>();
        if (!animEvent) animEvent = player.GetComponentInChildren<CharacterAnimEvent>();
        if (animEvent) updateFreezeFrame(animEvent, float.MaxValue);
        if (IsBlockPush(player)) pushForce(player) = Vector3.zero;
        deflectBlockPush = Vector3.zero;
        // A local weapon swing continues running in its animator state while
        // Blocking() suppresses triggers. Clear the blocking flag so the
        // Mivolor swing can enter without resetting the weapon layer.
        animation(player).SetBool("blocking", false);
    }

    /// <summary>
    /// Per frame: tick sync and animation, poll settings, then decide readiness. Buffered deflect
    /// runs before the strike tick, and the chain buffer runs last, so a chain can only queue after
    /// any reservation from this frame has been resolved or cleared.
    /// </summary>
    private void Update() {
        if (plugin != this) return;
        sync?.Tick(ZNet.instance, Now);
        counterAnimation.Tick();
        var player = Player.m_localPlayer;
        settings.Poll(player && ZNet.instance);
        var allowed = Ready(player);
        if (allowed) stagger.Tick(Now); else stagger.Clear();
        var active = allowed && player && takeInput(player);
        feedback.Tick(active);
        // Buffered follow-ups remain alive through their brief reaction recovery.
        if (active && player) {
            TickBufferedDeflect(player);
            TickStrike(player);
            TickBufferedChain(player);
        }
        // Not ready wipes all input state; ready but not taking input (menus, chat) drops only the
        // armed windows, the buffers and the reservation.
        if (!allowed) ResetInput();
        else if (!active) {
            pendingAttack = false;
            state.ClearBufferedDeflect();
            state.TakeBufferedChain();
            state.ClearDirect();
            ClearStrike();
        }
    }

    /// <summary>
    /// Applies the counter facing after animation, and samples the weapon position every frame
    /// while the reservation still waits for its hit frame.
    /// </summary>
    private void LateUpdate() {
        if (plugin != this) return;
        settings.ShowCursor();
        AlignCharacter(Player.m_localPlayer);
        if (queued is { HitAt: null } && Player.m_localPlayer is { } pending) feedback.SampleSwing(pending);

        feedback.Draw();
    }

    private static void RefreshPlayback(Animator ___m_animator) =>
        plugin?.counterAnimation.RefreshPlayback(___m_animator);

    private static void NativePlaybackSpeed(Animator ___m_animator, float __0) =>
        plugin?.counterAnimation.RefreshPlayback(___m_animator, __0);

    private static void BeforeNativeFreeze(Animator ___m_animator) {
        plugin?.counterAnimation.BeforeNativeFreeze(___m_animator);
    }

    /// <summary>
    /// Prefix on the turn update: returning false skips the game's rotation step with a zero result
    /// while the counter holds the player facing its target.
    /// </summary>
    private static bool HoldFacing(Character __instance, ref float __result) {
        if (!TryAlignCharacter(__instance)) return true;
        // Suppress the vanilla turn without cancelling its locomotion state.
        __result = 0f;
        return false;
    }

    private static void AlignCharacter(Character __instance) => TryAlignCharacter(__instance);

    /// <summary>
    /// Turns the player toward the target only while the counter animation owns the local player
    /// and the target is alive and owned by this client.
    /// </summary>
    private static bool TryAlignCharacter(Character __instance) {
        var plugin = MivolorPlugin.plugin;
        if (plugin is null || __instance is not Player player || !plugin.counterAnimation.Owns(player) ||
            plugin.counterAnimation.Target is not { } target || !target || target.IsDead() || !target.IsOwner()) return false;
        plugin.FaceTarget(player, target);
        return true;
    }

    private void OnGUI() { if (plugin == this) settings.Draw(profile, sync?.FollowingServer ?? false); }
    /// <summary>
    /// Skips the game's mouse capture while the settings window is open and keeps the cursor
    /// visible instead.
    /// </summary>
    private static bool AllowMouseCapture() {
        var plugin = MivolorPlugin.plugin;
        if (plugin is not { } || !plugin.settings.Open) return true;
        plugin.settings.ShowCursor();
        return false;
    }
    /// <summary>
    /// Returns false, which skips mouse look, only for the local player while settings are open.
    /// </summary>
    private static bool AllowLook(Player __instance) =>
        plugin is not { } reference || !reference.settings.Open || __instance != Player.m_localPlayer;

    /// <summary>
    /// Replaces the game's weapon-trigger handler for humanoids the counter animation owns. The
    /// first trigger on a pending reservation stamps HitAt and tries the impact at once; later
    /// triggers are only swallowed.
    /// </summary>
    private static bool AtWeaponImpact(Humanoid __instance) {
        var plugin = MivolorPlugin.plugin;
        if (plugin is not { } || !plugin.counterAnimation.Owns(__instance)) return true;
        if (__instance is Player player && plugin.queued is { HitAt: null } pending) {
            plugin.feedback.SampleSwing(player);
            pending.HitAt = Now;
            plugin.TryFinishImpact(player, pending);
        }
        // Verified counters own their weapon feedback until cleanup.
        return false;
    }

    // Player's async start callback does not retain StartAttack's source.
    private static bool AllowNativeAttackEvent(Humanoid __instance) =>
        plugin == null || !plugin.counterAnimation.Owns(__instance);

    /// <summary>
    /// Postfix: when a native attack really started on a humanoid the counter animation owned, the
    /// counter animation stops without restoring its pose.
    /// </summary>
    private static void NativeAttackStarted(Humanoid __instance, bool __result) {
        if (!__result || MivolorPlugin.plugin is not { } plugin || !plugin.counterAnimation.Owns(__instance)) return;
        // A native swing that started replaces the Mivolor animation.
        plugin.counterAnimation.Stop(restorePose: false);
    }

    /// <summary>
    /// Physics-rate motion for dashes, steps and hovers. Motion stops as soon as readiness, input
    /// or posture fails; a Deflect reservation still accepts block recovery here.
    /// </summary>
    private void FixedUpdate() {
        // Yield only if flight supersedes the engaged snap or the controlled unit goes away.
        if (plugin != this || !motion.NeedsTick) return;
        var player = activePlayer;
        if (!player || !Ready(player) || !takeInput(player) ||
            !CanCounter(player, cancelBlockRecovery: queued?.Kind == CounterKind.Deflect)) {
            motion.Stop();
            return;
        }
        // Keep the committed correction alive while neither side yet owns
        // an animation/hover step, but never let it outlive native control.
        if (counterAnimation.HasStarted || motion.Hovering)
            motion.Tick(player, body(player), obstructionMask, profile.DashSpeed.Value);
        else if (!counterAnimation.Owns(player))
            motion.Stop();
    }

    /// <summary>
    /// Drops every armed window, buffer, recorded block push and the reservation, restoring the
    /// press-handling flags to their idle values.
    /// </summary>
    private void ResetInput() {
        state.Reset();
        starterReadyDuringRecovery = false;
        pendingAttack = false;
        nextDeflectAttempt = 0;
        captureDeflectBlockPush = false;
        deflectBlockPush = Vector3.zero;
        suppressHeldAttack = false;
        consumedAttackFrame = -1;
        ClearStrike();
    }

    /// <summary>
    /// Prefix on the local player's controls. A press TryDirect already took this frame is
    /// swallowed; a press during the starter's swing is buffered as a Chain follow-up, and one in
    /// the Deflect window while block recovery still holds the player as a Deflect follow-up. Any
    /// other press, or an armed True window, goes to HandleAttack with the button that pressed or
    /// armed it.
    /// </summary>
    private static void InterceptAttack(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold) {
        if (plugin is not { } p || __instance != Player.m_localPlayer || !p.Ready(__instance) || !p.takeInput(__instance)) return;
        if (p.consumedAttackFrame == Time.frameCount) {
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            return;
        }
        bool pressed = attack || secondaryAttack;
        bool secondary = !attack && secondaryAttack;
        // Only the first call of a frame carries a new press.
        bool newEdge = pressed && p.lastAttackFrame != Time.frameCount;
        if (pressed) p.lastAttackFrame = Time.frameCount;
        if (pressed && (p.counterAnimation.Owns(__instance)
                ? p.state.TryBufferChain(Now, p.profile.ChainMs.Value / 1000d, p.profile.ChainCap)
                : !p.CanCounter(__instance, cancelBlockRecovery: true) && p.state.TryBufferDeflect(Now, p.profile.DeflectMs.Value / 1000d))) {
            p.bufferedSecondary = secondary;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            return;
        }
        if (p.pendingAttack ? p.pendingSecondary : secondary)
            p.HandleAttack(__instance, ref secondaryAttack, ref secondaryAttackHold, true, newEdge);
        else p.HandleAttack(__instance, ref attack, ref attackHold, false, newEdge);
    }

    // Attack edge is preserved until geometry or the buffer grants the one follow-up.
    private void HandleAttack(Player player, ref bool attack, ref bool held, bool secondary, bool newEdge) {
        if (queued != null || state.HasBufferedDeflect || state.HasBufferedChain) {
            attack = held = false;
            return;
        }
        if (suppressHeldAttack) {
            if (!held) suppressHeldAttack = false;
            else if (attack) suppressHeldAttack = false;
            else {
                attack = held = false;
                return;
            }
        }
        double now = Time.realtimeSinceStartupAsDouble;
        // When the deadline passes without a matching contact, the withheld press is released to
        // the game as a normal attack and the True window is cleared.
        if (pendingAttack) {
            // Survive the SetControls -> TakeInput -> SetControls sequence.
            if (now < attackDeadline && !newEdge) { held = false; return; }
            pendingAttack = false;
            state.ClearDirect();
            attack = true;
            return;
        }
        // Held input is not a new counter opportunity.
        if (!attack) return;
        var weapon = MeleeWeapon(player, secondary);
        if (weapon == null) {
            var current = player.GetCurrentWeapon();
            Trace($"Attack edge passed to vanilla: {current?.m_shared.m_name ?? "no weapon"} has no compatible melee attack on this input.");
            return;
        }
        // A follow-up is chosen by state from its Deflect and Chain windows; if it cannot reserve,
        // the whole follow-up state is reset and this press goes to the game unchanged.
        var followup = state.TakeFollowup(now, profile.DeflectMs.Value / 1000d, profile.ChainMs.Value / 1000d, profile.ChainCap, profile.DeflectEnabled.Value);
        if (followup != null) {
            bool ranged = followup == CounterKind.Deflect && state.DeflectIsRanged;
            var preferred = followup == CounterKind.Chain ? FindChainTarget(player) : FindDeflectTarget();
            if (preferred && TryQueueStrike(player, preferred, weapon, followup.Value, ranged: ranged, secondary: secondary)) {
                attack = held = false;
                suppressHeldAttack = true;
                return;
            }
            state.Reset();
            Trace($"{followup} fell back to normal Attack: no reachable target, low stamina, or unavailable animation.");
            return;
        }
        if (!profile.DirectEnabled.Value) return;
        // An enemy already in a melee windup against the player is countered immediately, with its
        // Attack stored as the threat to confirm.
        var lateWindup = FindLateWindup(player);
        if (lateWindup is { } && nativeAttack(lateWindup) is { } lateAttack
            && TryQueueStrike(player, lateWindup, weapon, CounterKind.True, lateAttack, secondary: secondary)) {
            suppressHeldAttack = true;
            attack = held = false;
            return;
        }
        // With no eligible enemy in range the press is not delayed, so ordinary attacks stay
        // responsive.
        if (!HasPotentialAttacker(player)) {
            Trace("Attack edge passed to vanilla: no eligible attacker in counter range.");
            return;
        }
        pendingAttack = true;
        pendingSecondary = secondary;
        attackDeadline = now + profile.DirectMs.Value / 1000d;
        state.ArmDirect(now);
        attack = held = false;
        Trace("True input armed.");
    }

    /// <summary>
    /// Resolves the stored deflect target id to a live Character; null when the scene or instance
    /// no longer exists.
    /// </summary>
    private Character FindDeflectTarget() {
        var scene = ZNetScene.instance;
        var instance = scene ? scene.FindInstance(state.DeflectTarget) : null;
        return instance ? instance.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Returns the held weapon only if the attack on the chosen button is horizontal, vertical or
    /// area; bows, magic and missing weapons return null.
    /// </summary>
    private static ItemDrop.ItemData MeleeWeapon(Player player, bool secondary) {
        var weapon = player.GetCurrentWeapon();
        var attack = secondary ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
        return attack?.m_attackType is Attack.AttackType.Horizontal or Attack.AttackType.Vertical or Attack.AttackType.Area ? weapon : null;
    }

    /// <summary>
    /// Eligible counter target: a living, non-player, untamed enemy of the player that is not
    /// teleporting, in a cutscene or dodge-invincible, and whose network object this client owns.
    /// </summary>
    private static bool Hostile(Player player, Character target) => target && !target.IsDead() && target.GetHealth() > 0 && !target.IsPlayer() &&
        !target.IsTamed() && !target.IsTeleporting() && !target.InCutscene() && !target.IsDodgeInvincible() && target.IsOwner() && BaseAI.IsEnemy(player, target);

    /// <summary>
    /// Measures from the player's center to the closest point on the target's enabled collider.
    /// Reach 3 accepts a point 2.5 m away (6.25 ≤ 9). With requireClearHit, a line cast on the
    /// obstruction layers must also find nothing. point stays default on early rejection.
    /// </summary>
    private bool Geometry(Player player, Character target, float reach, out Vector3 point, bool requireClearHit = true) {
        point = default;
        if (!Hostile(player, target)) return false;
        var collider = target.GetCollider();
        if (!collider || !collider.enabled) return false;
        var origin = player.GetCenterPoint();
        point = collider.ClosestPoint(origin);
        return (point - origin).sqrMagnitude <= reach * reach && (!requireClearHit || !Physics.Linecast(origin, point, obstructionMask, QueryTriggerInteraction.Ignore));
    }

    /// <summary>
    /// Half the wider horizontal extent of the player's collider plus 0.65; a 0.4 extent gives
    /// 1.05, and no collider gives 0.85.
    /// </summary>
    private static float PointBlank(Player player) {
        var collider = player.GetCollider();
        return collider ? Mathf.Max(collider.bounds.extents.x, collider.bounds.extents.z) + 0.65f : 0.85f;
    }

    /// <summary>
    /// Picks the hostile humanoid that targets the player with an unfinished melee attack and whose
    /// next damage event is the soonest below DirectMs. bestRemaining starts at that window, so 200
    /// ms keeps an enemy 0.15 s from its hit and skips one 0.3 s away.
    /// </summary>
    private Humanoid FindLateWindup(Player player) {
        candidates.Clear();
        var position = player.transform.position;
        Character.GetCharactersInRange(position, profile.DirectRange.Value + 1, candidates);
        Humanoid best = null;
        float bestRemaining = profile.DirectMs.Value / 1000f;
        foreach (var candidate in candidates) {
            if (candidate is not Humanoid target || !target.InAttack() || target.IsStaggering() ||
                !Geometry(player, target, profile.DirectRange.Value, out _, requireClearHit: false) ||
                target.GetBaseAI()?.GetTargetCreature() != player || nativeAttack(target) is not { } attack ||
                attack.IsDone() || !MeleeType(attack)) continue;
            // Measure only native damage windows, not startup poses or summoning effects.
            float remaining = TimeUntilHit(playerAnimator(target));
            if (remaining < 0 || remaining >= bestRemaining) continue;
            best = target;
            bestRemaining = remaining;
        }
        candidates.Clear();
        return best;
    }

    /// <summary>
    /// Seconds until the earliest "Hit" or "OnAttackTrigger" event on any layer whose current state
    /// is tagged "attack" and has a clip weight of at least 0.2. An event at 0.5 s in a 1 s clip at
    /// normalized time 0.3, playing at speed 1.25, gives (0.5 − 0.3) / 1.25 = 0.16 s. Returns -1
    /// when nothing is ahead.
    /// </summary>
    private static float TimeUntilHit(Animator animator) {
        if (!animator) return -1;
        float best = float.PositiveInfinity;
        for (int layer = 0; layer < animator.layerCount; layer++) {
            var state = animator.GetCurrentAnimatorStateInfo(layer);
            if (!state.IsTag("attack") || state.normalizedTime >= 1) continue;
            float speed = animator.speed * state.speed * state.speedMultiplier;
            if (speed <= 0) continue;
            foreach (var clip in animator.GetCurrentAnimatorClipInfo(layer)) {
                if (!clip.clip || clip.weight < 0.2f) continue;
                foreach (var clipEvent in clip.clip.events) {
                    if (clipEvent.functionName is not ("Hit" or "OnAttackTrigger")) continue;
                    float remaining = (clipEvent.time - state.normalizedTime * clip.clip.length) / speed;
                    if (remaining >= 0) best = Mathf.Min(best, remaining);
                }
            }
        }
        return float.IsPositiveInfinity(best) ? -1 : best;
    }

    private static bool MeleeType(Attack attack) => attack.m_attackType is Attack.AttackType.Horizontal or Attack.AttackType.Vertical or Attack.AttackType.Area;

    /// <summary>
    /// Searches DirectRange + 1 for any eligible enemy; only when none is near and ranged counters
    /// are on does it scan every character for one within RangedReach, ignoring obstruction.
    /// </summary>
    private bool HasPotentialAttacker(Player player) {
        candidates.Clear();
        Character.GetCharactersInRange(player.transform.position, profile.DirectRange.Value + 1, candidates);
        var nearby = candidates.Exists(target => Hostile(player, target));
        candidates.Clear();
        if (nearby || !profile.RangedEnabled.Value) return nearby;
        foreach (var c in Character.GetAllCharacters())
            if (Geometry(player, c, profile.RangedReach, out _, requireClearHit: false)) return true;
        return false;
    }

    /// <summary>
    /// Scores each eligible enemy within 5 m as squared distance plus (1 − facing) × 2. A foe 2 m
    /// ahead scores 4 + 0 = 4; one 1.5 m behind scores 2.25 + 4 = 6.25, so the one ahead wins. Ties
    /// keep the lower instance id.
    /// </summary>
    private Character FindChainTarget(Player player) {
        Character best = null;
        float bestScore = float.PositiveInfinity;
        candidates.Clear();
        Character.GetCharactersInRange(player.transform.position, 6, candidates);
        foreach (var candidate in candidates) {
            if (!Geometry(player, candidate, 5, out var point, requireClearHit: false)) continue;
            if (!state.AllowsChainTarget(candidate.GetZDOID(), profile.RepeatChainTargets.Value)) continue;
            var delta = point - player.GetCenterPoint();
            float facing = Vector3.Dot(player.GetLookDir(), delta.normalized);
            float score = delta.sqrMagnitude + (1 - facing) * 2;
            // Equal scores use the oldest engine Character identity.
            if (score > bestScore || score == bestScore && best && candidate.GetInstanceID() >= best.GetInstanceID()) continue;
            best = candidate;
            bestScore = score;
        }
        candidates.Clear();
        return best;
    }

    /// <summary>
    /// Reserves a counter and starts its swing. Reach is RangedReach for ranged, DirectRange for
    /// True and 5 m otherwise. During the starter's recovery only non-Chain counters may reserve,
    /// and any unfinished native attack of the player blocks it.
    /// </summary>
    private bool TryQueueStrike(Player player, Character target, ItemDrop.ItemData weapon, CounterKind kind, Attack threat = null, bool ranged = false, bool secondary = false) {
        float stamina = profile.Stamina.Value;
        float reach = ranged ? profile.RangedReach : kind == CounterKind.True ? profile.DirectRange.Value : 5f;
        if ((ranged && !profile.RangedEnabled.Value) || !profile.IsEnabled(kind) || queued != null ||
            (counterAnimation.Owns(player) && (!starterReadyDuringRecovery || kind == CounterKind.Chain)) ||
            resolving || !Ready(player) || !CanCounter(player, kind == CounterKind.Deflect) ||
            (stamina > 0 && !player.HaveStamina(stamina)) ||
            !Geometry(player, target, reach, out _, requireClearHit: false)) return false;
        var native = nativeAttack(player);
        if (native != null && !native.IsDone()) return false;
        var attack = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        // Passed to motion.TryStart; set for horizontal attacks and unarmed weapons.
        bool melee = attack.m_attackType == Attack.AttackType.Horizontal || weapon.m_shared.m_skillType == Skills.SkillType.Unarmed;
        // Close adjacent deflects are allowed only when geometry survives the immediate native swing.
        bool repeatTarget = kind == CounterKind.Chain && state.IsSameTarget(target.GetZDOID());
        bool closeCounter = kind == CounterKind.Deflect || repeatTarget;
        bool moved;
        // Deflects and repeat-target chains stay close: a deflect may be 0.32 beyond weapon range
        // and close it with one short step, while a repeat target must already be in weapon range.
        // Both need a clear line.
        if (closeCounter) {
            if (!Geometry(player, target, attack.m_attackRange + (repeatTarget ? 0f : CounterMotion.ShortStepDistance), out _)) return false;
            // Close strikes replace any flight with at most a short step.
            motion.Stop();
            moved = !repeatTarget && motion.TryShortStep(
                player, body(player), target.GetCenterPoint(), obstructionMask);
            if (!moved && !Geometry(player, target, attack.m_attackRange, out _)) return false;
        } else {
            // Other counters dash; when no dash starts, the target must already be within
            // point-blank distance with a clear line.
            moved = motion.TryStart(body(player), player, target, obstructionMask, ranged, melee);
            if (!moved && !Geometry(player, target, PointBlank(player), out _))
                return false;
        }

        // Aerial is taken from the motion just started, so a dash that leaves the ground selects
        // the longer aerial impact window.
        queued = new(target, weapon, kind, threat, ranged, secondary) {
            Aerial = motion.Airborne,
            RepeatTarget = repeatTarget,
        };
        if (!StartSwing(player, queued)) { ClearStrike(); return false; }
        // Starter swing owns ordinary counter escalation.
        starterReadyDuringRecovery = false;
        Trace($"{kind} reserved on {target.GetZDOID()}{(closeCounter ? " for a close strike" : moved ? " with dash" : " at close range")}.");
        return true;
    }

    // Buffered reactions retry until native stagger ends or their buffer ages out.
    private void TickBufferedDeflect(Player player) {
        if (!state.HasBufferedDeflect) return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (!profile.DeflectEnabled.Value || !state.CanResolveBufferedDeflect(now, DeflectRecoveryWindow)) {
            Trace("Deflect follow-up expired before a counter could start.");
            state.ClearBufferedDeflect();
            return;
        }
        if (now < nextDeflectAttempt || !CanCounter(player, cancelBlockRecovery: true)) return;
        nextDeflectAttempt = now + 0.05;
        var target = FindDeflectTarget();
        var weapon = MeleeWeapon(player, bufferedSecondary);
        if (target && weapon != null && TryQueueStrike(player, target, weapon, CounterKind.Deflect, ranged: state.DeflectIsRanged, secondary: bufferedSecondary)) state.ClearBufferedDeflect();
    }

    /// <summary>
    /// Consumes the buffered chain flag only when no reservation or counter animation is active;
    /// any failure ends the chain by resetting state.
    /// </summary>
    private void TickBufferedChain(Player player) {
        if (queued != null || counterAnimation.Owns(player) || !state.TakeBufferedChain() || profile.ChainCap == 0) return;
        var weapon = MeleeWeapon(player, bufferedSecondary);
        var target = FindChainTarget(player);
        if (target && weapon != null && TryQueueStrike(player, target, weapon, CounterKind.Chain, secondary: bufferedSecondary)) return;
        state.Reset();
        Trace("Buffered chain ended without a reachable target or a ready player.");
    }

    /// <summary>
    /// Drops the reservation when its kind or ranged mode is disabled, 1.9 s have passed, the
    /// target is no longer eligible, the weapon changed, posture fails, the animation is lost
    /// before the hit frame, or the threat attack finished without its trigger ever being seen.
    /// </summary>
    private void TickStrike(Player player) {
        var strike = queued;
        if (strike is null) return;
        // Deflect animates direct after Blocking resets to idle.
        if ((strike.Ranged && !profile.RangedEnabled.Value) ||
            !profile.IsEnabled(strike.Kind) || Time.realtimeSinceStartupAsDouble >= strike.ExpiresAt ||
            !Hostile(player, strike.Target) || MeleeWeapon(player, strike.Secondary) != strike.Weapon ||
            !CanCounter(player, strike.Kind == CounterKind.Deflect && !counterAnimation.HasStarted) ||
            (!strike.HitAt.HasValue && !counterAnimation.Owns(player)) ||
            (!strike.ThreatConfirmed && strike.Threat is { } threat && threat.IsDone())) {
            Trace($"{strike.Kind}: reservation expired or was interrupted.");
            ClearStrike();
            return;
        }
        if (strike.HitAt.HasValue) TryFinishImpact(player, strike);
    }

    /// <summary>
    /// Decides at or after the hit frame: confirm, re-aim, re-approach, keep waiting or miss.
    /// Ground strikes wait up to 0.4 s after HitAt and aerial ones 0.65 s. A still-running dash for
    /// a deflect, ranged or passing strike delays a ground confirmation until it ends or time runs
    /// out.
    /// </summary>
    private void TryFinishImpact(Player player, CounterStrike strike) {
        double now = Time.realtimeSinceStartupAsDouble;
        bool geometry = Geometry(player, strike.Target, ImpactReach(player, strike), out _);
        // Aerial strike animations are longer than the ground cap.
        bool elapsed = now - strike.HitAt.Value > (strike.Aerial ? AirImpactWindow : 0.4);
        bool awaitingPass = motion.Active && (strike.Kind == CounterKind.Deflect || strike.Ranged ||
            motion.PassDirection.sqrMagnitude > 0);
        if (strike.ThreatConfirmed && geometry && (strike.Aerial || !awaitingPass || elapsed)) {
            // The pass-through direction is only used once the dash has finished; release marks an
            // aerial strike that is still airborne so the player hangs after the hit.
            var pass = motion.Active ? Vector3.zero : motion.PassDirection;
            bool release = strike.Aerial && (motion.Airborne || !player.IsOnGround());
            ClearStrike();
            ConfirmImpact(player, strike, pass, release);
            return;
        }
        // Aerial strikes may re-aim a few times at a moving target.
        if (!elapsed && strike.Aerial && !motion.Active && !geometry
            && strike.AirRetargets < AirRetargetLimit) {
            if (now >= strike.NextAirRetarget) {
                ++strike.AirRetargets;
                strike.NextAirRetarget = now + AirRetargetInterval;
                // Within flight range, restart directly from the moving target.
                if (Geometry(player, strike.Target, 5f, out _, requireClearHit: false) && motion.TryStart(body(player), player, strike.Target, obstructionMask, ranged: true, melee: false)) Trace($"{strike.Kind}: adjusted the aerial approach to the moving target.");
                else if (!player.IsOnGround()) motion.HoldInAir(body(player), 85);
            }
            counterAnimation.HoldImpact();
            return;
        }
        // A ground strike may re-approach once when the target moved just out of reach.
        if (!elapsed && strike.Kind != CounterKind.Deflect &&
            !strike.RepeatTarget && !strike.Aerial && !motion.Active &&
            !geometry && !strike.Reapproached &&
            Geometry(player, strike.Target, 2f, out _, requireClearHit: false)) {
            strike.Reapproached = true;
            if (motion.TryStart(body(player), player, strike.Target, obstructionMask, strike.Ranged, false))
                strike.Aerial = motion.Airborne;
        }
        // Abort if cap passed mid-approach; keep the swing alive while the flight is still valid.
        if (elapsed || (!motion.Active && !geometry))
            Trace(strike.Aerial
                ? $"{strike.Kind}: aerial impact ended without clear weapon reach after {strike.AirRetargets} correction(s)."
                : $"{strike.Kind}: the swing missed.");
        else counterAnimation.HoldImpact();
        if (elapsed || (!motion.Active && !geometry)) ClearStrike();
    }

    /// <summary>
    /// Also releases the impact hold and stops motion, so a cleared reservation leaves no frozen
    /// pose or ongoing dash.
    /// </summary>
    private void ClearStrike() {
        queued = null;
        counterAnimation.ReleaseImpact();
        motion.Stop();
    }

    /// <summary>
    /// Faces the target before playing so the swing starts aimed. Deflects pass CancelBlockRecovery
    /// as the start callback, and the combo index the animation chose is stored for the cloned
    /// attack.
    /// </summary>
    private bool StartSwing(Player player, CounterStrike strike) {
        FaceTarget(player, strike.Target);
        bool started = counterAnimation.Play(
            player, strike.Target,
            playerAnimator(player), animation(player), strike.Attack,
            !strike.Secondary, profile.AnimationSpeed.Value,
            strike.Kind == CounterKind.Deflect ? () => CancelBlockRecovery(player) : null);
        if (started) {
            strike.ComboIndex = counterAnimation.ComboIndex;
            if (profile.WeaponFlash.Value || profile.WeaponTrail.Value) {
                var model = equipment(player);
                feedback.BeginSwing(model ? rightHandModel(model) : null, model ? model.m_rightHand : null, player, profile.WeaponTrail.Value, profile.WeaponTrailColor.Value);
            }
            Trace($"Mivolor weapon animation: {counterAnimation.Trigger}");
        }
        return started;
    }

    /// <summary>
    /// Yaw-only turn; targets within 0.1 m horizontally (squared 0.01) are ignored, because the
    /// direction would be unstable.
    /// </summary>
    private void FaceTarget(Player player, Character target) {
        var delta = target.GetCenterPoint() - player.GetCenterPoint();
        delta.y = 0;
        if (delta.sqrMagnitude <= 0.01f) return;
        var rotation = Quaternion.LookRotation(delta);
        player.transform.rotation = rotation;
        body(player).rotation = rotation;
        updateEye(player);
    }

    // Ground strikes confirm at point blank. Aerial strikes retain their
    // normal reach and let the flight commitment carry them into contact.
    private static float ImpactReach(Player player, CounterStrike strike) => strike.Aerial || strike.Kind == CounterKind.Deflect || strike.RepeatTarget ?
        strike.Attack.m_attackRange : PointBlank(player) + 0.2f;

    // Run the engine's native sweep so normal hit and critical-hit cues can play.
    private void ConfirmImpact(Player player, CounterStrike strike, Vector3 passDirection, bool airborne) {
        var target = strike.Target;
        var weapon = strike.Weapon;
        var kind = strike.Kind;
        float stamina = profile.Stamina.Value;
        float reach = ImpactReach(player, strike);
        if (!profile.IsEnabled(kind) || resolving || !Ready(player) || !CanCounter(player) ||
            MeleeWeapon(player, strike.Secondary) != weapon ||
            (stamina > 0 && !player.HaveStamina(stamina)) ||
            !Geometry(player, target, reach, out _)) {
            Trace($"{kind}: missed at the weapon hit frame.");
            return;
        }
        FaceTarget(player, target);
        var attack = strike.Attack.Clone();
        attackComboIndex(attack) = strike.ComboIndex;
        attackCharacter(attack) = player;
        attackWeapon(attack) = weapon;
        attack.m_multiHit = true;
        attack.m_hitFriendly = false;
        attack.m_hitThroughWalls = false;
        attack.m_attach = false;
        attack.m_raiseSkillAmount *= profile.WeaponXp.Value;
        float multiplier = profile.DamageMultiplier(kind);
        // impact is set before resolving so the damage and aim hooks treat every hit in this sweep
        // as part of the counter; the finally clears both even if the sweep throws.
        var sweep = impact = new(attack, player, target, kind, multiplier, reach) {
            // Repeated, horizontal and unarmed strikes do not push the locked target.
            SuppressPrimaryPush = strike.RepeatTarget || attack.m_attackType == Attack.AttackType.Horizontal || weapon.m_shared.m_skillType == Skills.SkillType.Unarmed,
        };
        var targetId = target.GetZDOID();
        var damagePoint = target.GetCenterPoint();

        resolving = true;
        try {
            if (attack.m_attackType == Attack.AttackType.Area) {
                areaSweep(attack);
            } else {
                // Run the native melee animation, effects, skill and status handling.
                meleeSweep(attack);
                // The native sweep can miss a close target; fall back to a direct contact.
                if (sweep.DamageCalls == 0)
                    TryLockedContact(sweep, weapon);
            }
        } finally {
            resolving = false;
            impact = null;
        }
        if (sweep.Hits.Count == 0) {
            Trace(sweep.DamageCalls == 0
                ? $"{kind}: native weapon sweep did not contact an eligible creature."
                : $"{kind}: native weapon sweep contacted a creature without reducing its health.");
            return;
        }
        if (stamina > 0) player.UseStamina(stamina);
        bool targetHit = sweep.Hits.Contains(targetId);
        // state.Confirm gets the locked target if it was hit, otherwise the first creature hit,
        // and its result decides whether another counter may start during recovery.
        starterReadyDuringRecovery = state.Confirm(Now, kind, targetHit ? targetId : sweep.Hits[0], profile.ChainCap);
        if (targetHit) {
            // After the hit, repeat targets get a short step toward the damage point, airborne
            // strikes hover and passing dashes finish their pass; missing the locked target skips
            // all three.
            if (strike.RepeatTarget) {
                // A single step preserves adjacency for the following repeat
                // without forcing flight across an already reachable target.
                bool stillHostile = target && !target.IsDead() && target.GetHealth() > 0;
                motion.TryShortStep(player, body(player), damagePoint,
                    obstructionMask,
                    target: stillHostile ? target : null,
                    targetBody: stillHostile ? body(target) : null);
            } else if (airborne) motion.HoldInAir(body(player), AirHangMs);
            else if (passDirection.sqrMagnitude > 0) motion.FinishPass(player, body(player), passDirection, obstructionMask);
        }
        foreach (var hit in sweep.Hits) state.MarkStruck(hit);
        counterAnimation.HoldPose(HitHoldMs);
        PlayImpactEffects(player, sweep.CueTarget, sweep.CuePoint, sweep.NativeCritical, attack.m_attackType);
        if (profile.Debug.Value) AnnounceSafely(player,
            profile.ChainCap > 0 ? $"{kind} Mivolor ({state.Depth}/{profile.ChainCap})" : $"{kind} Mivolor");
        Trace($"{kind} confirmed on {sweep.Hits.Count} creature(s).");
    }

    // A native sweep can miss the Mivolor target while it remains in reach of
    // this same weapon swing. Recover one contact through the game's
    // ordinary damage order.
    private void TryLockedContact(ImpactSweep sweep, ItemDrop.ItemData weapon) {
        var player = sweep.Player;
        var target = sweep.Target;
        var attack = sweep.Attack;
        float reach = Mathf.Min(attack.m_attackRange, sweep.Reach);
        if (!Geometry(player, target, reach, out var point)) return;
        var shared = weapon.m_shared;
        var skill = shared.m_skillType;
        var hit = new HitData {
            m_damage = weapon.GetDamage(), m_point = point,
            m_dir = (target.GetCenterPoint() - player.GetCenterPoint()).normalized,
            m_hitCollider = target.GetCollider(), m_hitType = HitData.HitType.EnemyHit,
            m_toolTier = (short)shared.m_toolTier, m_itemLevel = (short)weapon.m_quality,
            m_itemWorldLevel = (byte)weapon.m_worldLevel, m_skill = skill,
            m_skillLevel = player.GetSkillLevel(skill), m_skillRaiseAmount = attack.m_raiseSkillAmount,
            m_dodgeable = shared.m_dodgeable, m_blockable = shared.m_blockable,
            m_backstabBonus = shared.m_backstabBonus, m_pushForce = shared.m_attackForce * attack.m_forceMultiplier,
            m_staggerMultiplier = attack.m_staggerMultiplier, m_variant = shared.m_hitVariant,
        };
        if (shared.m_attackStatusEffect && Random.value < shared.m_attackStatusEffectChance)
            hit.m_statusEffectHash = shared.m_attackStatusEffect.NameHash();
        hit.SetAttacker(player);
        modifyMeleeDamage(attack, hit, player.GetRandomSkillFactor(skill));
        player.GetSEMan().ModifyAttack(skill, ref hit);
        target.Damage(hit);
        // Report and reward only a contact that actually did damage.
        if (sweep.Hits.Count == 0) return;
        if (skill != Skills.SkillType.None) player.RaiseSkill(skill, attack.m_raiseSkillAmount);
        Trace($"{sweep.Kind}: recovered missed sweep with a locked-target contact.");
    }

    // Aim this counter's native melee sweep at the locked target, backing the
    // sweep origin out of the target's collider when it starts inside it.
    private static void AimMeleeSweep(Attack __instance, ref Transform __0, ref Vector3 __1) {
        if (plugin is not { } || plugin.impact is not { } sweep ||
            sweep.Attack != __instance || !sweep.Target || !__0 || !sweep.Target.GetCollider()) return;

        var collider = sweep.Target.GetCollider();
        var forward = sweep.Player.transform.forward;
        var nativeOffset = Vector3.up * __instance.m_attackHeight +
            sweep.Player.transform.right * __instance.m_attackOffset;
        var origin = __0.position + nativeOffset;
        var center = collider.bounds.center;
        // Minimum distance from the origin to the target's collider: ray width + 0.06, clamped to
        // 0.08–0.36, so a 0.2 width gives 0.26.
        float rayClearance = Mathf.Clamp(__instance.m_attackRayWidth + 0.06f, 0.08f, 0.36f);

        // Step the origin back when the sweep would start inside the target.
        if ((collider.ClosestPoint(origin) - origin).sqrMagnitude < rayClearance * rayClearance) {
            var engagedOrigin = origin;
            // Steps the origin back along the player's forward by 0.15, 0.30, 0.45 and 0.60 m,
            // stopping at the first step that clears the collider.
            for (int step = 1; step <= 4; step++) {
                engagedOrigin = origin - forward * (0.15f * step);
                if ((collider.ClosestPoint(engagedOrigin) - engagedOrigin).sqrMagnitude >= rayClearance * rayClearance) break;
            }
            if ((collider.ClosestPoint(engagedOrigin) - engagedOrigin).sqrMagnitude >= rayClearance * rayClearance &&
                !Physics.Linecast(origin, engagedOrigin, plugin.obstructionMask, QueryTriggerInteraction.Ignore) &&
                (center - engagedOrigin).sqrMagnitude <= __instance.m_attackRange * __instance.m_attackRange) {
                // The substitute transform sits at the stepped origin minus the native height and
                // side offset, so applying that same offset to it lands on engagedOrigin.
                if (!plugin.meleeOriginOverride) {
                    plugin.meleeOriginOverride = new GameObject("Mivolor melee sweep origin") {
                        hideFlags = HideFlags.HideAndDontSave,
                    }.transform;
                }
                plugin.meleeOriginOverride.SetPositionAndRotation(engagedOrigin - nativeOffset, __0.rotation);
                __0 = plugin.meleeOriginOverride;
                origin = engagedOrigin;
            }
        }

        var aim = center - origin;
        if (aim.sqrMagnitude <= 0.0001f) return;
        __1 = Vector3.RotateTowards(forward, aim.normalized, __instance.m_maxYAngle * Mathf.Deg2Rad, 0);
    }

    /// <summary>
    /// Counts only the first nested Damage call from the counter's player against an eligible
    /// creature. Records health and stagger before the hit, scales damage by the kind's multiplier
    /// (halved on a staggering target, 2.0 becomes 1.0), removes push from the locked target when
    /// requested, and marks the creature for loot in case this hit kills it.
    /// </summary>
    private static void BeforeSweepDamage(Character __instance, HitData __0, out SweepHit? __state) {
        __state = null;
        if (MivolorPlugin.plugin is not { } plugin || plugin.impact is not { } sweep || sweep.Dispatching ||
            __0.GetAttacker() != sweep.Player || !Hostile(sweep.Player, __instance)) return;
        var target = __instance.GetZDOID();
        bool staggering = __instance.IsStaggering();
        __state = new SweepHit(target, __instance.GetHealth(), staggering);
        sweep.Dispatching = true;
        ++sweep.DamageCalls;
        __0.m_damage.Modify(sweep.Multiplier / (staggering ? 2 : 1));
        if (sweep.SuppressPrimaryPush && __instance == sweep.Target)
            __0.m_pushForce = 0;
        plugin.loot.Mark(target, Now);
    }

    /// <summary>
    /// Keeps the loot mark only if the creature died, and records a hit only when health fell and
    /// the creature is not already listed. Cue target and point prefer the first hit, then the
    /// locked target; NativeCritical comes from the stagger flag recorded before the hit.
    /// </summary>
    private static void AfterSweepDamage(Character __instance, HitData __0, SweepHit? __state) {
        if (MivolorPlugin.plugin is not { } plugin || plugin.impact is not { } sweep || __state is not { } baseline) return;
        sweep.Dispatching = false;
        float health = __instance ? __instance.GetHealth() : 0;
        var target = baseline.Target;
        if (health > 0) plugin.loot.Forget(target);
        if (health >= baseline.Health || sweep.Hits.Contains(target)) return;
        // Prefer the reported target, then the locked creature, for feedback.
        if (__instance && (sweep.Hits.Count == 0 || __instance == sweep.Target)) {
            sweep.CueTarget = __instance;
            sweep.CuePoint = __0.m_point;
            sweep.NativeCritical = baseline.Critical;
        }
        sweep.Hits.Add(target);
        // Native critical hits also raise Stagger. A perfect-deflect source is
        // still staggered when damage is applied; keep that utility separate
        // from the native critical feedback.
        if (__instance && health > 0 && !(baseline.Critical && sweep.Kind != CounterKind.Deflect) &&
            plugin.profile.StaggerMs.Value > 0 && __instance.m_staggerWhenBlocked && Hostile(sweep.Player, __instance))
            plugin.stagger.Apply(__instance, plugin.playerAnimator(__instance), __0.m_dir, Now, plugin.profile.StaggerMs.Value);
    }

    /// <summary>
    /// Consumes the creature's loot mark before its drop list is built; the postfix doubles the
    /// list's quantities only for a marked creature owned by this client.
    /// </summary>
    private static void BeforeDropList(Character ___m_character, out bool __state) =>
        __state = plugin is { } && ___m_character && ___m_character.IsOwner() && plugin.loot.Take(___m_character.GetZDOID(), Now);

    private static void AfterDropList(List<KeyValuePair<GameObject, int>> __result, bool __state) {
        if (__state) ChainLoot.DoubleQuantities(__result);
    }

    /// <summary>
    /// The extra critical sound plays only when the target was not already staggering; cosmetic
    /// errors are logged at debug level and never interrupt the hit.
    /// </summary>
    private void PlayImpactEffects(Player player, Character target, Vector3 point,
        bool nativeCritical, Attack.AttackType attackType) {
        try {
            if (profile.HitSound.Value && !nativeCritical && target)
                feedback.CriticalSound(target.m_critHitEffects, point);
            if (profile.WeaponFlash.Value || profile.WeaponTrail.Value)
                feedback.Flash(player, attackType, profile.WeaponFlash.Value,
                    profile.WeaponTraceIntensity.Value, profile.WeaponTrail.Value, point, profile.ImpactFlashColor.Value);
        } catch (System.Exception error) { Logger.LogDebug(error); }
    }

    private void AnnounceSafely(Player player, string text) {
        if (!profile.Hud.Value) return;
        try { feedback.Show(player, Now, text); }
        catch (System.Exception error) { Logger.LogDebug(error); }
    }

    private void Trace(string text) {
        if (profile.Debug.Value) Logger.LogInfo(text);
    }

    /// <summary>
    /// Prefix on an enemy's attack trigger. Saves the outer contact in __state and sets melee for
    /// melee attacks only. The first trigger of a late-windup threat just confirms it; otherwise a
    /// melee trigger from an unstaggered enemy targeting the local player is offered to TryDirect.
    /// </summary>
    private static void MeleeStart(Attack __instance, Humanoid ___m_character, out MeleeContact __state) {
        __state = melee;
        melee = plugin is { } && MeleeType(__instance)
            ? new(___m_character, ++plugin.attackSequence)
            : null;
        if (plugin is { } p && p.queued is { ThreatConfirmed: false } strike &&
            strike.Threat == __instance && strike.Target == ___m_character) {
            strike.ThreatConfirmed = true;
            return;
        }
        var player = Player.m_localPlayer;
        if (melee != null && player && ___m_character && !___m_character.IsStaggering() &&
            ___m_character.GetBaseAI() is { } ai && ai.GetTargetCreature() == player)
            plugin.TryDirect(player, melee.Source, $"melee swing {melee.Id}");
    }

    private static void MeleeEnd(MeleeContact __state) => melee = __state;

    // Keep dodge invulnerability while a counter is reserved or its starter swing runs.
    private bool IsProtected(Player player) => profile.Invincible.Value &&
        (queued != null || counterAnimation.Owns(player) && !starterReadyDuringRecovery) && Ready(player);

    /// <summary>
    /// Postfix on the dodge-invulnerability check: adds counter protection without removing native
    /// invulnerability.
    /// </summary>
    private static void AddMivolorInvulnerability(Player __instance, ref bool __result) {
        if (!__result && (plugin?.IsProtected(__instance) ?? false)) __result = true;
    }

    /// <summary>
    /// Prefix on ApplyDamage: skips damage to a protected player.
    /// </summary>
    private static bool AllowDamage(Character __instance) =>
        __instance is not Player player || plugin?.IsProtected(player) != true;

    /// <summary>
    /// Prefix on the damage RPC for the local player: returning false drops the hit. A ranged hit
    /// is dropped when it starts a counter; a dodgeable or boss melee hit from the current swing
    /// may start a counter and is then dropped because the player has become protected.
    /// </summary>
    private static bool AtContact(Character __instance, HitData __1) {
        if (plugin == null || __instance is not Player player || player != Player.m_localPlayer) return true;
        var source = melee;
        if (plugin.IsProtected(player)) return false;
        if (plugin.resolving || __1.GetTotalDamage() <= 0) return true;
        var attacker = __1.GetAttacker();

        if (__1.m_ranged) {
            if (!attacker) { plugin.Trace("Ranged impact passed through: no live source."); return true; }
            return !plugin.TryDirect(player, attacker, "ranged impact", ranged: true);
        }
        if (source != null && source.Source && attacker == source.Source &&
            // Unblockable melee is intentionally left to native dodge invulnerability.
            (__1.m_dodgeable || source.Source.IsBoss()))
            plugin.TryDirect(player, source.Source, $"melee swing {source.Id}");
        return !plugin.IsProtected(player);
    }

    // Record the push a perfect block applied during this damage so its
    // recovery can be recognised and cancelled.
    private static void AfterContact(Character __instance) {
        if (plugin is not { captureDeflectBlockPush: true } || __instance != Player.m_localPlayer) return;
        plugin.captureDeflectBlockPush = false;
        var force = plugin.pushForce(__instance);
        plugin.deflectBlockPush = force != plugin.blockPushBeforeDamage ? force : Vector3.zero;
    }

    /// <summary>
    /// Starts a True counter from a concrete contact. A Deflect that is buffered or still within
    /// its window owns the contact. The press may be a live button edge this frame or a window
    /// armed earlier by HandleAttack; a pending window keeps the button that armed it.
    /// </summary>
    private bool TryDirect(Player player, Character source, string contact, bool ranged = false) {
        if (ranged && !profile.RangedEnabled.Value || !profile.DirectEnabled.Value) return false;
        // Valid Deflect owns the same contact; do not add a same-frame True.
        if (profile.DeflectEnabled.Value && (state.HasBufferedDeflect || state.HasDeflect(Now, profile.DeflectMs.Value / 1000.0))) return false;
        string ineligible = BlockedReason(player);
        if (ineligible != null || queued != null || (counterAnimation.Owns(player) && !starterReadyDuringRecovery) || !CanCounter(player)) {
            if (ranged) Trace($"Ranged impact passed through: {ineligible ?? "player cannot start a counter now"}.");
            return false;
        }
        if (!Geometry(player, source, ranged ? profile.RangedReach : profile.DirectRange.Value, out _, requireClearHit: false)) {
            if (ranged) Trace("Ranged impact passed through: attacker is ineligible, beyond range, or obstructed.");
            return false;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        // Contact usually precedes the Attack edge that armed this window. Sample live input too.
        bool frameEdge = !pendingAttack && !suppressHeldAttack && takeInput(player) && lastAttackFrame != Time.frameCount;
        bool primary = frameEdge && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"));
        bool secondary = frameEdge && !primary && (ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack"));
        bool edge = primary || secondary;
        bool vanillaSecondary = pendingAttack ? pendingSecondary : secondary;
        if (!edge && !state.TakeDirect(now, profile.DirectMs.Value / 1000d))
        { Trace($"Eligible {contact} passed through: no recent Attack edge."); return false; }
        var weapon = MeleeWeapon(player, vanillaSecondary);
        Trace($"True input matched {contact}.");
        if (weapon == null || !TryQueueStrike(player, source, weapon, CounterKind.True, ranged: ranged, secondary: vanillaSecondary)) {
            Trace($"{contact} could not start Mivolor: weapon, stamina, animation, or rear dash unavailable.");
            // Expire the armed window so this contact does not turn into a later vanilla Attack.
            attackDeadline = now;
            return false;
        }
        // The accepted contact owns this player frame. Different vanilla attack buttons must not approach twice.
        pendingAttack = false;
        suppressHeldAttack = true;
        if (edge) consumedAttackFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Prefix on BlockAttack: saves the outer block context and opens a new PerfectBlock only for a
    /// blockable hit from a hostile melee attacker, or a ranged attacker within RangedReach when
    /// ranged counters are on.
    /// </summary>
    private static void BlockStart(Humanoid __instance, HitData __0, Character __1, out PerfectBlock __state) {
        __state = block;
        block = plugin is { } p && p.profile.DeflectEnabled.Value && __instance is Player player && p.Ready(player) && __0.m_blockable &&
            (__0.m_ranged ? p.profile.RangedEnabled.Value && p.Geometry(player, __1, p.profile.RangedReach, out _, requireClearHit: false) : Hostile(player, __1)) ? new(player, __1, __0.m_ranged) : null;
    }

    /// <summary>
    /// Postfix on effect creation: creating the player's perfect-block effect during the block
    /// confirms it. Dodge and perfect-dodge sounds created for the local player are muted while
    /// counter motion or protection is active.
    /// </summary>
    private static void EffectCreated(EffectList __instance, ZDOID __5, GameObject[] __result) {
        if (block is { } pending && __instance == pending.Player.m_perfectBlockEffect) pending.Confirmed = true;
        // Mute the local player's dodge effects while Mivolor moves or protects them.
        var player = Player.m_localPlayer;
        var plugin = MivolorPlugin.plugin;
        if (plugin is not { } || !player || !player.GetZDOID().Equals(__5) ||
            (!plugin.motion.Active && !plugin.IsProtected(player)) ||
            (__instance != player.m_dodgeEffects && __instance != player.m_perfectDodgeEffects)) return;
        if (__result == null) return;
        foreach (var instance in __result)
            if (instance)
                foreach (var audio in instance.GetComponentsInChildren<AudioSource>(true)) {
                    audio.mute = true;
                    plugin.Trace($"Muted Mivolor dodge audio: {instance.name}.");
                }
    }

    /// <summary>
    /// Postfix on a successful BlockAttack whose perfect-block effect fired: cancels any armed True
    /// window, snapshots push force for AfterContact to compare, and opens the Deflect window on
    /// the attacker.
    /// </summary>
    private static void BlockDone(bool __result) {
        if (!__result || plugin is not { profile: { DeflectEnabled: { Value: true } } } || block is not { Confirmed: true } confirmed) return;
        plugin.pendingAttack = false;
        plugin.deflectBlockPush = Vector3.zero;
        plugin.blockPushBeforeDamage = plugin.pushForce(confirmed.Player);
        plugin.captureDeflectBlockPush = true;
        plugin.state.OpenDeflect(Now, confirmed.Attacker.GetZDOID(), confirmed.Ranged);
        plugin.AnnounceSafely(confirmed.Player, "Perfect block · Attack to counter");
        plugin.Trace($"Perfect block confirmed against {confirmed.Attacker.GetZDOID()}.");
    }

    // Restore the previous block state once BlockAttack returns.
    private static void BlockEnd(PerfectBlock __state) => block = __state;

    /// <summary>
    /// Reservation for one counter: the locked target, weapon and button, an expiry 1.9 s after
    /// creation, and the hit-frame, aerial re-aim and re-approach progress. ThreatConfirmed starts
    /// true when there is no enemy attack to wait for.
    /// </summary>
    private sealed class CounterStrike(
        Character target, ItemDrop.ItemData weapon, CounterKind kind, Attack threat,
        bool ranged, bool secondary) {
        public readonly Character Target = target;
        public readonly ItemDrop.ItemData Weapon = weapon;
        public readonly CounterKind Kind = kind;
        public readonly double ExpiresAt = Now + 1.9;
        public readonly Attack Threat = threat;
        public readonly bool Ranged = ranged;
        public readonly bool Secondary = secondary;
        public readonly Attack Attack = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        public int ComboIndex;
        public bool ThreatConfirmed = threat == null;
        public double? HitAt;
        public bool Reapproached;
        public bool Aerial;
        public bool RepeatTarget;
        public int AirRetargets;
        public double NextAirRetarget;
    }

    // Temporary collection of every creature actually damaged by one Mivolor swing.
    private sealed class ImpactSweep(
        Attack attack, Player player, Character target, CounterKind kind, float multiplier, float reach) {
        public readonly Attack Attack = attack;
        public readonly Player Player = player;
        public readonly Character Target = target;
        public readonly CounterKind Kind = kind;
        public readonly float Multiplier = multiplier;
        public readonly float Reach = reach;
        public readonly List<ZDOID> Hits = [];
        public Character CueTarget = target;
        public Vector3 CuePoint;
        public bool NativeCritical;
        public bool Dispatching;
        public int DamageCalls;
        public bool SuppressPrimaryPush;
    }

    /// <summary>
    /// Health and stagger state captured before one damage call, compared afterwards in
    /// AfterSweepDamage.
    /// </summary>
    private readonly struct SweepHit(ZDOID target, float health, bool critical) {
        public readonly ZDOID Target = target;
        public readonly float Health = health;
        public readonly bool Critical = critical;
    }
    /// <summary>
    /// The enemy whose melee trigger is running and that trigger's sequence id.
    /// </summary>
    private sealed class MeleeContact(Humanoid source, long id) {
        public readonly Humanoid Source = source;
        public readonly long Id = id;
    }
    /// <summary>
    /// Context of one BlockAttack call; Confirmed turns true when the perfect-block effect is
    /// created during it.
    /// </summary>
    private sealed class PerfectBlock(Player player, Character attacker, bool ranged) {
        public readonly Player Player = player;
        public readonly Character Attacker = attacker;
        public readonly bool Ranged = ranged;
        public bool Confirmed;
    }
}
