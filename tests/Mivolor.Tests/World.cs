/*
 * Builds and tears down one test's world. A temporary config folder is made and BepInEx is pointed
 * at it, the plug-in log is captured, and a player is placed at the origin before a fresh plug-in
 * component loads. Dispose unhooks the log, releases held buttons, destroys every object and
 * deletes the folder, so the next test starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Mivolor;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches are process-wide and the plug-in keeps a static instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivolor.Tests;

/// <summary>The example host's world for one test: ground, local player, the loaded plug-in and its log.</summary>
internal sealed class World : IDisposable
{
    public readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "mivolor-" + Guid.NewGuid());
    public readonly List<string> Log = new();
    public readonly Player Player;
    public MivolorPlugin Plugin;

    public World(string config = null)
    {
        Directory.CreateDirectory(ConfigDirectory);
        // The optional config text is written before the plug-in is added, so it is what the
        // plug-in loads.
        if (config != null) File.WriteAllText(ConfigFile, config);
        Paths.ConfigPath = ConfigDirectory;
        BepInEx.Logging.ManualLogSource.Written += Log.Add;
        Prefabs.StartWorld();
        Player = Prefabs.Player(Vector3.zero);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<MivolorPlugin>();
    }

    public string ConfigFile => Path.Combine(ConfigDirectory, "local.valheim.mivolor.cfg");

    public void Wait(int milliseconds)
    {
        // One frame stands for 20 ms and the division rounds down: 30 ms runs one frame and
        // anything under 20 runs none.
        for (int frames = milliseconds / 20; frames > 0; frames--) Loop.RunFrame();
    }

    public void Press(string button, int holdMs = 60)
    {
        ZInput.Press(button);
        Wait(holdMs);
        ZInput.Release(button);
    }

    public void Dispose()
    {
        BepInEx.Logging.ManualLogSource.Written -= Log.Add;
        // Releasing these buttons stops a press left held by one test from reaching the next.
        foreach (var button in new[] { "Attack", "SecondaryAttack", "Block", "Dodge" }) ZInput.Release(button);
        foreach (var transform in Object.FindObjectsOfType<Transform>()) Object.Destroy(transform.gameObject);
        Directory.Delete(ConfigDirectory, true);
    }
}
