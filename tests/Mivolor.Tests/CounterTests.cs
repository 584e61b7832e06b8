using System.Linq;
using UnityEngine;
using Xunit;

namespace Mivolor.Tests;

/// <summary>Each counter job through the plug-in as the host loads it, in the stand-in game.</summary>
public class CounterTests
{
    /// <summary>
    /// Config text that turns on the debug log lines several asserts search for.
    /// </summary>
    const string Debug = "[General]\nDebug = true\n";

    /// <summary>
    /// A melee enemy with a club, 300 health by default; when a drop is named it drops 3 of it.
    /// </summary>
    static Humanoid Enemy(string name, float x, float z, float health = 300, string drop = null) =>
        Prefabs.Enemy(name, new Vector3(x, 0, z), health, ranged: false, drop, drop == null ? 0 : 3);

    /// <summary>
    /// True only while an object of that name exists and is active, so it catches short-lived
    /// counter effects.
    /// </summary>
    static bool Active(string name) => Object.FindObjectsOfType<Transform>().Any(t => t.gameObject.name == name && t.gameObject.activeInHierarchy);

    /// <summary>
    /// Sums the stacks of every spawned ItemDrop with that name, so split drops still add up.
    /// </summary>
    static int Dropped(string name) => Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == name).Sum(d => d.m_itemData.m_stack);

    [Fact]
    public void TrueCounterDashesStrikesStaggersAndDropsTheEnemysHit()
    {
        using var world = new World(Debug);
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        var troll = Enemy("troll", 0, 3);
        world.Wait(100);
        troll.StartAttack(world.Player, false);
        world.Wait(300);
        // The press comes 300 after the troll starts its swing, while the swing is still running.
        world.Press("Attack", 40);
        // Polls in steps of 20, at most 50 times, until the confirmation line appears, so the
        // effect check runs while the effects are still up.
        for (int frame = 0; frame < 50 && !world.Log.Exists(line => line.Contains("True confirmed")); frame++) world.Wait(20);
        // Weapon trace, flash and the critical impact sound.
        Assert.True(Active("Mivolor weapon trace") && Active("Mivolor weapon flash") && Active("Mivolor critical impact audio"));
        world.Wait(200);
        Assert.True(troll.IsStaggering());
        world.Wait(600);
        // DirectDamageMultiplier 4 × the sword's 20 × the unskilled factor 0.5.
        Assert.Equal(260, troll.GetHealth(), 2);
        // Stamina drops to 90 for the counter, while health stays at 100 because the troll's hit
        // never lands.
        Assert.Equal(90, world.Player.m_stamina);
        Assert.Equal(100, world.Player.GetHealth());
        // The player ends past z 2, toward the troll at z 3, so the counter dashed in.
        Assert.True(world.Player.transform.position.z > 2);
    }

    [Fact]
    public void ImpactFlashStreakRunsThroughTheHitPoint()
    {
        using var world = new World();
        var player = world.Player;
        var feedback = new CounterFeedback();
        feedback.BeginSwing(null, player.transform, player, false, 0);
        var hit = player.GetCenterPoint() + player.transform.forward * 1.5f;
        feedback.Flash(player, Attack.AttackType.Horizontal, true, 1.5f, false, hit, 0xFFFFFF);
        var streak = Object.FindObjectsOfType<LineRenderer>().Single(line => line.name == "Weapon arc");
        // The streak's two end points must straddle the hit point set 1.5 ahead of the center,
        // within 0.2.
        Assert.True(Vector3.Distance((streak.GetPosition(0) + streak.GetPosition(1)) / 2, hit) < .2f);
    }

    [Fact]
    public void RangedTrueCounterDropsTheArrowAndDashesToTheArcher()
    {
        using var world = new World(Debug);
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        // Placed at 12, within the bow's range of 30, so the attack is ranged.
        var archer = Prefabs.Enemy("archer", new Vector3(0, 0, 12), 300, ranged: true);
        world.Wait(100);
        archer.StartAttack(world.Player, false);
        world.Wait(300);
        world.Press("Attack", 40);
        world.Wait(600);
        Assert.Equal(100, world.Player.GetHealth());
        Assert.True(archer.GetHealth() < 300);
        // Full health means the arrow's hit was dropped, and z past 10 means the player dashed
        // most of the 12 to the archer.
        Assert.True(world.Player.transform.position.z > 10);
    }

    [Fact]
    public void PerfectBlockOpensADeflectCounter()
    {
        using var world = new World(Debug);
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        var troll = Enemy("troll", 0, 2);
        world.Wait(100);
        troll.StartAttack(world.Player, false);
        world.Wait(360);
        // Block is held for 160, starting 360 into the troll's swing, and the log must confirm a
        // perfect block.
        world.Press("Block", 160);
        Assert.Contains(world.Log, line => line.Contains("Perfect block confirmed"));
        world.Press("Attack", 40);
        world.Wait(600);
        // The Attack after the perfect block is spent as a deflect close strike for the same 40
        // damage.
        Assert.Contains(world.Log, line => line.Contains("Deflect reserved") && line.Contains("close strike"));
        Assert.Equal(260, troll.GetHealth(), 2);
    }

    [Fact]
    public void ChainCounterStrikesTheNextEnemyUpToMaxHits()
    {
        // MaxHits = 2 caps the chain: of three presses, both enemies get hit, but only one chain
        // follow-up is confirmed.
        using var world = new World(Debug + "[Combat]\nMaxHits = 2\n");
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        var first = Enemy("a", 0, 3);
        var second = Enemy("b", 2, 3);
        world.Wait(100);
        first.StartAttack(world.Player, false);
        world.Wait(400);
        world.Press("Attack", 40);
        world.Wait(160);
        world.Press("Attack", 40);
        world.Wait(160);
        world.Press("Attack", 40);
        world.Wait(800);
        Assert.True(first.GetHealth() < 300 && second.GetHealth() < 300);
        Assert.Single(world.Log, line => line.Contains("Chain confirmed"));
    }

    [Fact]
    public void CounterKillDropsDoubleLootANormalKillDoesNot()
    {
        using var world = new World();
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        var rat = Enemy("rat", 0, 3, 30, "coins");
        world.Wait(100);
        rat.StartAttack(world.Player, false);
        world.Wait(360);
        world.Press("Attack", 40);
        world.Wait(600);
        Assert.False(rat);
        // The counter's 40 damage kills the 30-health rat, and its 3 coins are doubled to 6.
        Assert.Equal(6, Dropped("coins"));
        var ahead = world.Player.transform.position + world.Player.transform.forward * 1.2f;
        // A 5-health rat 1.2 ahead that never attacks, so the press is an ordinary kill and its 3
        // bones stay 3.
        Enemy("rat2", ahead.x, ahead.z, 5, "bones");
        world.Wait(100);
        world.Press("Attack", 40);
        world.Wait(1000);
        Assert.Equal(3, Dropped("bones"));
    }

    [Fact]
    public void CounterProtectsThePlayerAndMutesItsDodge()
    {
        using var world = new World(Debug);
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        var first = Enemy("a", 0, 3);
        var second = Enemy("b", 1.5f, 2.5f);
        world.Wait(100);
        first.StartAttack(world.Player, false);
        world.Wait(100);
        second.StartAttack(world.Player, false);
        world.Wait(260);
        world.Press("Attack", 40);
        world.Wait(1000);
        // The second enemy swung 100 later, during the counter, yet the player's health stays at
        // 100.
        Assert.Equal(100, world.Player.GetHealth());
        Assert.True(first.GetHealth() < 300);
        second.StartAttack(world.Player, false);
        world.Wait(360);
        // Dodge is pressed and left held just before the Attack press; the counter must mute the
        // dodge sound.
        ZInput.Press("Dodge");
        world.Press("Attack", 40);
        Assert.Contains(world.Log, line => line.Contains("Muted Mivolor dodge audio"));
    }
}
