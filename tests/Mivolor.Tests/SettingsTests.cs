/*
 * Checks config handling end to end through the loaded plug-in. Loading an old file rewrites
 * outdated values once, writes the two marker flags and drops retired keys, while turning Direct
 * and Deflect off also turns Chain off. The F8 window edits and saves options and frees the
 * cursor, and while it is open a timely attack press starts no counter. Closing the window locks
 * the cursor again.
 */
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Mivolor.Tests;

public class SettingsTests
{
    [Fact]
    public void LoadRewritesOldValuesOnceAndDropsRetiredKeys()
    {
        using (var world = new World("[General]\nHostedCoop = true\n[Timing]\nDirectMs = 140\nDeflectMs = 350\n[Combat]\nDashSpeed = 22\nMaxHits = 5\n[Effects]\nFlashArcSize = 2\n"))
        {
            var text = File.ReadAllText(world.ConfigFile);
            // Each outdated value is replaced and both flags are present in the file itself, so
            // the rewrites are saved during load.
            foreach (var expected in new[] { "DirectMs = 200", "DeflectMs = 200", "DashSpeed = 34", "MaxHits = 10", "Timing160 = true", "Limits154 = true" })
                Assert.Contains(expected, text);
            Assert.DoesNotContain("HostedCoop", text);
            Assert.DoesNotContain("FlashArcSize", text);
            // The one-time rewrites do not undo a value the user sets back by hand.
            File.WriteAllText(world.ConfigFile, text.Replace("DeflectMs = 200", "DeflectMs = 350"));
            // Destroying and re-adding the plug-in reloads the file; with the flags now set, the
            // hand-edited 350 survives.
            Object.Destroy(world.Plugin);
            world.Plugin = new GameObject("BepInEx_Manager").AddComponent<MivolorPlugin>();
            Assert.Contains("DeflectMs = 350", File.ReadAllText(world.ConfigFile));
        }
        using (var world = new World("[Modes]\nDirect = false\nDeflect = false\n"))
            Assert.Contains("Chain = false", File.ReadAllText(world.ConfigFile));
    }

    [Fact]
    public void F8WindowChangesAndSavesOptionsHoldsTheCursorAndBlocksCounters()
    {
        using var world = new World();
        world.Player.m_rightItem = Prefabs.Weapon("sword");
        var enemy = Prefabs.Enemy("enemy", new Vector3(0, 0, 3), 300, ranged: false);
        Keyboard.current.f8Key.Press();
        world.Wait(40);
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // Setting True damage to 6 reaches the file within two frames, and Reset brings it back to
        // the default 4.
        Assert.True(GUI.Set("True damage", 6));
        world.Wait(40);
        Assert.Contains("DirectDamageMultiplier = 6", File.ReadAllText(world.ConfigFile));
        Assert.True(GUI.Click("Reset", "True damage"));
        world.Wait(40);
        Assert.Contains("DirectDamageMultiplier = 4", File.ReadAllText(world.ConfigFile));
        // With the window still open, an enemy attack followed by an Attack press leaves the enemy
        // at its full 300 health, so no counter fired.
        enemy.StartAttack(world.Player, false);
        world.Wait(360);
        world.Press("Attack", 40);
        world.Wait(400);
        Assert.Equal(300, enemy.GetHealth());
        // A second F8 press closes the window, hiding and locking the cursor again.
        Keyboard.current.f8Key.Press();
        world.Wait(40);
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }
}
