// Stand-in for UnityEngine's transforms, physics (colliders, rigidbodies, layers and queries,
// approximated by sampling the shapes), rendering components and audio, which keep their state
// and draw or play nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform? parentTransform;
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;

        public Transform? parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Transform root => parentTransform ? parentTransform!.root : this;

        public void SetParent(Transform? value, bool worldPositionStays = true)
        {
            var p = position; var r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform!.lossyScale, localScale) : localScale;
        public Vector3 position
        {
            get => parentTransform ? parentTransform!.TransformPoint(localPos) : localPos;
            set => localPos = parentTransform ? parentTransform!.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform!.rotation * localRot : localRot;
            set => localRot = parentTransform ? Quaternion.Inverse(parentTransform!.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(p, lossyScale);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void LookAt(Vector3 point) => rotation = Quaternion.LookRotation(point - position);
        /// <summary>
        /// Only direct children are searched, and only by exact name, unlike Unity's Find, which
        /// also takes a slash-separated path such as "arm/hand".
        /// </summary>
        public Transform? Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        /// <summary>The game's layers, by index.</summary>
        public static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke",
        };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider.transform;
        public Rigidbody? rigidbody => collider.attachedRigidbody;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody? attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }

        /// <summary>The nearest point of the shape to p, p itself when inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 p);
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        /// <summary>Marches the ray in small steps until it reaches the shape.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            const float step = .02f;
            for (float d = 0; d <= maxDistance; d += step)
            {
                var p = ray.GetPoint(Mathf.Min(d, maxDistance));
                if (Distance(p) > 1e-3f) continue;
                hitInfo = new RaycastHit { point = p, distance = d, collider = this, normal = Normal(p - ray.direction * step) };
                return true;
            }
            return false;
        }

        internal Vector3 Normal(Vector3 outside)
        {
            var n = outside - ClosestPoint(outside);
            return n.sqrMagnitude > 1e-10f ? n.normalized : Vector3.up;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The capsule always stands along world up and ignores the transform's rotation and scale,
        /// unlike Unity's CapsuleCollider, which has a direction axis and turns and scales with its
        /// transform.
        /// </summary>
        void Axis(out Vector3 a, out Vector3 b)
        {
            var c = transform.TransformPoint(center);
            float half = Mathf.Max(0, height / 2 - radius);
            a = c - Vector3.up * half; b = c + Vector3.up * half;
        }
        public override Bounds bounds => new(transform.TransformPoint(center), new Vector3(radius * 2, Mathf.Max(height, radius * 2), radius * 2));
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Axis(out var a, out var b);
            var ab = b - a;
            float t = ab.sqrMagnitude < 1e-8f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            var q = a + ab * t;
            var d = p - q;
            return d.magnitude <= radius ? p : q + d.normalized * radius;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// The box is always axis-aligned here and ignores the transform's rotation, unlike Unity's
        /// BoxCollider, which rotates with its transform.
        /// </summary>
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
        public override Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        /// <summary>
        /// The radius ignores the transform's scale here, unlike Unity, which scales it by the
        /// largest axis of the lossy scale.
        /// </summary>
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * radius * 2);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var c = transform.TransformPoint(center);
            var d = p - c;
            return d.magnitude <= radius ? p : c + d.normalized * radius;
        }
    }

    public sealed class Rigidbody : Component
    {
        Vector3? pending;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1;

        /// <summary>Moves the body at the next physics step.</summary>
        public void MovePosition(Vector3 p) => pending = p;
        /// <summary>
        /// The rotation is set at once, unlike Unity, which applies MoveRotation during the next
        /// physics step.
        /// </summary>
        public void MoveRotation(Quaternion r) => rotation = r;
        /// <summary>
        /// Force and Acceleration add force times fixedDeltaTime, so mass is ignored in Force mode,
        /// unlike Unity, which divides Force by mass. For example, a force of 10 on a body of mass
        /// 2 adds 0.2 to the velocity here and 0.1 in Unity.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) =>
            linearVelocity += mode is ForceMode.VelocityChange or ForceMode.Impulse ? force / (mode == ForceMode.Impulse ? mass : 1) : force * Time.fixedDeltaTime;

        /// <summary>Applies a pending MovePosition; returns whether there was one.</summary>
        public bool Step()
        {
            if (pending is not Vector3 p) return false;
            position = p; pending = null;
            return true;
        }

        /// <summary>Sweeps the body's own colliders along direction; hits other colliders only.</summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var own = GetComponentsInChildren<Collider>().Where(c => c.Live).ToArray();
            direction = direction.normalized;
            const float step = .05f;
            foreach (var other in Physics.Colliders(~0, trigger).Except(own))
            {
                if (own.Any(c => Physics.Overlap(c, other, Vector3.zero))) continue;
                for (float d = step; d < maxDistance + step; d += step)
                {
                    float at = Mathf.Min(d, maxDistance);
                    var hit = own.FirstOrDefault(c => Physics.Overlap(c, other, direction * at));
                    if (hit == null) continue;
                    if (hitInfo.collider == null || at < hitInfo.distance)
                    {
                        var p = other.ClosestPoint(hit.bounds.center + direction * at);
                        hitInfo = new RaycastHit { collider = other, distance = at, point = p, normal = other.Normal(p - direction * step) };
                    }
                    break;
                }
            }
            return hitInfo.collider != null;
        }
    }

    /// <summary>Queries over every live collider in the scene, by sampling the shapes.</summary>
    public static class Physics
    {
        internal static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction trigger) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.Live && (mask & 1 << c.gameObject.layer) != 0
                && !(c.isTrigger && trigger == QueryTriggerInteraction.Ignore));

        /// <summary>Whether two shapes touch when the first is moved by offset, sampled along the first's height.</summary>
        internal static bool Overlap(Collider a, Collider b, Vector3 offset)
        {
            var bounds = a.bounds;
            float radius = Mathf.Min(bounds.extents.x, bounds.extents.z);
            float half = Mathf.Max(0, bounds.extents.y - radius);
            for (float y = -half; y <= half + 1e-4f; y += Mathf.Max(.05f, half / 8))
            {
                var p = bounds.center + offset + Vector3.up * y;
                if (b.Distance(p) < radius - 1e-3f) return true;
            }
            return false;
        }

        /// <summary>
        /// A collider that already contains the origin is hit at distance 0 here, because the march
        /// starts at the origin, unlike Unity, which does not detect colliders that contain the
        /// origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            // The reach is capped at 1000 units, unlike Unity, where an infinite maxDistance
            // reaches any distance.
            float reach = Mathf.Min(maxDistance, 1000f);
            foreach (var c in Colliders(layerMask, trigger))
                if (c.Raycast(new Ray(origin, direction), out var hit, reach) && (hitInfo.collider == null || hit.distance < hitInfo.distance))
                    hitInfo = hit;
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, trigger);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = ~0, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, trigger);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = ~0, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, trigger);

        /// <summary>
        /// Only nine points along the segment are tested, so a thin shape that passes between two
        /// samples, farther than radius from both of them, is missed, unlike Unity, which tests the
        /// whole capsule.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = ~0, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, trigger).Any(c => CapsuleTouches(c, start, end, radius));

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, trigger);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction = direction.normalized;
            var colliders = Colliders(layerMask, trigger).Where(c => !CapsuleTouches(c, point1, point2, radius)).ToArray();
            const float step = .05f;
            for (float d = 0; d < Mathf.Min(maxDistance, 1000f) + step; d += step)
            {
                var move = direction * Mathf.Min(d, maxDistance);
                var hit = colliders.FirstOrDefault(c => CapsuleTouches(c, point1 + move, point2 + move, radius));
                if (hit == null) continue;
                var p = hit.ClosestPoint((point1 + point2) / 2 + move);
                hitInfo = new RaycastHit { collider = hit, distance = move.magnitude, point = p, normal = hit.Normal(p - direction * step) };
                return true;
            }
            return false;
        }

        static bool CapsuleTouches(Collider c, Vector3 a, Vector3 b, float radius)
        {
            for (int i = 0; i <= 8; i++)
                if (c.Distance(Vector3.Lerp(a, b, i / 8f)) < radius) return true;
            return false;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material? sharedMaterial { get; set; }
        /// <summary>
        /// This returns the shared material itself, unlike Unity, where reading material makes and
        /// assigns a copy for this renderer.
        /// </summary>
        public Material? material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// The bounds have zero size at the transform's position, unlike Unity, where they enclose
        /// what is drawn.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer { }

    /// <summary>What line and trail renderers share: widths, colours and the shape of the stroke.</summary>
    public abstract class StrokeRenderer : Renderer
    {
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public AnimationCurve widthCurve { get; set; } = new();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public sealed class LineRenderer : StrokeRenderer
    {
        Vector3[] positions = new Vector3[2];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 p) => positions[index] = p;
        public Vector3 GetPosition(int index) => positions[index];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
    }

    public sealed class TrailRenderer : StrokeRenderer
    {
        public float time { get; set; } = 5;
        public float minVertexDistance { get; set; } = .1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public void Clear() { }
    }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
        public Mesh? mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class Shader : Object
    {
        static readonly List<string> properties = new();
        /// <summary>
        /// This always returns a new shader with the given name and never null, unlike Unity, which
        /// returns null when no shader has that name.
        /// </summary>
        public static Shader? Find(string name) => new() { name = name };
        public static int PropertyToID(string name)
        {
            if (!properties.Contains(name)) properties.Add(name);
            return properties.IndexOf(name);
        }
    }

    public sealed class Material(Shader shader) : Object
    {
        public Shader shader { get; } = shader;
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new();
        public void SetColor(int id, Color value) => colors[id] = value;
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : Color.clear;
        public void Clear() => colors.Clear();
    }

    public sealed class Camera : Behaviour { }
    public sealed class LightProbeProxyVolume : Behaviour { }

    public static class Graphics
    {
        /// <summary>Draws nothing; counts the draws of the current frame.</summary>
        public static int drawn { get; private set; }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material? material, int layer, Camera? camera, int submeshIndex,
            MaterialPropertyBlock? properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform? probeAnchor = null,
            LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume? lightProbeProxyVolume = null) => drawn++;
    }

    public struct Keyframe(float time, float value)
    {
        public float time = time, value = value;
    }

    public sealed class AnimationCurve(params Keyframe[] keys)
    {
        public Keyframe[] keys { get; set; } = keys;
        /// <summary>
        /// Values between keys are joined by straight lines, unlike Unity, which uses each key's
        /// tangents. For example, keys (0, 0) and (2, 4) give 2 at t = 1. Times before the first
        /// key take its value, and times after the last key take the last value.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; } = 1;
    }

    public sealed class AudioMixerGroup : Object { }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>Plays nothing; keeps its settings and what it was last asked to play.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip? clip { get; set; }
        public AudioMixerGroup? outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public bool mute { get; set; }
        public bool isPlaying { get; set; }
        public AudioClip? lastPlayed { get; private set; }
        public void Play() { isPlaying = true; lastPlayed = clip; }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) { lastPlayed = clip; isPlaying = true; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
}

