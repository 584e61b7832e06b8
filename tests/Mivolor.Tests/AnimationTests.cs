using UnityEngine;
using Xunit;

namespace Mivolor.Tests;

/// <summary>Stagger retiming and the counter swing's trigger and playback speed.</summary>
public class AnimationTests
{
    /// <summary>
    /// The clock passed to Apply and Tick, so each call sees the time World.Wait has moved on to.
    /// </summary>
    static double Now => Time.realtimeSinceStartupAsDouble;

    [Fact]
    public void StaggerSpeedFitsTheRemainingClipAndIsRestoredOnlyWhenUnchanged()
    {
        using var world = new World();
        var enemy = Prefabs.Enemy("enemy", new Vector3(0, 0, 3), 300, ranged: false);
        var animator = enemy.GetComponent<Animator>();
        var stagger = new CounterStagger();
        // The last argument, 500, is the stagger window; the assert below reads it as 0.5 seconds.
        stagger.Apply(enemy, animator, Vector3.forward, Now, 500);
        world.Wait(20);
        var state = animator.GetCurrentAnimatorStateInfo(0);
        Assert.True(state.IsTag("stagger"));
        stagger.Tick(Now);
        Assert.Equal(state.length * (1 - state.normalizedTime) / .5f, animator.speed, 3);
        world.Wait(700);
        // After 700, past the 500 window, Tick must put the speed back to exactly 1.
        stagger.Tick(Now);
        Assert.Equal(1, animator.speed);

        stagger.Apply(enemy, animator, Vector3.forward, Now, 500);
        world.Wait(20);
        stagger.Tick(Now);
        // Something else writes the speed mid-stagger, so the next Tick must keep 0.7 rather than
        // restore 1.
        animator.speed = .7f;
        stagger.Tick(Now);
        Assert.Equal(.7f, animator.speed);
    }

    [Fact]
    public void StaggerGivesUpWithoutAStaggerState()
    {
        using var world = new World();
        var enemy = Prefabs.Enemy("enemy", new Vector3(0, 0, 3), 300, ranged: false);
        var animator = enemy.GetComponent<Animator>();
        // With the stagger state removed, the Tick after 400 finds no stagger to retime.
        animator.runtimeAnimatorController.states.RemoveAll(state => state.name == "stagger");
        var stagger = new CounterStagger();
        stagger.Apply(enemy, animator, Vector3.forward, Now, 500);
        world.Wait(400);
        stagger.Tick(Now);
        // The state returns and the enemy staggers on its own; the earlier Apply must not retime
        // it, so the speed stays 1.
        animator.runtimeAnimatorController.states.Add(new AnimatorState { name = "stagger", tag = "stagger" });
        enemy.Stagger(Vector3.forward);
        world.Wait(20);
        stagger.Tick(Now);
        Assert.Equal(1, animator.speed);
    }

    [Fact]
    public void SwingFallsBackToTheFirstVariantOrGivesUp()
    {
        using var world = new World();
        var player = world.Player;
        var animation = new CounterAnimation();
        var animator = player.GetComponent<Animator>();
        var sync = player.GetComponent<ZSyncAnimation>();
        // A fixed seed makes the random pick among the punch variants repeatable.
        Random.InitState(1);
        // Fists have chain 2, so the controller holds only punch0 and punch1, though 50 random
        // variants are asked for; Play must still succeed on a punch trigger with ComboIndex 0.
        var punch = new Attack { m_attackAnimation = "punch", m_attackRandomAnimations = 50 };
        Assert.True(animation.Play(player, null, animator, sync, punch, true, 2));
        Assert.StartsWith("punch", animation.Trigger);
        Assert.Equal(0, animation.ComboIndex);
        // The mace has chain 0, so its only state is the unsuffixed swing_mace; with 3 variants
        // asked for, Play is expected to return false.
        var missing = new Attack { m_attackAnimation = "swing_mace", m_attackRandomAnimations = 3 };
        Assert.False(new CounterAnimation().Play(player, null, animator, sync, missing, true, 2));
    }

    [Fact]
    public void StopRestoresTheSpeedOnlyIfNothingElseChangedIt()
    {
        using var world = new World();
        var player = world.Player;
        var animator = player.GetComponent<Animator>();
        var sword = Prefabs.Weapon("sword").m_shared.m_attack;
        var animation = new CounterAnimation();
        // The sword's chain of 3 gives the states swing_longsword0 to swing_longsword2; Play sets
        // the animator to the 3.5 passed in.
        Assert.True(animation.Play(player, null, animator, player.GetComponent<ZSyncAnimation>(), sword, true, 3.5f));
        Assert.Equal(3.5f, animator.speed);
        Assert.True(animation.Owns(player));
        var trigger = animation.Trigger;
        // With restorePose, Stop returns the speed to 1 and clears the trigger Play set.
        animation.Stop(restorePose: true);
        Assert.Equal(1, animator.speed);
        Assert.False(animator.GetTrigger(trigger));
        Assert.True(animation.Play(player, null, animator, player.GetComponent<ZSyncAnimation>(), sword, true, 3.5f));
        // A speed changed by another writer before Stop must survive it.
        animator.speed = .5f;
        animation.Stop(restorePose: false);
        Assert.Equal(.5f, animator.speed);
    }

    [Fact]
    public void ANativeHitPauseDuringTheImpactHoldRestoresTheBaseSpeedNotZero()
    {
        using var world = new World();
        var player = world.Player;
        var animator = player.GetComponent<Animator>();
        var animation = new CounterAnimation();
        Assert.True(animation.Play(player, null, animator, player.GetComponent<ZSyncAnimation>(), Prefabs.Weapon("sword").m_shared.m_attack, true, 3.5f));
        // HoldImpact parks the swing at speed 0 before the game's freeze frame starts.
        animation.HoldImpact();
        Assert.Equal(0, animator.speed);
        // BeforeNativeFreeze makes the 0.05 freeze end at the base speed 1 rather than the held 0;
        // ReleaseImpact then returns to the swing's 3.5.
        animation.BeforeNativeFreeze(animator);
        player.GetComponent<CharacterAnimEvent>().FreezeFrame(.05f);
        world.Wait(100);
        Assert.Equal(1, animator.speed);
        animation.ReleaseImpact();
        Assert.Equal(3.5f, animator.speed);
    }
}
