/*
 * Checks where an Attack press goes. With no eligible enemy it becomes the game's own attack,
 * before an archer's shot it becomes a counter, and while the button stays held after a counter it
 * does nothing. Each test runs the plug-in in a World and drives input with World.Press, ZInput
 * and World.Wait.
 */
using UnityEngine;
using Xunit;

namespace Mivolor.Tests;

/// <summary>The press path: Player.SetControls through InterceptAttack.</summary>
public class InputTests
{
    [Fact]
    public void PressWithNoEnemyNearIsTheGamesNormalAttack()
    {
        using var world = new World("[General]\nDebug = true\n");
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        world.Press("Attack", 100);
        Assert.True(world.Player.InAttack());
        Assert.Contains(world.Log, line => line.Contains("Attack edge passed to vanilla: no eligible attacker"));
    }

    [Fact]
    public void PressArmedBeforeARangedHitCountersAndDropsTheHit()
    {
        using var world = new World();
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        var archer = Prefabs.Enemy("archer", new Vector3(0, 0, 8), 300, ranged: true);
        world.Wait(100);
        Assert.True(archer.StartAttack(world.Player, false));
        world.Wait(360);
        world.Press("Attack", 40);
        world.Wait(1000);
        Assert.Equal(100, world.Player.GetHealth());
        Assert.True(archer.GetHealth() < 300);
    }

    [Fact]
    public void AttackHeldAfterACounterWaitsForANewPress()
    {
        using var world = new World();
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        var enemy = Prefabs.Enemy("enemy", new Vector3(0, 0, 3), 300, ranged: false);
        world.Wait(100);
        enemy.StartAttack(world.Player, false);
        world.Wait(360);
        ZInput.Press("Attack");
        world.Wait(1600);
        // The counter landed, and holding Attack through the 1600 started no ordinary attack
        // afterwards.
        Assert.True(enemy.GetHealth() < 300);
        Assert.False(world.Player.InAttack());
        ZInput.Release("Attack");
        world.Wait(40);
        // The enemy is near, so the new press is withheld for the True window first.
        world.Press("Attack", 40);
        world.Wait(300);
        Assert.True(world.Player.InAttack());
    }
}
