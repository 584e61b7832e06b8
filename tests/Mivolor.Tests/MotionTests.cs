/*
 * Exercises CounterMotion in two steps. TryStart plans a route from the player to an enemy six
 * units ahead, then Run ticks it every 20 ms frame until it stops or a second passes. Walls built
 * from box colliders either block the straight line or close the target in. The player's starting
 * height decides whether only ranged starts are accepted, and the end position is judged on the
 * ground plane.
 */
using UnityEngine;
using Xunit;

namespace Mivolor.Tests;

/// <summary>Counter routes planned and driven by CounterMotion in the stand-in scene.</summary>
public class MotionTests
{
    /// <summary>
    /// The same mask goes to TryStart and Tick, so planning and driving see the same colliders; the
    /// walls made by Wall stay on Unity's Default layer, which is in this set.
    /// </summary>
    static readonly int Obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

    static void Wall(Vector3 center, Vector3 size)
    {
        var wall = new GameObject("wall", typeof(BoxCollider));
        wall.transform.position = center;
        wall.GetComponent<BoxCollider>().size = size;
    }

    /// <summary>Drives the motion for up to a second; returns the player's end position.</summary>
    static Vector3 Run(World world, CounterMotion motion)
    {
        var body = world.Player.GetComponent<Rigidbody>();
        // 50 frames of 20 ms give the one-second cap, and the loop also ends as soon as Active
        // turns false.
        for (int frame = 0; frame < 50 && motion.Active; frame++)
        {
            motion.Tick(world.Player, body, Obstacles, 34);
            world.Wait(20);
        }
        return world.Player.transform.position;
    }

    /// <summary>
    /// The player's height is zeroed and the target stands at y 0, so an end point above the ground
    /// still counts as close.
    /// </summary>
    static float Gap(Vector3 position, Character target) => Vector3.Distance(new Vector3(position.x, 0, position.z), target.transform.position);

    [Fact]
    public void GroundRouteGoesStraightOrPassesBesideTheTarget()
    {
        using var world = new World();
        var target = Prefabs.Enemy("target", new Vector3(0, 0, 6), 300, ranged: false);
        var motion = new CounterMotion();
        var body = world.Player.GetComponent<Rigidbody>();
        // A ground start with melee false plans no pass, so PassDirection stays zero and the route
        // ends within 1.5 units of the target.
        Assert.True(motion.TryStart(body, world.Player, target, Obstacles, ranged: false, melee: false));
        Assert.False(motion.Airborne);
        Assert.Equal(Vector3.zero, motion.PassDirection);
        var straight = Run(world, motion);
        Assert.True(Gap(straight, target) < 1.5f, straight.ToString());
        // Moving back to the origin lets the same instance start again; with melee true it plans a
        // nonzero pass direction beside the target.
        world.Player.transform.position = Vector3.zero;
        Assert.True(motion.TryStart(body, world.Player, target, Obstacles, ranged: false, melee: true));
        Assert.True(motion.PassDirection.sqrMagnitude > 0);
    }

    [Fact]
    public void BlockedStraightRouteDetoursAndAnEnclosedTargetIsUnreachable()
    {
        using var world = new World();
        var target = Prefabs.Enemy("target", new Vector3(0, 0, 6), 300, ranged: false);
        // A wall 0.8 wide halfway along the line blocks the straight path, yet the end still lands
        // within 1.5 units, so the route went around it.
        Wall(new Vector3(0, 1, 3), new Vector3(.8f, 2, .3f));
        var motion = new CounterMotion();
        var body = world.Player.GetComponent<Rigidbody>();
        Assert.True(motion.TryStart(body, world.Player, target, Obstacles, ranged: false, melee: false));
        var end = Run(world, motion);
        Assert.True(Gap(end, target) < 1.5f);
        world.Player.transform.position = Vector3.zero;
        // Four walls box in the target at z 6: front and back at z 4.5 and 7.5, sides at x -1.5
        // and 1.5, so TryStart refuses to start.
        foreach (var (center, size) in new[] { (new Vector3(0, 1, 4.5f), new Vector3(4, 2, .3f)), (new Vector3(0, 1, 7.5f), new Vector3(4, 2, .3f)), (new Vector3(-1.5f, 1, 6), new Vector3(.3f, 2, 3.3f)), (new Vector3(1.5f, 1, 6), new Vector3(.3f, 2, 3.3f)) })
            Wall(center, size);
        Assert.False(motion.TryStart(body, world.Player, target, Obstacles, ranged: false, melee: false));
    }

    [Fact]
    public void OffTheGroundOnlyARangedStartFliesAndHovers()
    {
        using var world = new World();
        var target = Prefabs.Enemy("target", new Vector3(0, 0, 6), 300, ranged: false);
        // Two units above the ground, a non-ranged start fails while a ranged one succeeds as
        // Airborne and ends above 0.3 height near the target.
        world.Player.transform.position = new Vector3(0, 2, 0);
        var motion = new CounterMotion();
        var body = world.Player.GetComponent<Rigidbody>();
        Assert.False(motion.TryStart(body, world.Player, target, Obstacles, ranged: false, melee: false));
        Assert.True(motion.TryStart(body, world.Player, target, Obstacles, ranged: true, melee: false));
        Assert.True(motion.Airborne);
        var end = Run(world, motion);
        Assert.True(end.y > .3f && Gap(end, target) < 1.5f);
    }
}
