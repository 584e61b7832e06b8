/*
 * Checks that loading the plug-in logs its ready line for one exact game assembly, hooks
 * Player.SetControls under its Harmony id, and removes that hook again once the plug-in object is
 * destroyed.
 */
using System.Linq;
using HarmonyLib;
using Xunit;
using Object = UnityEngine.Object;

namespace Mivolor.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsAgainstTheSupportedBuildAndUnpatchesOnDestroy()
    {
        using var world = new World();
        Assert.Contains(world.Log, line => line.Contains("Issenheim ready for Valheim assembly b3cf4adf-0876-4019-8324-77f50fd4f5af"));
        var setControls = AccessTools.DeclaredMethod(typeof(Player), "SetControls");
        Assert.Contains("local.valheim.mivolor", Harmony.GetPatchInfo(setControls).Owners);
        Object.Destroy(world.Plugin);
        Assert.Empty(Harmony.GetPatchInfo(setControls).Owners);
    }
}
