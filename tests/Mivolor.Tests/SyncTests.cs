/*
 * Checks settings sync between a host and a joined player over loopback sockets. One test starts a
 * separate host process and checks that the player adopts its values. It also checks that the F8
 * window shows them read-only and that local settings come back when the host quits. The other
 * tests talk to the plug-in through a bare ZRpc using the request and snapshot RPC names. They
 * check which snapshots a player accepts and which request versions a host answers.
 */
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
        // 250 frames with a 20 ms sleep each give about five seconds of real time, enough for
        // another process to answer.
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
        // Binding to port 0 lets the system pick a free port, and stopping the listener frees it
        // for the host process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var hostConfig = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mivolor-host-" + Guid.NewGuid())).FullName;
        // The host's own config sets True damage to 6, the value the player should later show.
        File.WriteAllText(Path.Combine(hostConfig, "local.valheim.mivolor.cfg"), "[Combat]\nDirectDamageMultiplier = 6\n");
        using var host = Process.Start(new ProcessStartInfo("dotnet", $"Host.dll --config \"{hostConfig}\" --server {port}")
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        // The host's output is read until its ready line, so the player connects only after the
        // host is up. A wait and a quit are then queued, so the host leaves on its own while the
        // player watches.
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
        // The control drawn right after the True damage label holds its value: 6 and disabled,
        // because the server supplies it.
        var trueDamage = drawn[drawn.FindIndex(control => control.Text == "True damage") + 1];
        Assert.Equal(("6", false), (trueDamage.Value, trueDamage.Enabled));
        WaitFor(world, "Issenheim restored local settings.");
        // Once the host is gone, the player's own file holds no value 6, so the server's values
        // were never saved locally.
        Assert.DoesNotContain("= 6", File.ReadAllText(world.ConfigFile));
        host.WaitForExit();
        Directory.Delete(hostConfig, true);
    }

    /// <summary>
    /// The request carries a version number and the response carries a ZPackage snapshot of
    /// options.
    /// </summary>
    const string Request = "local.valheim.mivolor.SettingsRequest.v1";
    const string Response = "local.valheim.mivolor.SettingsSnapshot.v1";

    static (TcpListener listener, int port) Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    static void Pump(World world, ZRpc other, System.Func<bool> until)
    {
        // Each step runs one game frame and one update of the bare ZRpc, up to 100 steps, stopping
        // early once until holds; a predicate that never holds runs all 100.
        for (int frame = 0; frame < 100 && !until(); frame++)
        {
            world.Wait(20);
            Thread.Sleep(5);
            other.Update();
        }
    }

    /// <summary>The 30 default options in sync order, bools as 0 or 1.</summary>
    static ZPackage Snapshot(int count, int length, int badBool = 1)
    {
        // The count is written first, then the first length values, floats as floats and
        // everything else as int, so a short length cuts the list. badBool replaces the first bool
        // so it can carry an invalid 2.
        object[] values = { badBool, 1, 1, 1, 0, 0, 1, 200, 1, 4.5f, 1, 20f, 0, 34f, 1, 200, 200, 10, 500, 10f, 6f, 4f, 4f, 2f, 1, 1.5f, 3.5f, 1, 0xFFFFFF, 0xFFFFFF };
        var package = new ZPackage();
        package.Write(count);
        for (int i = 0; i < length; i++)
            if (values[i] is float number) package.Write(number); else package.Write((int)values[i]);
        return package;
    }

    [Fact]
    public void PlayerAcceptsOnlyWellFormedSnapshotsOfAKnownCount()
    {
        var (listener, port) = Listen();
        using var world = new World();
        ZNet.instance.Connect(port);
        var host = new ZRpc(listener.AcceptTcpClient());
        listener.Stop();
        int requested = 0;
        host.Register<int>(Request, (_, version) => requested = version);
        // The player sends its request as soon as it connects, with version 4.
        Pump(world, host, () => requested == 4);
        Assert.Equal(4, requested);
        int Following() => world.Log.Count(line => line.Contains("using this server's settings"));
        // Rejected cases: a bool of 2, a count of 30 with only 29 values, a count of 29, and 28
        // values under a count of 27.
        foreach (var rejected in new[] { Snapshot(30, 30, badBool: 2), Snapshot(30, 29), Snapshot(29, 29), Snapshot(27, 28) })
        {
            host.Invoke(Response, rejected);
            Pump(world, host, () => false);
        }
        Assert.Equal(0, Following());
        // Counts 27, 28 and 30 with matching lengths are each accepted; clearing the log between
        // them lets each one be counted alone.
        foreach (var count in new[] { 27, 28, 30 })
        {
            host.Invoke(Response, Snapshot(count, count));
            Pump(world, host, () => Following() == 1);
            Assert.Equal(1, Following());
            world.Log.Clear();
        }
        host.Close();
    }

    [Fact]
    public void HostAnswersKnownRequestVersionsWithTheirOptionCount()
    {
        var (listener, port) = Listen();
        listener.Stop();
        using var world = new World();
        ZNet.instance.StartServer(port);
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var player = new ZRpc(client);
        var sizes = new System.Collections.Generic.List<int>();
        // Each int or float takes four bytes, so size / 4 - 1 is the number of options after the
        // leading count.
        player.Register<ZPackage>(Response, (_, package) => sizes.Add(package.Size() / 4 - 1));
        Pump(world, player, () => ZNet.instance.GetPeers().Count == 1);
        world.Wait(300);
        // Version 3 gets no reply, version 2 gets 28 options and version 4 gets 30.
        player.Invoke(Request, 3);
        Pump(world, player, () => false);
        player.Invoke(Request, 2);
        Pump(world, player, () => sizes.Count == 1);
        player.Invoke(Request, 4);
        Pump(world, player, () => sizes.Count == 2);
        Assert.Equal(new[] { 28, 30 }, sizes);
        player.Close();
    }
}
