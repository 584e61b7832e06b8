using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Mivolor.Tests;

public class SyncTests
{
    /// <summary>Runs frames at real time until the log holds text, for at most five seconds.</summary>
    static void WaitFor(World world, string text)
    {
        for (int frame = 0; frame < 250 && !world.Log.Exists(line => line.Contains(text)); frame++)
        {
            world.Wait(20);
            Thread.Sleep(20);
        }
        Assert.Contains(world.Log, line => line.Contains(text));
    }

    [Fact]
    public void JoinedPlayerFollowsTheHostsSettingsUntilTheHostQuits()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var hostConfig = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mivolor-host-" + Guid.NewGuid())).FullName;
        File.WriteAllText(Path.Combine(hostConfig, "local.valheim.mivolor.cfg"), "[Combat]\nDirectDamageMultiplier = 6\n");
        using var host = Process.Start(new ProcessStartInfo("dotnet", $"Host.dll --config \"{hostConfig}\" --server {port}")
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        while (host.StandardOutput.ReadLine() is { } line && !line.Contains("Issenheim ready")) { }
        host.StandardInput.WriteLine("wait 3000");
        host.StandardInput.WriteLine("quit");

        using var world = new World();
        ZNet.instance.Connect(port);
        WaitFor(world, "Issenheim is using this server's settings.");
        Keyboard.current.f8Key.Press();
        world.Wait(40);
        var drawn = GUI.Drawn.ToList();
        Assert.Contains(drawn, control => control.Text == "Settings are provided by the server.");
        var trueDamage = drawn[drawn.FindIndex(control => control.Text == "True damage") + 1];
        Assert.Equal(("6", false), (trueDamage.Value, trueDamage.Enabled));
        WaitFor(world, "Issenheim restored local settings.");
        Assert.DoesNotContain("= 6", File.ReadAllText(world.ConfigFile));
        host.WaitForExit();
        Directory.Delete(hostConfig, true);
    }
}
