/*
 * Holds the counterattack's configuration, its F8 options window, a helper that retimes a target's
 * stagger animation, and the timing state for counters. CounterProfile binds every option to the
 * config file, rewrites some stored values and removes retired keys. CounterSettings draws those
 * same option objects with IMGUI and writes changes straight into them, so edits take effect at
 * once. CounterStagger staggers a target once, then on each Tick fits the stagger animation to the
 * configured length and restores the animator afterwards. CounterState<T> keeps timestamps for the
 * direct, deflect and chain windows plus the set of targets struck in the current sequence.
 */
namespace Mivolor;

using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

internal enum CounterKind
{
    True,
    Deflect,
    Chain,
}

/// <summary>
/// Binds every counter option to the BepInEx config and derives combined values such as the chain
/// cap and ranged reach; the settings window reads and writes these same option objects directly.
/// </summary>
internal sealed class CounterProfile
{
    /// <summary>
    /// Kept so ResetAll can suspend auto-save and save once.
    /// </summary>
    private readonly ConfigFile config;
    public readonly CounterOption<bool> Enabled;
    public readonly CounterOption<bool> DirectEnabled;
    public readonly CounterOption<bool> DeflectEnabled;
    public readonly CounterOption<bool> ChainEnabled;
    public readonly CounterOption<bool> RepeatChainTargets;
    public readonly CounterOption<bool> Debug;
    public readonly CounterOption<bool> Hud;
    public readonly CounterOption<int> DirectMs;
    public readonly CounterOption<bool> Invincible;
    public readonly CounterOption<float> DirectRange;
    public readonly CounterOption<bool> RangedEnabled;
    public readonly CounterOption<float> RangedRange;
    public readonly CounterOption<bool> UnlimitedRangedRange;
    public readonly CounterOption<float> DashSpeed;
    public readonly CounterOption<bool> HitSound;
    public readonly CounterOption<int> DeflectMs;
    public readonly CounterOption<int> ChainMs;
    public readonly CounterOption<int> MaxHits;
    public readonly CounterOption<int> StaggerMs;
    public readonly CounterOption<float> Stamina;
    public readonly CounterOption<float> DirectDamage;
    public readonly CounterOption<float> DeflectDamage;
    public readonly CounterOption<float> ChainDamage;
    public readonly CounterOption<float> WeaponXp;
    public readonly CounterOption<bool> WeaponFlash;
    public readonly CounterOption<bool> WeaponTrail;
    public readonly CounterOption<int> WeaponTrailColor;
    public readonly CounterOption<int> ImpactFlashColor;
    public readonly CounterOption<float> WeaponTraceIntensity;
    public readonly CounterOption<float> AnimationSpeed;

    public CounterProfile(ConfigFile config)
    {
        this.config = config;
        Enabled = config.Bind("General", "Enabled", true, "Enable Mivolor in supported worlds.");
        DirectEnabled = config.Bind("Modes", "Direct", true, "Enable True Mivolor from a timed enemy melee swing or ranged impact.");
        DeflectEnabled = config.Bind("Modes", "Deflect", true, "Enable Deflect Mivolor after a native perfect block.");
        ChainEnabled = config.Bind("Modes", "Chain", true, "Enable Chain Mivolor when True or Deflect is enabled.");
        // Chain is forced off when neither True nor Deflect is enabled, because chain hits only
        // follow a starter; ChainCap applies the same rule at read time.
        if (!HasStarter) ChainEnabled.Value = false;
        RepeatChainTargets = config.Bind("Combat", "RepeatChainTargets", false, "Allow Chain Mivolor to target a living enemy already hit in the current sequence.");
        Debug = config.Bind("General", "Debug", false, "Log contact timing and counter results.");
        Hud = config.Bind("General", "Hud", true, "Show parry and confirmed counter cues.");
        DirectMs = config.Bind("Timing", "DirectMs", 200, Range("Press before a live enemy swing or ranged impact.", 50, 400));
        Invincible = config.Bind("Combat", "Invincible", true, "Prevent damage while the local player is actively performing Mivolor.");
        DirectRange = config.Bind("Combat", "DirectRange", 4.5f, Range("True Mivolor targeting radius in meters.", 2f, 6f));
        RangedEnabled = config.Bind("Modes", "Ranged", true, "Allow True and Deflect Mivolor against enemy ranged attacks.");
        RangedRange = config.Bind("Combat", "RangedRange", 20f, Range("Maximum distance to a ranged attacker in meters.", 2f, 100f));
        UnlimitedRangedRange = config.Bind("Combat", "UnlimitedRangedRange", false, "Remove the distance limit for ranged Mivolor against loaded enemies with a clear route.");
        DashSpeed = config.Bind("Combat", "DashSpeed", 34f, Range("Counter dash speed in meters per second.", 12f, 45f));
        HitSound = config.Bind("Effects", "HitSound", true, "Play Valheim's stagger critical impact sound at a confirmed Mivolor impact.");
        DeflectMs = config.Bind("Timing", "DeflectMs", 200, Range("Press after a native perfect block.", 100, 1000));
        ChainMs = config.Bind("Timing", "ChainMs", 200, Range("Press after a confirmed hit to chain.", 100, 1000));
        // This rewrite runs on every load, not behind a flag, so a stored 90 or 140 is always
        // turned into 200.
        if (DirectMs.Value is 90 or 140) DirectMs.Value = 200;
        // Timing160 is a persisted flag: once true, the DeflectMs and ChainMs rewrites below never
        // run again, so later user choices of those values are kept.
        var timingUpgrade = config.Bind("General", "Timing160", false, "Records the one-time upgrade of the old Mivolor timing defaults.");
        if (!timingUpgrade.Value)
        {
            if (DeflectMs.Value is 350 or 650) DeflectMs.Value = 200;
            if (ChainMs.Value is 400 or 850) ChainMs.Value = 200;
            timingUpgrade.Value = true;
        }
        MaxHits = config.Bind("Combat", "MaxHits", 10, Range("Maximum hits including the starter.", 1, 20));
        // Limits154 gates the MaxHits and AnimationSpeed rewrites; it is set only after both have
        // been checked, so both see it unset in the same run.
        var limitUpgrade = config.Bind("General", "Limits154", false, "Records the one-time upgrade of the old Mivolor defaults.");
        if (!limitUpgrade.Value && MaxHits.Value == 5) MaxHits.Value = 10;
        StaggerMs = config.Bind("Combat", "StaggerMs", 500, Range("Target stagger duration. Zero disables Mivolor stagger.", 0, 2000));
        Stamina = config.Bind("Combat", "StaminaCost", 10f, Range("Stamina per confirmed counter.", 0f, 100f));
        DirectDamage = config.Bind("Combat", "DirectDamageMultiplier", 4f, Range("True Mivolor damage relative to an ordinary unstaggered weapon hit.", 0.5f, 12f));
        DeflectDamage = config.Bind("Combat", "DeflectDamageMultiplier", 4f, Range("Deflect Mivolor damage relative to an ordinary unstaggered weapon hit.", 0.5f, 12f));
        ChainDamage = config.Bind("Combat", "ChainDamageMultiplier", 4f, Range("Chain Mivolor damage relative to an ordinary unstaggered weapon hit.", 0.5f, 12f));
        WeaponXp = config.Bind("Combat", "WeaponXpMultiplier", 2f, Range("Weapon skill XP multiplier for confirmed Mivolor hits.", 0f, 5f));
        AnimationSpeed = config.Bind("Effects", "AnimationSpeed", 3.5f, Range("Playback speed of the Mivolor weapon swing.", 1.2f, 3.5f));
        // Like the DirectMs rewrite, this one is ungated and turns a stored 22 into 34 on every
        // load.
        if (DashSpeed.Value == 22f) DashSpeed.Value = 34f;
        // Exact float matches only; a stored 2.45 is left alone.
        if (!limitUpgrade.Value && AnimationSpeed.Value is 2.4f or 2.7f) AnimationSpeed.Value = 3.5f;
        limitUpgrade.Value = true;
        WeaponTraceIntensity = config.Bind("Effects", "WeaponTraceIntensity", 1.5f, Range("Scale the width and duration of the weapon trace. Zero hides the trace.", 0f, 2.5f));
        WeaponTrail = config.Bind("Effects", "WeaponTrail", true, "Show the separate trail that follows the moving weapon.");
        WeaponTrailColor = config.Bind("Effects", "WeaponTrailColor", 0xFFFFFF, Range("Weapon trail RGB color.", 0, 0xFFFFFF));
        ImpactFlashColor = config.Bind("Effects", "ImpactFlashColor", 0xFFFFFF, Range("Impact flash RGB color.", 0, 0xFFFFFF));
        WeaponFlash = config.Bind("Effects", "WeaponFlash", true, "Show a white weapon flash and slash on a confirmed hit.");
        // Runs last, after all live entries are bound.
        RemoveObsoleteSettings(config);
    }

    /// <summary>
    /// Each retired key is bound just long enough to obtain its definition and then removed, so it
    /// is no longer written back to the file. Auto-save is suspended during the removals and a
    /// single save follows if it was on; the finally block restores the flag even when a removal
    /// throws.
    /// </summary>
    private static void RemoveObsoleteSettings(ConfigFile config)
    {
        var save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            config.Remove(config.Bind("General", "HostedCoop", false, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("General", "GuestCoop", false, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Effects", "HitHoldMs", 300, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Combat", "DoubleChainLoot", false, (ConfigDescription)null).Definition);
            foreach (var key in new[] { "FlashArcSize", "FlashArcAlong", "FlashArcAcross", "FlashArcDepth" })
                config.Remove(config.Bind("Effects", key, 0f, (ConfigDescription)null).Definition);
            if (save) config.Save();
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }
    }

    /// <summary>
    /// Returns every option in SyncOptions to its default with auto-save suspended, then saves once
    /// instead of once per option. The private migration flags are not in that list, so a reset
    /// does not rerun the rewrites.
    /// </summary>
    public void ResetAll()
    {
        var save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            foreach (var option in SyncOptions()) option.Reset();
            if (save) config.Save();
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }
    }

    /// <summary>
    /// Builds a new array on each call listing all thirty public options; an option field not added
    /// here is left out of ResetAll.
    /// </summary>
    public ICounterOption[] SyncOptions() => new ICounterOption[]
    {
        Enabled, DirectEnabled, DeflectEnabled, ChainEnabled, RepeatChainTargets, Debug, Hud,
        DirectMs, Invincible, DirectRange, RangedEnabled, RangedRange, UnlimitedRangedRange, DashSpeed, HitSound,
        DeflectMs, ChainMs, MaxHits, StaggerMs, Stamina, DirectDamage, DeflectDamage, ChainDamage, WeaponXp,
        WeaponFlash, WeaponTraceIntensity, AnimationSpeed, WeaponTrail, WeaponTrailColor, ImpactFlashColor
    };

    /// <summary>
    /// Infinity when unlimited, so any distance comparison against it passes.
    /// </summary>
    public float RangedReach => UnlimitedRangedRange.Value ? float.PositiveInfinity : RangedRange.Value;
    public bool HasStarter => DirectEnabled.Value || DeflectEnabled.Value;

    /// <summary>
    /// Zero means chaining is off. Example: Chain on, Direct on, MaxHits 10 gives 10; with Direct
    /// and Deflect both off the result is 0 whatever MaxHits holds.
    /// </summary>
    public int ChainCap => !ChainEnabled.Value || !HasStarter ? 0 : MaxHits.Value;

    /// <summary>
    /// Chain, and any kind other than True and Deflect, counts as enabled only when ChainCap is
    /// above zero.
    /// </summary>
    public bool IsEnabled(CounterKind kind) => kind switch
    {
        CounterKind.True => DirectEnabled.Value,
        CounterKind.Deflect => DeflectEnabled.Value,
        _ => ChainCap > 0
    };

    public float DamageMultiplier(CounterKind kind) => kind switch
    {
        CounterKind.True => DirectDamage.Value,
        CounterKind.Deflect => DeflectDamage.Value,
        _ => ChainDamage.Value
    };

    /// <summary>
    /// Numeric options are described through this helper; the settings sliders cast
    /// AcceptableValues to AcceptableValueRange, so a numeric option bound without it would fail
    /// when drawn.
    /// </summary>
    private static ConfigDescription Range<T>(string text, T min, T max) where T : IComparable
        => new(text, new AcceptableValueRange<T>(min, max));
}

/// <summary>
/// IMGUI options window toggled by F8 while in a world. It saves the cursor state on opening,
/// forces an unlocked visible cursor while open and puts the saved state back on Close.
/// </summary>
internal sealed class CounterSettings
{
    /// <summary>
    /// A fixed id lets IMGUI keep the same window between frames.
    /// </summary>
    private const int WindowId = 149627;
    /// <summary>
    /// Updated from GUILayout.Window on each draw so dragging persists between frames.
    /// </summary>
    private Rect bounds = new(24, 76, 425, 560);
    private CursorLockMode oldLock;
    private bool oldVisibility;
    private bool oldRequested;
    private Vector2 scroll;

    public bool Open { get; private set; }

    /// <summary>
    /// Leaving the world closes the window. The key is read through the Input System, and a missing
    /// keyboard leaves the state untouched.
    /// </summary>
    public void Poll(bool inWorld)
    {
        if (!inWorld) { Close(); return; }
        var keyboard = Keyboard.current;
        if (keyboard is null || !keyboard.f8Key.wasPressedThisFrame) return;
        if (Open) Close();
        else
        {
            // Captured only on opening, so Close restores what was there before the window
            // appeared.
            oldLock = Cursor.lockState;
            oldVisibility = Cursor.visible;
            oldRequested = ZCursor.IsRequested;
            Open = true;
            ShowCursor();
        }
    }

    /// <summary>
    /// Does nothing when closed; while open it can be called repeatedly to reassert the unlocked,
    /// visible cursor.
    /// </summary>
    public void ShowCursor()
    {
        if (!Open) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        Cursor.visible = true;
    }

    public void Close()
    {
        // Guarded by Open, so Poll's out-of-world call does nothing when already closed and never
        // reapplies saved cursor state.
        if (!Open) return;
        Open = false;
        ZCursor.LockState = oldLock;
        if (oldRequested) ZCursor.Show();
        else ZCursor.Hide();
        Cursor.visible = oldVisibility;
    }

    /// <summary>
    /// While followingServer is true every option control is disabled, but the Close button is
    /// enabled again at the end.
    /// </summary>
    public void Draw(CounterProfile p, bool followingServer)
    {
        if (!Open) return;
        // GUILayout.Window returns the moved rectangle, which is stored back so dragging sticks.
        bounds = GUILayout.Window(WindowId, bounds, _ =>
        {
            GUILayout.Label(followingServer ? "Settings are provided by the server." : "Changes apply immediately and are saved.");
            var enabled = GUI.enabled;
            GUI.enabled = enabled && !followingServer;
            if (GUILayout.Button("Reset All")) p.ResetAll();
            // Scroll height follows the screen: 1080 pixels gives 910, clamped to 510; 300 gives
            // 130, raised to 160.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Mathf.Clamp(Screen.height - 170f, 160f, 510f)));
            Toggle("Enable Issenheim", p.Enabled);
            GUILayout.BeginHorizontal();
            Toggle("True", p.DirectEnabled);
            Toggle("Deflect", p.DeflectEnabled);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Forcing Chain off is skipped when following the server, so values the server
            // provides are not overwritten locally.
            if (!followingServer && !p.HasStarter) p.ChainEnabled.Value = false;
            // interactive records the server gating; each later GUI.enabled combines it with a
            // per-option condition and then falls back to it.
            var interactive = GUI.enabled;
            GUI.enabled = interactive && p.HasStarter;
            Toggle("Chain", p.ChainEnabled);
            GUI.enabled = interactive && p.ChainCap > 0;
            Toggle("Repeat chain targets", p.RepeatChainTargets);
            GUI.enabled = interactive;
            GUILayout.EndHorizontal();
            Slider("True Mivolor window", p.DirectMs, "ms");
            Slider("True Mivolor detection radius", p.DirectRange, "m");
            GUILayout.BeginHorizontal();
            Toggle("Ranged Mivolor", p.RangedEnabled);
            GUI.enabled = interactive && p.RangedEnabled.Value;
            Toggle("Unlimited range", p.UnlimitedRangedRange);
            GUILayout.EndHorizontal();
            // The distance slider is active only when ranged counters are on and the range is
            // limited.
            GUI.enabled = interactive && p.RangedEnabled.Value && !p.UnlimitedRangedRange.Value;
            Slider("Ranged distance", p.RangedRange, "m");
            GUI.enabled = interactive;
            Slider("Mivolor stagger", p.StaggerMs, "ms");
            Slider("Deflect follow-up", p.DeflectMs, "ms");
            Slider("Chain follow-up", p.ChainMs, "ms");
            Slider("Chain hits", p.MaxHits, "");
            Slider("Stamina cost", p.Stamina, "");
            Slider("True damage", p.DirectDamage, "×");
            Slider("Deflect damage", p.DeflectDamage, "×");
            Slider("Chain damage", p.ChainDamage, "×");
            Slider("Weapon XP", p.WeaponXp, "×");
            Slider("Dash speed", p.DashSpeed, "m/s");
            Slider("Swing speed", p.AnimationSpeed, "×");
            GUILayout.BeginHorizontal();
            Toggle("Weapon flash effect", p.WeaponFlash);
            Toggle("Hit sound", p.HitSound);
            GUILayout.EndHorizontal();
            GUI.enabled = interactive && p.WeaponFlash.Value;
            Slider("Weapon Flash Effect intensity", p.WeaponTraceIntensity, "×");
            ColorSliders("Impact flash color", p.ImpactFlashColor);
            GUI.enabled = interactive;
            GUILayout.BeginHorizontal();
            Toggle("Invincible during Mivolor", p.Invincible);
            Toggle("Weapon trace", p.WeaponTrail);
            GUILayout.EndHorizontal();
            GUI.enabled = interactive && p.WeaponTrail.Value;
            ColorSliders("Weapon trail color", p.WeaponTrailColor);
            GUI.enabled = interactive;
            GUILayout.EndScrollView();
            // Restores the state from before the window body so the Close button stays usable
            // under server settings.
            GUI.enabled = enabled;
            if (GUILayout.Button("Close (F8)")) Close();
            // Only the top 22-pixel strip drags the window, leaving the sliders usable.
            GUI.DragWindow(new Rect(0, 0, bounds.width, 22));
        }, "Issenheim Settings");
    }

    /// <summary>
    /// Splits the packed 0xRRGGBB integer into three 0 to 255 sliders and packs them back; for
    /// example 0xFFFFFF gives 255, 255 and 255. The recomposed value is assigned on every draw.
    /// </summary>
    private static void ColorSliders(string name, CounterOption<int> entry)
    {
        var value = entry.Value;
        GUILayout.BeginHorizontal();
        GUILayout.Label(name, GUILayout.Width(175));
        var oldBackground = GUI.backgroundColor;
        // The swatch is tinted with the current color, and the previous background color is
        // restored right after so other controls are unaffected.
        GUI.backgroundColor = CounterFeedback.DecodeColor(value);
        GUILayout.Box($"#{value:X6}", GUILayout.Width(65));
        GUI.backgroundColor = oldBackground;
        ResetButton(entry);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        var red = ColorChannel("R", (value >> 16) & 0xff);
        var green = ColorChannel("G", (value >> 8) & 0xff);
        var blue = ColorChannel("B", value & 0xff);
        GUILayout.EndHorizontal();
        entry.Value = (red << 16) | (green << 8) | blue;
    }

    private static int ColorChannel(string label, int value)
    {
        GUILayout.Label(label);
        var next = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, 0, 255, GUILayout.Width(65)));
        GUILayout.Label(next.ToString(), GUILayout.Width(28));
        return next;
    }

    private static void Toggle(string name, CounterOption<bool> entry)
    {
        GUILayout.BeginHorizontal(GUILayout.Width(195));
        entry.Value = GUILayout.Toggle(entry.Value, name);
        ResetButton(entry);
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Writes only when the slider moved, rounding to the nearest whole number.
    /// </summary>
    private static void Slider(string name, CounterOption<int> entry, string suffix)
    {
        var range = (AcceptableValueRange<int>)entry.Description.AcceptableValues;
        GUILayout.BeginHorizontal();
        var next = SliderControl(name, entry.Value, range.MinValue, range.MaxValue, suffix);
        if (next != entry.Value) entry.Value = Mathf.RoundToInt(next);
        ResetButton(entry);
        GUILayout.EndHorizontal();
    }

    private static void Slider(string name, CounterOption<float> entry, string suffix)
    {
        var range = (AcceptableValueRange<float>)entry.Description.AcceptableValues;
        GUILayout.BeginHorizontal();
        var next = SliderControl(name, entry.Value, range.MinValue, range.MaxValue, suffix);
        // Moved float values snap to 0.05 steps: 3.47 becomes round(69.4) / 20 = 3.45. A value the
        // slider has not moved is never snapped.
        if (next != entry.Value) entry.Value = Mathf.Round(next * 20f) / 20f;
        ResetButton(entry);
        GUILayout.EndHorizontal();
    }

    private static float SliderControl(string name, float value, float min, float max, string suffix)
    {
        GUILayout.Label(name, GUILayout.Width(175));
        var next = GUILayout.HorizontalSlider(value, min, max);
        GUILayout.Label($"{next:0.##} {suffix}", GUILayout.Width(65));
        return next;
    }

    /// <summary>
    /// Disabled while the option equals its default, and never enabled when the surrounding
    /// controls are disabled; the prior GUI.enabled is restored.
    /// </summary>
    private static void ResetButton<T>(CounterOption<T> entry) where T : struct
    {
        var enabled = GUI.enabled;
        GUI.enabled = enabled && !EqualityComparer<T>.Default.Equals(entry.Value, (T)entry.DefaultValue);
        if (GUILayout.Button("Reset", GUILayout.Width(47))) entry.Reset();
        GUI.enabled = enabled;
    }
}

/// <summary>
/// Staggers a target once and then rescales its animator so the stagger animation lasts about the
/// requested time. Each entry waits for a stagger-tagged state, sets one speed, and is dropped and
/// restored when the stagger ends, time runs out, or something else changes the animator.
/// </summary>
internal sealed class CounterStagger
{
    /// <summary>
    /// Controller is captured so a controller swap can be detected; OriginalSpeed and AppliedSpeed
    /// are filled only once the stagger state is found.
    /// </summary>
    private sealed class Entry
    {
        public readonly Animator Animator;
        public readonly RuntimeAnimatorController Controller;
        public readonly double RequestedAt;
        public readonly double Duration;
        public float OriginalSpeed;
        public float? AppliedSpeed;
        public double EndAt;
        public Entry(Animator animator, double now, double duration)
        {
            Animator = animator;
            Controller = animator.runtimeAnimatorController;
            RequestedAt = now;
            Duration = duration;
        }
    }

    private readonly Dictionary<Character, Entry> active = [];
    /// <summary>
    /// Collects targets to drop during the loop, because the dictionary cannot be changed while it
    /// is enumerated.
    /// </summary>
    private readonly List<Character> finished = [];

    public void Apply(Character target, Animator animator, Vector3 direction, double now, int milliseconds)
    {
        // A target already being handled is skipped, so repeated hits neither restagger it nor
        // overwrite its saved speed. Milliseconds become seconds: 500 gives 0.5.
        if (!animator || active.ContainsKey(target)) return;
        target.Stagger(direction);
        active[target] = new Entry(animator, now, milliseconds / 1000.0);
    }

    public void Tick(double now)
    {
        finished.Clear();
        foreach (var (target, entry) in active)
        {
            // Entries are dropped when the target is gone, dead or no longer owned locally, or
            // when its animator or controller changed.
            if (!target || !target.IsOwner() || target.IsDead() || !entry.Animator
                || entry.Animator.runtimeAnimatorController != entry.Controller)
            {
                finished.Add(target);
                continue;
            }
            var animator = entry.Animator;
            // After the speed is applied the entry only watches for the end: stagger over, EndAt
            // passed, or a speed that differs from the one set.
            if (entry.AppliedSpeed.HasValue)
            {
                if (!target.IsStaggering() || now > entry.EndAt
                    || !Mathf.Approximately(animator.speed, entry.AppliedSpeed.Value)) finished.Add(target);
                continue;
            }
            var state = animator.GetCurrentAnimatorStateInfo(0);
            // During a transition the stagger may be the next state rather than the current one.
            if (!state.IsTag("stagger") && animator.IsInTransition(0))
                state = animator.GetNextAnimatorStateInfo(0);
            if (!state.IsTag("stagger"))
            {
                // If no stagger state appears within 0.3 s of the request, the entry gives up
                // without touching the speed.
                if (now > entry.RequestedAt + 0.3) finished.Add(target);
                continue;
            }
            entry.OriginalSpeed = animator.speed;
            // Speed is chosen so the unplayed part of the clip fits the requested duration.
            // Example: a 1.2 s clip at normalized time 0.25 leaves 0.9 s; with state speed 1 and a
            // 0.5 s duration the animator runs at 1.8. State speed is floored at 0.1 and the
            // result is clamped to 0.1 to 12.
            var remainingSeconds = state.length * Mathf.Clamp01(1f - state.normalizedTime);
            var stateSpeed = Mathf.Max(0.1f, state.speed * state.speedMultiplier);
            var speed = Mathf.Clamp(
                remainingSeconds / ((float)entry.Duration * stateSpeed), 0.1f, 12f);
            entry.AppliedSpeed = speed;
            // Allows a 0.1 s margin past the duration before the entry ends.
            entry.EndAt = now + entry.Duration + 0.10;
            animator.speed = speed;
        }
        foreach (var target in finished)
        {
            Restore(active[target]);
            active.Remove(target);
        }
    }

    /// <summary>
    /// Restores every active animator before forgetting all entries.
    /// </summary>
    public void Clear() { foreach (var entry in active.Values) Restore(entry); active.Clear(); finished.Clear(); }

    /// <summary>
    /// Speed is put back only if the same controller is present and the animator still runs at the
    /// applied speed; a change made by other code in the meantime is kept. Entries that never
    /// applied a speed are left alone.
    /// </summary>
    private static void Restore(Entry entry)
    {
        if (entry.Animator && entry.Animator.runtimeAnimatorController == entry.Controller && entry.AppliedSpeed is { } applied
            && Mathf.Approximately(entry.Animator.speed, applied)) entry.Animator.speed = entry.OriginalSpeed;
    }
}

/// <summary>
/// Tracks counter timing with timestamps, where negative infinity means a window is closed: now
/// minus that stamp is infinite, so every window check fails. A sequence starts with a True or
/// Deflect hit and grows through chain hits; depth counts hits including the starter, and struck
/// holds the targets hit in the sequence.
/// </summary>
internal sealed class CounterState<T>
{
    private readonly HashSet<T> struck = [];
    private int depth;
    private double direct = double.NegativeInfinity;
    private double deflect = double.NegativeInfinity;
    private double bufferedDeflect = double.NegativeInfinity;
    private double chain = double.NegativeInfinity;

    public T DeflectTarget { get; private set; }
    public bool DeflectIsRanged { get; private set; }
    public T LastTarget { get; private set; }
    /// <summary>
    /// False before any hit in the sequence, even if LastTarget still holds an earlier target.
    /// </summary>
    public bool IsSameTarget(T target) => depth > 0 && EqualityComparer<T>.Default.Equals(LastTarget, target);
    public int Depth => depth;
    public bool HasBufferedDeflect => !double.IsNegativeInfinity(bufferedDeflect);
    public bool HasBufferedChain { get; private set; }

    public void ArmDirect(double now) => direct = now;
    public void ClearDirect() => direct = double.NegativeInfinity;
    /// <summary>
    /// Consumes the direct stamp on success. Example: armed at 10.0 with a 0.2 window, a press at
    /// 10.15 succeeds and closes it; at 10.25 it fails and the stamp stays.
    /// </summary>
    public bool TakeDirect(double now, double window)
    {
        if (now < direct || now - direct > window) return false;
        direct = double.NegativeInfinity;
        return true;
    }

    /// <summary>
    /// Starts a fresh sequence: closes the direct and chain windows, forgets struck targets and
    /// buffers, and records the blocked target.
    /// </summary>
    public void OpenDeflect(double now, T target, bool ranged = false)
    {
        direct = double.NegativeInfinity;
        chain = double.NegativeInfinity;
        struck.Clear();
        depth = 0;
        deflect = now;
        DeflectTarget = target;
        DeflectIsRanged = ranged;
        ClearBufferedDeflect();
        HasBufferedChain = false;
    }
    public bool HasDeflect(double now, double window)
        => now >= deflect && now - deflect <= window;

    /// <summary>
    /// Moves a press inside the deflect input window into a buffer and closes the deflect window,
    /// so the press can be resolved later within a separate recovery window. Only one buffered
    /// press is held at a time.
    /// </summary>
    public bool TryBufferDeflect(double now, double inputWindow)
    {
        if (HasBufferedDeflect || !HasDeflect(now, inputWindow)) return false;
        bufferedDeflect = now;
        deflect = double.NegativeInfinity;
        return true;
    }

    public bool CanResolveBufferedDeflect(double now, double recoveryWindow)
        => HasBufferedDeflect && now >= bufferedDeflect && now - bufferedDeflect <= recoveryWindow;

    public void ClearBufferedDeflect() => bufferedDeflect = double.NegativeInfinity;

    /// <summary>
    /// A cap of zero, or a depth already at the cap, blocks chaining.
    /// </summary>
    private bool CanChain(double now, double window, int cap)
        => Depth < cap && now >= chain && now - chain <= window;

    /// <summary>
    /// Consumes the chain window and raises a flag that TakeBufferedChain reads and clears.
    /// </summary>
    public bool TryBufferChain(double now, double window, int cap)
    {
        if (HasBufferedChain || !CanChain(now, window, cap)) return false;
        chain = double.NegativeInfinity;
        HasBufferedChain = true;
        return true;
    }

    public bool TakeBufferedChain()
    {
        var value = HasBufferedChain;
        HasBufferedChain = false;
        return value;
    }

    /// <summary>
    /// Chain wins when both windows are open. Both windows are closed afterwards whatever the
    /// outcome, and any result other than Chain, including none, resets depth and the struck set so
    /// the next hit starts a new sequence.
    /// </summary>
    public CounterKind? TakeFollowup(double now, double deflectWindow, double chainWindow, int cap, bool allowDeflect = true)
    {
        direct = double.NegativeInfinity;
        CounterKind? result = null;
        if (CanChain(now, chainWindow, cap)) result = CounterKind.Chain;
        else if (allowDeflect && HasDeflect(now, deflectWindow)) result = CounterKind.Deflect;
        chain = deflect = double.NegativeInfinity;
        if (result != CounterKind.Chain) { struck.Clear(); depth = 0; }
        return result;
    }

    public bool WasStruck(T target) => struck.Contains(target);
    public bool AllowsChainTarget(T target, bool allowRepeats) => allowRepeats || !WasStruck(target);
    public void MarkStruck(T target) => struck.Add(target);

    /// <summary>
    /// Returns true when this hit reaches the cap and closes the chain window. Example: with cap
    /// 10, the tenth confirmed hit brings depth to 10 and returns true; with cap 0 chaining is off
    /// and it returns false.
    /// </summary>
    public bool Confirm(double now, CounterKind kind, T target, int chainCap)
    {
        Confirm(now, kind, target, chainCap > 0);
        var exhausted = chainCap > 0 && Depth >= chainCap;
        if (exhausted) chain = double.NegativeInfinity;
        return exhausted;
    }

    public void Confirm(double now, CounterKind kind, T target, bool allowChain = true)
    {
        // A True or Deflect hit starts a new sequence, so the starter counts as depth 1.
        if (kind != CounterKind.Chain) { struck.Clear(); depth = 0; }
        struck.Add(target);
        LastTarget = target;
        depth++;
        // Opens the chain window at this hit; the buffered chain flag and the deflect window are
        // cleared so an earlier press is not reused.
        chain = allowChain ? now : double.NegativeInfinity;
        HasBufferedChain = false;
        deflect = double.NegativeInfinity;
    }

    /// <summary>
    /// Returns every window, buffer, target and count to its initial state.
    /// </summary>
    public void Reset()
    {
        ClearBufferedDeflect();
        direct = deflect = chain = double.NegativeInfinity;
        DeflectTarget = default!;
        DeflectIsRanged = false;
        depth = 0;
        HasBufferedChain = false;
        struck.Clear();
    }
}
