/*
 * Plans and drives short scripted moves of the player's rigidbody. Each move is a route of one to
 * three points that Tick walks one physics step at a time, until the last waypoint is reached, the
 * time limit passes or a collision check fails. TryStart picks a ground route (straight, a detour
 * around a blocker, a pass beside the target, or a flank to its back) or an air route to a point
 * beside or behind the target's collider. TryShortStep and FinishPass queue single short steps.
 * Planners fill route, then call Begin or BeginApproach, which set the counters Tick reads;
 * airborne state holds the body at airAnchor once the route ends.
 */
namespace Mivolor;
using UnityEngine;

internal sealed class CounterMotion
{
    /// <summary>
    /// Floor probes accept ground from StepUp above to StepDown below the current floor, so a walk
    /// can climb .38 or drop .48 per sample, on surfaces tilted at most 48 degrees.
    /// </summary>
    private const float MaxSlope = 48f, StepUp = .38f, StepDown = .48f;
    /// <summary>
    /// Largest horizontal spacing between floor samples in WalkSegment.
    /// </summary>
    private const float GroundSample = .3f;
    /// <summary>
    /// Height added to every air position, so the player sits this far above the point computed
    /// beside the target's collider.
    /// </summary>
    private const float AirLandingLift = .5f;
    /// <summary>
    /// Only the first count entries belong to the current plan, and waypoint indexes the one being
    /// approached.
    /// </summary>
    private readonly Vector3[] route = new Vector3[3];
    private int waypoint, count;
    /// <summary>
    /// Realtime second at which Tick ends the route, set .65 s after Begin; a hover time replaces
    /// it while set.
    /// </summary>
    private double deadline;
    /// <summary>
    /// Minimum speed for ranged routes, sized so the whole path takes .12 s; zero otherwise.
    /// </summary>
    private float routeSpeed;
    /// <summary>
    /// Second character moved by the same offset as the player during a short step; Tick stops if
    /// it stops qualifying.
    /// </summary>
    private Character? stepPartner;
    private Rigidbody? stepPartnerBody;
    private bool stepping;
    /// <summary>
    /// Position held while airborne with no waypoint left: the last waypoint, or the body position
    /// at HoldInAir.
    /// </summary>
    private Vector3 airAnchor;
    /// <summary>
    /// Realtime second when hovering ends; zero means no hover.
    /// </summary>
    private double hoverUntil;
    /// <summary>
    /// Captured by TrackAirTarget so RefreshAirTarget can shift the route with the target and
    /// recompute the final point from the same side, clearance and center offset.
    /// </summary>
    private Collider? airTarget;
    private Vector3 airDirection, airTargetCenter, airPlayerOffset;
    private float airPlayerRadius;
    /// <summary>
    /// Flat unit direction toward the target when a pass route was planned; Stop sets it back to
    /// zero.
    /// </summary>
    public Vector3 PassDirection { get; private set; }
    public const float ShortStepDistance = .32f;
    public bool Active => waypoint < count;
    public bool Airborne { get; private set; }
    public bool NeedsTick => Active || Airborne;
    public bool Hovering => hoverUntil > 0.0;

    /// <summary>
    /// Clears any previous plan even if planning fails. Off the ground, or against a flying target,
    /// only a ranged start can succeed, and only in the air; on the ground a failed ground plan
    /// falls back to the air when ranged and the two centers differ in height by more than .9.
    /// </summary>
    public bool TryStart(Rigidbody body, Player player, Character target, int obstacles, bool ranged,
        bool melee = false)
    {
        Stop();
        if (!body || !target.GetCollider() || !player.GetCollider())
        {
            return false;
        }
        if (!player.IsOnGround() || target.IsFlying())
        {
            return ranged && TryAirApproach(body, player, target, obstacles);
        }
        return TryGroundApproach(body, player, target, obstacles, ranged, melee)
            || ranged && Mathf.Abs(target.GetCenterPoint().y - player.GetCenterPoint().y) > .9f
                && TryAirApproach(body, player, target, obstacles);
    }

    private bool TryGroundApproach(Rigidbody body, Player player, Character target, int obstacles, bool ranged,
        bool passTarget)
    {
        Vector3 start = body.position;
        Vector3 center = target.GetCollider().bounds.center;
        // Flattening the target center to the player's height keeps all ground geometry planar.
        center.y = start.y;
        Vector3 playerExtents = player.GetCollider().bounds.extents;
        Vector3 targetExtents = target.GetCollider().bounds.extents;
        // Gap at which the colliders' widest horizontal half-extents meet, plus .08: half-widths
        // .4 and .6 give 1.08.
        float margin = Mathf.Max(playerExtents.x, playerExtents.z) +
                       Mathf.Max(targetExtents.x, targetExtents.z) + 0.08f;
        // Ranged starts prefer ending behind the target and fall through to the frontal routes
        // only if no rear route is clear.
        if (ranged && TryRearApproach(player, target, start, center, margin, obstacles))
        {
            return true;
        }
        Vector3 away = start - center; float distance = away.magnitude;
        if (distance < 0.05f)
        {
            return false;
        }
        // incoming is the flat unit vector from player to target; side vectors are perpendicular
        // to it.
        Vector3 incoming = -away / distance; Vector3 side;
        // Pass routes go beside the target at margin distance and end just short of its center
        // line, trying one side, then the mirrored one.
        if (passTarget && !ranged)
        {
            side = Vector3.Cross(Vector3.up, incoming) * margin;
            if (TryPass(player, start, center, incoming, side, margin, obstacles)
                || TryPass(player, start, center, incoming, -side, margin, obstacles))
            {
                PassDirection = incoming;
                return BeginApproach(start, 2, false);
            }
        }
        // Already within .1 of touching distance, so there is nothing to walk.
        if (distance - margin < .1f)
        {
            return false;
        }
        // Point where the colliders touch on the near side; it lies on the straight line from
        // start, which TryDetour relies on.
        Vector3 destination = center - incoming * margin;
        route[0] = destination;
        // blocked reports the last probe point tried, the place a detour must get around.
        if (WalkSegment(player, start, destination, obstacles, out _, out Vector3 blocked))
        {
            return BeginApproach(start, 1, ranged);
        }
        side = Vector3.Cross(Vector3.up, incoming) * .95f;
        return (TryDetour(player, start, destination, blocked, incoming, side, obstacles) ||
                TryDetour(player, start, destination, blocked, incoming, -side, obstacles))
                && BeginApproach(start, 3, ranged);
    }
    /// <summary>
    /// Aims for a point behind the target (against its flat facing): directly if the player is
    /// already within 60 degrees of that side and the path is clear, otherwise through a flank
    /// point on the player's side, then the other side. TrackAirTarget runs before BeginApproach so
    /// Begin sees Airborne and sets airAnchor.
    /// </summary>
    private bool TryAirApproach(Rigidbody body, Player player, Character target, int obstacles)
    {
        CapsuleCollider collider = player.GetCollider(), targetCollider = target.GetCollider();
        // Turns positions computed at collider centers back into body positions.
        Vector3 playerOffset = player.GetCenterPoint() - body.position;
        float radius = Mathf.Max(collider.bounds.extents.x, collider.bounds.extents.z);
        Vector3 center = targetCollider.bounds.center;
        Vector3 away = -Vector3.ProjectOnPlane(target.transform.forward, Vector3.up).normalized;
        // A target facing straight up or down has no flat facing; normalizing the zero vector
        // leaves it zero, so this check rejects it.
        if (away.sqrMagnitude < .5f)
        {
            return false;
        }
        Vector3 side = Vector3.Cross(Vector3.up, away),
            start = body.position,
            rear = AirStrikePosition(targetCollider, radius, playerOffset, away);
        Vector3 offset = Vector3.ProjectOnPlane(start + playerOffset - center, Vector3.up);
        if (Vector3.Dot(offset.normalized, away) > .5f && AirSegmentClear(player, start, rear, obstacles))
        {
            route[0] = rear;
            TrackAirTarget(targetCollider, away, playerOffset, radius);
            return BeginApproach(start, 1, true);
        }
        // Flip side so the first flank tried is the one the player already stands on.
        if (Vector3.Dot(offset, side) < 0f)
        {
            side = -side;
        }
        if (!TryAirFlank(player, start, rear, targetCollider, radius, playerOffset, away, side, obstacles)
            && !TryAirFlank(player, start, rear, targetCollider, radius, playerOffset, away, -side, obstacles))
        {
            return false;
        }
        TrackAirTarget(targetCollider, airDirection, playerOffset, radius);
        return BeginApproach(start, 2, true);
    }
    /// <summary>
    /// route[0] sits beside the target with .45 extra clearance. From there the rear point is taken
    /// only if the capsule path is clear and the straight line at center height misses the target's
    /// own collider; otherwise the route ends at a point on that side at normal clearance.
    /// airDirection records which of the two it ended on.
    /// </summary>
    private bool TryAirFlank(Player player, Vector3 start, Vector3 rear, Collider target, float radius,
        Vector3 playerOffset, Vector3 behind, Vector3 side, int obstacles)
    {
        route[0] = AirStrikePosition(target, radius + .45f, playerOffset, side);
        route[1] = rear;
        if (!AirSegmentClear(player, start, route[0], obstacles))
        {
            return false;
        }
        if (AirSegmentClear(player, route[0], rear, obstacles)
            && !target.Raycast(new Ray(route[0] + playerOffset, (rear - route[0]).normalized), out _,
                Vector3.Distance(route[0], rear)))
        {
            airDirection = behind;
            return true;
        }
        route[1] = AirStrikePosition(target, radius, playerOffset, side);
        airDirection = side;
        return AirSegmentClear(player, route[0], route[1], obstacles);
    }
    private void TrackAirTarget(Collider target, Vector3 direction, Vector3 playerOffset, float radius)
    {
        Airborne = true;
        airTarget = target;
        airDirection = direction;
        airTargetCenter = target.bounds.center;
        airPlayerOffset = playerOffset;
        airPlayerRadius = radius;
    }
    /// <summary>
    /// Moves waypoints not yet reached by how far the target moved since the last call and
    /// recomputes the final one from the target's current bounds. If the route already finished but
    /// the anchor is more than about .12 away (squared .015), the last waypoint becomes current
    /// again so Tick chases it.
    /// </summary>
    private void RefreshAirTarget(Rigidbody body)
    {
        if (!airTarget)
        {
            return;
        }
        Vector3 center = airTarget.bounds.center, shift = center - airTargetCenter;
        airTargetCenter = center;
        for (int i = waypoint; i < count - 1; i++)
        {
            route[i] += shift;
        }
        airAnchor = AirStrikePosition(airTarget, airPlayerRadius, airPlayerOffset, airDirection);
        route[count - 1] = airAnchor;
        if (!Active && (body.position - airAnchor).sqrMagnitude > .015f)
        {
            waypoint = count - 1;
        }
    }
    /// <summary>
    /// The probe lies outside the bounds box, because it is more than the half-diagonal from the
    /// center; the collider's closest point to it is then pushed out by radius plus .15. Example:
    /// surface point (2,1,0), direction (1,0,0) and radius .4 give (2.55,1,0), before the offset
    /// and lift.
    /// </summary>
    private static Vector3 AirStrikePosition(Collider target, float radius, Vector3 playerOffset, Vector3 direction)
    {
        Bounds bounds = target.bounds;
        Vector3 probe = bounds.center + direction * (bounds.extents.magnitude + 1f),
            point = target.ClosestPoint(probe);
        return point + direction * (radius + .15f) - playerOffset + Vector3.up * AirLandingLift;
    }
    /// <summary>
    /// Uses a capsule narrower (90% of the smaller half-width) and shorter than the collider,
    /// placed at the collider's center. It fails if the end overlaps an obstacle, then sweeps from
    /// start to end; moves under .01 get only the overlap test.
    /// </summary>
    private static bool AirSegmentClear(Character player, Vector3 from, Vector3 to, int obstacles)
    {
        Bounds bounds = player.GetCollider().bounds;
        float radius = Mathf.Min(bounds.extents.x, bounds.extents.z) * .9f,
            height = Mathf.Max(0f, bounds.extents.y - radius - .08f);
        Vector3 section = Vector3.up * height,
            offset = bounds.center - player.transform.position;
        Vector3 top = to + offset;
        if (Physics.CheckCapsule(top - section, top + section, radius, obstacles, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        Vector3 travel = to - from, topFrom = from + offset;
        float distance = travel.magnitude;
        return distance < .01f || !Physics.CapsuleCast(topFrom - section, topFrom + section, radius,
            travel / distance, distance, obstacles, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Tick then uses hoverUntil in place of deadline and pins the body to airAnchor while no
    /// waypoint is left. Example: 250 ms gives now + .25 s.
    /// </summary>
    public void HoldInAir(Rigidbody body, int milliseconds)
    {
        if (milliseconds <= 0 || !body)
        {
            return;
        }
        Airborne = true;
        airAnchor = body.position;
        hoverUntil = Time.realtimeSinceStartupAsDouble + milliseconds / 1000.0;
    }
    /// <summary>
    /// First point is level with the target's near edge, shifted by side; second is alongside the
    /// target, .1 short of its center line.
    /// </summary>
    private bool TryPass(Player player, Vector3 start, Vector3 center, Vector3 incoming,
        Vector3 side, float margin, int obstacles)
    {
        route[0] = center - incoming * margin + side;
        route[1] = center + side - incoming * .1f;
        return SegmentClear(player, start, route[0], obstacles) &&
            SegmentClear(player, route[0], route[1], obstacles);
    }
    /// <summary>
    /// Sidesteps .8 before the blocked point and rejoins .85 beyond it, capped at the destination
    /// distance. Example: destination 4 away and blocked 2.1 along give points 1.3 and 2.95 along,
    /// shifted by side, then the destination.
    /// </summary>
    private bool TryDetour(Player player, Vector3 start, Vector3 destination, Vector3 blocked,
        Vector3 incoming, Vector3 side, int obstacles)
    {
        float target = Vector3.Distance(start, destination), reached = Vector3.Dot(blocked - start, incoming);
        route[0] = start + incoming * Mathf.Max(0f, reached - .8f) + side;
        route[1] = start + incoming * Mathf.Min(target, reached + .85f) + side;
        route[2] = destination;
        return SegmentClear(player, start, route[0], obstacles)
            && SegmentClear(player, route[0], route[1], obstacles)
            && SegmentClear(player, route[1], destination, obstacles);
    }
    /// <summary>
    /// Plans one flat step of ShortStepDistance toward the given point and fails if that point is
    /// straight above or below. With a partner, the partner's own step by the same offset must be
    /// walkable too, and Tick then moves it alongside the player; stepping fixes the speed at 3.2.
    /// </summary>
    public bool TryShortStep(Player player, Rigidbody body, Vector3 toward, int obstacles, Character? target = null,
        Rigidbody? targetBody = null)
    {
        Stop();
        if (!body || !player.IsOnGround() || !player.GetCollider())
        {
            return false;
        }
        Vector3 heading = Vector3.ProjectOnPlane(toward - body.position, Vector3.up).normalized;
        if (heading.sqrMagnitude < .5f)
        {
            return false;
        }
        Vector3 move = heading * ShortStepDistance;
        route[0] = body.position + move;
        if (!SegmentClear(player, body.position, route[0], obstacles))
        {
            return false;
        }
        if (target)
        {
            if (!targetBody || !target.IsOnGround() || !target.GetCollider()
                || !SegmentClear(target, targetBody.position, targetBody.position + move, obstacles))
            {
                return false;
            }
        }
        stepPartner = target;
        stepPartnerBody = targetBody;
        stepping = true;
        return Begin(1);
    }
    /// <summary>
    /// Does not call Stop, so PassDirection, routeSpeed and air state keep their values; if the .45
    /// step is blocked, no step is started.
    /// </summary>
    public void FinishPass(Player player, Rigidbody body, Vector3 direction, int obstacles)
    {
        Vector3 start = body.position;
        route[0] = start + direction * .45f;
        if (SegmentClear(player, start, route[0], obstacles))
        {
            Begin(1);
        }
    }
    /// <summary>
    /// Here away is the target's facing, so center - rear lies margin plus .12 behind it. From
    /// behind, tries going straight there if at least .2 away, then via a side point. Otherwise, or
    /// if both fail, flanks through the front and rear corners on the player's side to the point
    /// behind, then tries the other side.
    /// </summary>
    private bool TryRearApproach(Player player, Character target, Vector3 start, Vector3 center,
        float margin, int obstacles)
    {
        Vector3 away = Vector3.ProjectOnPlane(target.transform.forward, Vector3.up).normalized;
        if (away.sqrMagnitude < .5f)
        {
            return false;
        }
        margin += .12f;
        Vector3 rear = away * margin, lateral = Vector3.Cross(Vector3.up, away) * margin;
        if (IsBehind(start, target))
        {
            route[0] = center - rear;
            if ((route[0] - start).sqrMagnitude >= .04f
                && SegmentClear(player, start, route[0], obstacles))
            {
                return BeginApproach(start, 1, true);
            }
            if (TryRearStep(player, start, center - rear, lateral, obstacles) ||
                TryRearStep(player, start, center - rear, -lateral, obstacles))
            {
                return BeginApproach(start, 2, true);
            }
        }
        if (Vector3.Dot(start - center, lateral) < 0f)
        {
            lateral = -lateral;
        }
        return (TryFlank(player, start, center, rear, lateral, obstacles) ||
            TryFlank(player, start, center, rear, -lateral, obstacles)) && BeginApproach(start, 3, true);
    }
    private static bool IsBehind(Vector3 position, Character target)
    {
        Vector3 away = Vector3.ProjectOnPlane(position - target.GetCenterPoint(), Vector3.up).normalized;
        // -.4 puts the player within about 66 degrees of straight behind the target.
        return Vector3.Dot(away, target.transform.forward) <= -.4f;
    }
    private bool TryRearStep(Player player, Vector3 start, Vector3 rear, Vector3 side, int obstacles)
    {
        route[0] = rear + side;
        route[1] = rear;
        return SegmentClear(player, start, route[0], obstacles) &&
            SegmentClear(player, route[0], route[1], obstacles);
    }
    /// <summary>
    /// For ranged plans, sets routeSpeed so the route takes .12 s: 3 m gives 25 m/s. Other plans
    /// keep the zero set by Stop, so Tick moves at the caller's speed.
    /// </summary>
    private bool BeginApproach(Vector3 start, int steps, bool ranged)
    {
        if (!ranged)
        {
            return Begin(steps);
        }
        float distance = 0f;
        for (int i = 0; i < steps; i++)
        {
            distance += Vector3.Distance(start, route[i]);
            start = route[i];
        }
        routeSpeed = distance / .12f;
        return Begin(steps);
    }
    private bool TryFlank(Player player, Vector3 start, Vector3 center, Vector3 near, Vector3 side, int obstacles)
    {
        route[0] = center + near + side;
        route[1] = center - near + side;
        route[2] = center - near;
        return SegmentClear(player, start, route[0], obstacles)
            && SegmentClear(player, route[0], route[1], obstacles)
            && SegmentClear(player, route[1], route[2], obstacles);
    }
    /// <summary>
    /// Gives the plan .65 s; when airborne, the last waypoint becomes the hold anchor.
    /// </summary>
    private bool Begin(int steps)
    {
        waypoint = 0;
        count = steps;
        deadline = Time.realtimeSinceStartupAsDouble + .65;
        if (Airborne)
        {
            airAnchor = route[count - 1];
        }
        return true;
    }
    /// <summary>
    /// Distance per call is speed times Time.fixedDeltaTime, so it is meant to run once per physics
    /// step: speed 7 at .02 s moves .14.
    /// </summary>
    public void Tick(Player player, Rigidbody body, int obstacles, float speed)
    {
        double now = Time.realtimeSinceStartupAsDouble;
        if (!body || now >= (hoverUntil > 0 ? hoverUntil : deadline))
        {
            Stop();
            return;
        }
        if (Airborne)
        {
            RefreshAirTarget(body);
        }
        // With no waypoint left, an airborne body is pinned to the anchor at zero velocity if it
        // can reach it; otherwise the motion ends.
        if (!Active)
        {
            if (Airborne && AirSegmentClear(player, body.position, airAnchor, obstacles))
            {
                body.linearVelocity = Vector3.zero;
                body.MovePosition(airAnchor);
                return;
            }
            Stop();
            return;
        }
        Vector3 position = body.position, destination = route[waypoint];
        if (!Airborne)
        {
            // Ground moves keep the current height here; the floor height from WalkSegment is
            // applied below.
            destination.y = position.y;
        }
        Vector3 next = Vector3.MoveTowards(position, destination,
            (stepping ? 3.2f : Mathf.Max(speed, routeSpeed)) * Time.fixedDeltaTime);
        Vector3 change = next - position;
        float height = next.y;
        // Stops if the path check fails or the body's sweep hits a collider belonging to another
        // character; sweep hits on non-character colliders do not stop it.
        if (!(Airborne ? AirSegmentClear(player, position, next, obstacles)
            : WalkSegment(player, position, next, obstacles, out height, out _))
            || change.sqrMagnitude > .0001f && body.SweepTest(change.normalized, out RaycastHit hit,
                change.magnitude, QueryTriggerInteraction.Ignore) && hit.collider
                && hit.collider.GetComponentInParent<Character>() is { } hitCharacter
                && hitCharacter != player)
        {
            Stop();
            return;
        }
        if (stepPartnerBody is not null)
        {
            if (!stepPartner || !stepPartnerBody || !stepPartner.IsOwner() || stepPartner.IsDead()
                || !stepPartner.IsOnGround() || !stepPartner.GetCollider())
            {
                Stop();
                return;
            }
            // The partner moves by the same offset; here any sweep hit stops both, and the partner
            // is set onto its probed floor.
            Vector3 partner = stepPartnerBody.position + change;
            if (!WalkSegment(stepPartner, stepPartnerBody.position, partner, obstacles, out float floor,
                	out _)
                || change.sqrMagnitude > .0001f && stepPartnerBody.SweepTest(
                    change.normalized, out _, change.magnitude,
                    QueryTriggerInteraction.Ignore))
            {
                Stop();
                return;
            }
            partner.y = floor;
            stepPartnerBody.MovePosition(partner);
        }
        next.y = height;
        // With zero velocity, only MovePosition moves the airborne body.
        if (Airborne)
        {
            body.linearVelocity = Vector3.zero;
        }
        body.MovePosition(next);
        Vector3 remaining = destination - position;
        // Advances when the distance left before this step was within the step length plus .05
        // (compared squared); a step that lands exactly on the waypoint always advances.
        if (remaining.sqrMagnitude <= change.sqrMagnitude + .05f * .05f)
        {
            waypoint++;
        }
    }

    /// <summary>
    /// Route contents and deadline stay as they are; with count zero, Tick no longer reads route.
    /// </summary>
    public void Stop()
    {
        count = waypoint = 0;
        routeSpeed = 0f;
        stepping = false;
        stepPartner = null;
        stepPartnerBody = null;
        PassDirection = Vector3.zero;
        Airborne = false;
        airTarget = null;
        hoverUntil = 0.0;
    }
    private static bool SegmentClear(Character player, Vector3 from, Vector3 to, int obstacles)
    {
        return WalkSegment(player, from, to, obstacles, out _, out _);
    }
    /// <summary>
    /// Splits horizontal travel into equal samples of at most .3 (1 m gives four of .25). Each
    /// sample needs floor at its end and a clear capsule cast; floor returns the final floor
    /// height, and blocked the last probe, or from when the start has no floor.
    /// </summary>
    private static bool WalkSegment(Character player, Vector3 from, Vector3 to, int obstacles,
        out float floor, out Vector3 blocked)
    {
        blocked = from;
        if (!FindFloor(from, obstacles, out floor))
        {
            return false;
        }
        Vector3 travel = Vector3.ProjectOnPlane(to - from, Vector3.up);
        float distance = travel.magnitude;
        if (distance < .01f)
        {
            return true;
        }
        Bounds bounds = player.GetCollider().bounds;
        float radius = Mathf.Min(bounds.extents.x, bounds.extents.z) * .9f;
        Vector3 offset = bounds.center - player.transform.position;
        float height = Mathf.Max(0f, bounds.extents.y - radius - .12f);
        Vector3 section = Vector3.up * height, direction = travel / distance;
        int steps = Mathf.CeilToInt(distance / GroundSample);
        float step = distance / steps;
        for (int i = 0; i < steps; ++i)
        {
            Vector3 origin = from + direction * (step * i), probe = origin + direction * step;
            // Probing from the current floor height makes FindFloor measure the step up or down
            // from it.
            probe.y = floor;
            blocked = probe;
            if (!FindFloor(probe, obstacles, out float nextFloor))
            {
                return false;
            }
            // Casting from the higher of the two floors lets the capsule follow a step up.
            origin.y = Mathf.Max(floor, nextFloor);
            Vector3 top = origin + offset;
            if (Physics.CapsuleCast(top - section, top + section, radius, direction, step, obstacles,
                QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            floor = nextFloor;
        }
        return true;
    }
    /// <summary>
    /// A hit steeper than MaxSlope counts as no floor; the result sits .025 above the hit point.
    /// </summary>
    private static bool FindFloor(Vector3 point, int obstacles, out float floor)
    {
        floor = point.y;
        if (!Physics.Raycast(point + Vector3.up * StepUp, Vector3.down, out RaycastHit hit,
            StepUp + StepDown, obstacles, QueryTriggerInteraction.Ignore)
            || Vector3.Angle(hit.normal, Vector3.up) > MaxSlope)
        {
            return false;
        }
        floor = hit.point.y + .025f;
        return true;
    }
}
