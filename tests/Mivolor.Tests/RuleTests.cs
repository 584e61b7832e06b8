/*
 * Unit checks for the rule types without any scene. They cover CounterState timing windows,
 * buffered presses and sequence depth, and CounterProfile options read from temporary config
 * files, with server overrides and value checks. They also cover ChainLoot marks and quantity
 * doubling. Each test builds fresh objects and passes explicit times in seconds, so the results
 * depend only on the numbers given.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Mivolor.Tests;

/// <summary>The rules under the jobs: timing windows, options, profile rewrites and loot marks.</summary>
public class RuleTests
{
    static ConfigFile Config(string text)
    {
        // A unique temp file per call keeps profiles from sharing a config; the true argument asks
        // BepInEx to save the file as soon as it is loaded.
        var path = Path.Combine(Path.GetTempPath(), "mivolor-rules-" + System.Guid.NewGuid() + ".cfg");
        File.WriteAllText(path, text);
        return new ConfigFile(path, true);
    }

    [Fact]
    public void DirectWindowIsTakenOnceWithinItsLength()
    {
        var state = new CounterState<int>();
        state.ArmDirect(10);
        // Armed at 10 with a 0.2 window: 9.9 is before it and 10.25 after it, 10.15 falls inside
        // and is taken, and 10.16 then fails because the window is spent.
        Assert.False(state.TakeDirect(9.9, .2));
        Assert.False(state.TakeDirect(10.25, .2));
        Assert.True(state.TakeDirect(10.15, .2));
        Assert.False(state.TakeDirect(10.16, .2));
    }

    [Fact]
    public void FollowupPrefersChainAndOtherwiseStartsANewSequence()
    {
        var state = new CounterState<int>();
        state.Confirm(10, CounterKind.True, 1, true);
        state.OpenDeflect(10.05, 2);
        // OpenDeflect closed the chain window, so only Deflect is left, and only when allowed.
        Assert.Null(state.TakeFollowup(10.1, .2, .2, 10, allowDeflect: false));
        // A fresh Confirm at 20 opens the chain window again, so a followup 0.1 later comes back
        // as Chain and Depth rises to 1.
        state.Confirm(20, CounterKind.True, 1, true);
        Assert.Equal(CounterKind.Chain, state.TakeFollowup(20.1, .2, .2, 10));
        Assert.Equal(1, state.Depth);
        state.Confirm(30, CounterKind.True, 1, true);
        // At 30.3 the 0.2 windows after the confirm at 30 have passed, so nothing is taken and
        // Depth falls back to 0.
        Assert.Null(state.TakeFollowup(30.3, .2, .2, 10));
        Assert.Equal(0, state.Depth);
        Assert.False(state.WasStruck(1));
    }

    [Fact]
    public void BuffersHoldOnePressAndResolveWithinTheirWindows()
    {
        var state = new CounterState<int>();
        state.OpenDeflect(10, 7, ranged: true);
        // The first press at 10.1 is buffered, a second press is refused, and once buffered the
        // deflect no longer shows through HasDeflect.
        Assert.True(state.TryBufferDeflect(10.1, .2));
        Assert.False(state.TryBufferDeflect(10.12, .2));
        Assert.False(state.HasDeflect(10.12, .2));
        // The 0.75 limit runs from the buffered press at 10.1, not from the opening: 10.8 is 0.7
        // after it and resolves, 10.9 is 0.8 after it and does not.
        Assert.True(state.CanResolveBufferedDeflect(10.8, .75));
        Assert.False(state.CanResolveBufferedDeflect(10.9, .75));
        state.Confirm(20, CounterKind.Deflect, 7, 2);
        // With 0 as the last argument no chain is buffered; with 2 the first press is kept, a
        // second is refused, and TakeBufferedChain gives the press out just once.
        Assert.False(state.TryBufferChain(20.1, .2, 0));
        Assert.True(state.TryBufferChain(20.1, .2, 2));
        Assert.False(state.TryBufferChain(20.15, .2, 2));
        Assert.True(state.TakeBufferedChain());
        Assert.False(state.TakeBufferedChain());
    }

    [Fact]
    public void ConfirmCountsTheSequenceAndClosesChainAtTheCap()
    {
        var state = new CounterState<int>();
        // With a limit of 2, the first confirm leaves Depth at 1 and returns false, and the chain
        // at 10.1 brings Depth to 2 and returns true, after which no followup is offered.
        Assert.False(state.Confirm(10, CounterKind.True, 1, 2));
        Assert.True(state.IsSameTarget(1));
        Assert.True(state.Confirm(10.1, CounterKind.Chain, 2, 2));
        Assert.Equal(2, state.Depth);
        // Target 1 from the earlier confirm is refused as a chain target unless the second
        // argument allows it.
        Assert.False(state.AllowsChainTarget(1, false));
        Assert.True(state.AllowsChainTarget(1, true));
        Assert.Null(state.TakeFollowup(10.15, .2, .2, 5));
        // A limit of 0 returns false and still leaves no followup to take.
        Assert.False(state.Confirm(20, CounterKind.True, 3, 0));
        Assert.Null(state.TakeFollowup(20.05, .2, .2, 5));
    }

    [Fact]
    public void ProfileDerivesChainAndReach()
    {
        // With Direct off and Chain on, True is disabled and ChainCap is 10; turning Deflect off
        // as well drops ChainCap to 0 and disables Chain.
        var profile = new CounterProfile(Config("[Modes]\nDirect = false\nChain = true\n"));
        Assert.False(profile.IsEnabled(CounterKind.True));
        Assert.Equal(10, profile.ChainCap);
        profile.DeflectEnabled.Value = false;
        Assert.Equal(0, profile.ChainCap);
        Assert.False(profile.IsEnabled(CounterKind.Chain));
        // UnlimitedRangedRange makes RangedReach positive infinity, and the chain multiplier is
        // read straight from ChainDamage.
        profile.UnlimitedRangedRange.Value = true;
        Assert.True(float.IsPositiveInfinity(profile.RangedReach));
        Assert.Equal(profile.ChainDamage.Value, profile.DamageMultiplier(CounterKind.Chain));
    }

    [Fact]
    public void UngatedRewritesRunOnEveryLoadGatedOnesOnce()
    {
        // Both marker flags are already true, so only the ungated rewrites apply: DirectMs 90
        // becomes 200 and DashSpeed 22 becomes 34, while ChainMs, MaxHits and AnimationSpeed keep
        // their file values.
        var profile = new CounterProfile(Config("[General]\nTiming160 = true\nLimits154 = true\n[Timing]\nDirectMs = 90\nChainMs = 850\n[Combat]\nDashSpeed = 22\nMaxHits = 5\n[Effects]\nAnimationSpeed = 2.4\n"));
        Assert.Equal(200, profile.DirectMs.Value);
        Assert.Equal(34f, profile.DashSpeed.Value);
        Assert.Equal(850, profile.ChainMs.Value);
        Assert.Equal(5, profile.MaxHits.Value);
        Assert.Equal(2.4f, profile.AnimationSpeed.Value);
        // A file without the flags still keeps AnimationSpeed 2.45, so that value is not touched
        // by any rewrite.
        var fresh = new CounterProfile(Config("[Effects]\nAnimationSpeed = 2.45\n"));
        Assert.Equal(2.45f, fresh.AnimationSpeed.Value);
    }

    [Fact]
    public void ServerValueOverridesReadsAndBlocksLocalWrites()
    {
        var profile = new CounterProfile(Config(""));
        var option = profile.DirectDamage;
        // While a server value of 8 is set, a local write and Reset leave Value at 8 and
        // LocalValue at the default 4. Clearing it with null lets a local write of 2 show, and
        // Reset returns to 4.
        option.SetServerValue(8f);
        option.Value = 2;
        option.Reset();
        Assert.Equal(8f, option.Value);
        Assert.Equal(4f, option.LocalValue);
        option.SetServerValue(null);
        option.Value = 2;
        Assert.Equal(2f, option.Value);
        option.Reset();
        Assert.Equal(4f, option.Value);
    }

    [Fact]
    public void AcceptsOnlyTheRightTypeFiniteAndInRange()
    {
        var profile = new CounterProfile(Config(""));
        // The float option takes 6f but not the int 6, NaN, or 13f, which is past its range; the
        // bool Hud option takes false.
        Assert.True(profile.DirectDamage.Accepts(6f));
        Assert.False(profile.DirectDamage.Accepts(6));
        Assert.False(profile.DirectDamage.Accepts(float.NaN));
        Assert.False(profile.DirectDamage.Accepts(13f));
        Assert.True(profile.Hud.Accepts(false));
    }

    [Fact]
    public void LootMarkExpiresIsTakenOnceAndDoublingSaturates()
    {
        var loot = new ChainLoot();
        var first = new ZDOID(1, 1);
        var second = new ZDOID(1, 2);
        // A mark made at 10 is taken once at 13, while another made at 10 has expired by 13.1, so
        // a mark lasts at least 3 and under 3.1 seconds.
        loot.Mark(first, 10);
        Assert.True(loot.Take(first, 13));
        Assert.False(loot.Take(first, 13));
        loot.Mark(second, 10);
        Assert.False(loot.Take(second, 13.1));
        loot.Mark(first, 10);
        // Forget drops a mark before it expires, so a later take fails.
        loot.Forget(first);
        Assert.False(loot.Take(first, 11));
        var items = new List<KeyValuePair<GameObject, int>> { new(null, 5), new(null, 0x40000000) };
        // Doubling 5 gives 10, while 0x40000000 doubled would overflow int and is held at
        // int.MaxValue instead.
        ChainLoot.DoubleQuantities(items);
        Assert.Equal(new[] { 10, int.MaxValue }, items.ConvertAll(item => item.Value));
    }
}
