/*
 * Produces the visual and audio cues for a counter: a rate-limited top-left message, a trail that
 * follows the weapon, a glint and arc streak built from recent swing samples, a brief tinted shell
 * over the weapon meshes, and a one-shot critical sound. BeginSwing records the actor, hand and
 * weapon meshes, SampleSwing accumulates positions, and Flash builds the streak from them. Draw,
 * called each frame, repositions and fades the effects, and Tick hides them when they time out or
 * when it is not ready. Renderers and materials are created lazily on first use and released by
 * Dispose.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Mivolor
{
    internal sealed class CounterFeedback
    {
        private readonly MaterialPropertyBlock whiteTint = new MaterialPropertyBlock();
        private Color flashColor;
        private MeshFilter[] bladeMeshes = Array.Empty<MeshFilter>();
        /// <summary>
        /// This is how long the tinted shell is drawn after a flash, in seconds.
        /// </summary>
        private const float OverlaySeconds = 0.045f;
        private float traceSeconds;
        /// <summary>
        /// This is the earliest real time the next message may show, and Show enforces a 120 ms
        /// gap.
        /// </summary>
        private double nextCue;
        private double flashedAt;

        private Material lineMaterial;
        private Material whiteMaterial;
        private GameObject effects;
        private LineRenderer glint;
        private LineRenderer streak;

        private TrailRenderer weaponTrail;
        private double trailUntil;
        private Player actor;
        private Transform strikingHand;

        private const int SwingSamples = 8;
        /// <summary>
        /// These hold the most recent strike-center positions and their times, oldest first, and
        /// swingCount says how many are valid.
        /// </summary>
        private readonly Vector3[] swingPath = new Vector3[SwingSamples];
        private readonly double[] swingTimes = new double[SwingSamples];
        private int swingCount;
        /// <summary>
        /// This stays false until the first Draw after a flash, so that frame is treated as age
        /// zero.
        /// </summary>
        private bool drawn;

        public static Color DecodeColor(int rgb)
        {
            // Reads packed 0xRRGGBB, so 0xFF8000 gives red 255, green 128 and blue 0, fully
            // opaque; the byte casts drop the higher bits.
            return new Color32(
                (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }

        public void Show(Player player, double now, string text)
        {
            if (now < nextCue)
                return;
            nextCue = now + 0.120;
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        public void BeginSwing(GameObject weapon, Transform hand, Player player, bool showTrail, int trailRgb)
        {
            // Any previous effects are hidden so a new swing starts clean.
            if (effects)
                effects.SetActive(false);
            if (weaponTrail)
                weaponTrail.gameObject.SetActive(false);

            actor = player;
            strikingHand = hand;
            bladeMeshes = weapon ? weapon.GetComponentsInChildren<MeshFilter>() : Array.Empty<MeshFilter>();
            swingCount = 0;
            SampleSwing(player);

            if (showTrail && (effects || CreateEffects()))
            {
                Color trailColor = DecodeColor(trailRgb);
                weaponTrail.startColor = trailColor;
                // The trail fades from the given color to the same color at zero alpha.
                trailColor.a = 0f;
                weaponTrail.endColor = trailColor;
                weaponTrail.transform.position = FindStrikeCenter();
                weaponTrail.gameObject.SetActive(true);
                weaponTrail.Clear();
                trailUntil = Time.realtimeSinceStartupAsDouble + 0.55;
            }
        }

        public void SampleSwing(Player player)
        {
            if (actor != player)
                return;
            Vector3 point = FindStrikeCenter();
            // Points within 2 cm (a squared distance of 0.0004) of the last sample are skipped to
            // keep samples distinct.
            if (swingCount > 0 && (point - swingPath[swingCount - 1]).sqrMagnitude <= 0.0004f)
                return;
            // When the buffer is full, the oldest sample is shifted out to make room.
            if (swingCount == SwingSamples)
            {
                Array.Copy(swingPath, 1, swingPath, 0, SwingSamples - 1);
                Array.Copy(swingTimes, 1, swingTimes, 0, SwingSamples - 1);
                swingCount--;
            }
            swingPath[swingCount] = point;
            swingTimes[swingCount++] = Time.realtimeSinceStartupAsDouble;
        }

        public void Flash(Player player, Attack.AttackType attackType, bool showFlash, float traceIntensity, bool showTrail, Vector3 hitPoint, int flashRgb)
        {
            if (actor != player || (!effects && !CreateEffects()))
                return;
            flashedAt = Time.realtimeSinceStartupAsDouble;
            // A trail already running from BeginSwing is kept, otherwise one is started here;
            // either way it lives 0.32 s past the flash.
            if (showTrail)
            {
                if (!weaponTrail.gameObject.activeSelf)
                {
                    weaponTrail.transform.position = FindStrikeCenter();
                    weaponTrail.gameObject.SetActive(true);
                    weaponTrail.Clear();
                }
                trailUntil = flashedAt + 0.32;
            }
            if (!showFlash)
                return;

            flashColor = DecodeColor(flashRgb);
            drawn = false;
            effects.SetActive(true);
            // An intensity of 0 disables the trace; otherwise its lifetime maps 0..2.5 onto 55..95
            // ms, so 1.25 gives 75 ms, and Lerp clamps anything above 2.5.
            traceSeconds = traceIntensity > 0f
                ? Mathf.Lerp(0.055f, 0.095f, traceIntensity / 2.5f) : 0f;
            glint.enabled = streak.enabled = traceSeconds > 0f;
            glint.startWidth = 0.160f * traceIntensity;
            glint.endWidth = 0.020f * traceIntensity;
            streak.widthMultiplier = 0.360f * traceIntensity;

            SetFlashPath(player, attackType, hitPoint);
        }

        private void SetFlashPath(Player player, Attack.AttackType attackType, Vector3 hitPoint)
        {
            int lastSample = swingCount - 1;
            Vector3 end = lastSample >= 0 ? swingPath[lastSample] : FindStrikeCenter();
            int firstSample = lastSample;
            float pathLength = 0f;
            // Walks back from the newest sample while samples are within 110 ms of it, stopping at
            // a single jump over 0.85 or a total path over 1.8.
            while (firstSample > 0 && (swingTimes[lastSample] - swingTimes[firstSample - 1]) <= 0.110)
            {
                float segment = Vector3.Distance(swingPath[firstSample], swingPath[firstSample - 1]);
                if (segment > 0.85f || pathLength + segment > 1.8f)
                    break;
                pathLength += segment;
                firstSample--;
            }
            // With at least two usable samples the arc direction is the last segment; otherwise it
            // is down for overheads or the player's right for other attacks.
            Vector3 direction = firstSample < lastSample
                ? (end - swingPath[lastSample - 1]).normalized
                : attackType == Attack.AttackType.Overhead
                    ? Vector3.down : player.transform.right;
            // The side vector is the offset from the player's center perpendicular to the
            // direction, with forward and then up as fallbacks when that offset is near zero.
            Vector3 side = Vector3.ProjectOnPlane(end - player.GetCenterPoint(), direction);
            if (side.sqrMagnitude < 0.010f)
                side = Vector3.ProjectOnPlane(player.transform.forward, direction);
            if (side.sqrMagnitude < 0.010f)
                side = Vector3.ProjectOnPlane(Vector3.up, direction);
            side.Normalize();
            Vector3 normal = Vector3.Cross(direction, side);
            // The streak is placed around the hit point, shifted 15 cm along the side vector and
            // 4 cm along the normal.
            Vector3 strike = hitPoint + side * 0.15f + normal * 0.04f;

            // A one-point arc cannot be held over multiple frames. Preserve the
            // directional forward/behind streak without persistent renderer state.
            if (firstSample >= lastSample)
            {
                streak.positionCount = 2;
                streak.SetPosition(0, strike - direction * 1.68f);
                streak.SetPosition(1, strike + direction * 1.68f);
                return;
            }

            // The sampled arc is recentered on its midpoint and magnified four times around the
            // strike point.
            Vector3 center = (swingPath[firstSample] + end) * 0.5f;
            Vector3 flashStart = strike + (swingPath[firstSample] - center) * 4f;
            Vector3 flashEnd = strike + (end - center + direction * 0.100f) * 4f;
            Vector3 frameDirection = (swingPath[firstSample + 1] - swingPath[firstSample]).normalized;
            // Short arcs get a lead point so the streak stays visibly long; a path of 0.4 gives a
            // lead of (0.65 - 0.4) * 4 = 1.0 along the first segment.
            float lead = Mathf.Max(0f, (0.65f - pathLength) * 4f);
            int leadCount = lead > 0.01f ? 1 : 0;
            // The count is one position per used sample, plus the extended end point, plus an
            // optional lead point.
            streak.positionCount = (lastSample - firstSample) + 2 + leadCount;
            if (leadCount == 1)
                streak.SetPosition(0, flashStart - frameDirection * lead);
            for (int sample = firstSample; sample <= lastSample; sample++)
                streak.SetPosition(sample - firstSample + leadCount,
                    strike + (swingPath[sample] - center) * 4f);
            streak.SetPosition(streak.positionCount - 1, flashEnd);
        }

        public void CriticalSound(EffectList effect, Vector3 point)
        {
            if (effect?.m_effectPrefabs == null)
                return;
            foreach (EffectList.EffectData data in effect.m_effectPrefabs)
            {
                if (!data.m_enabled || data.m_prefab == null)
                    continue;
                // The clip is taken from a random entry in the prefab's ZSFX clips, or else from
                // its AudioSource.
                ZSFX source = data.m_prefab.GetComponentInChildren<ZSFX>(true);
                AudioSource sourceAudio = data.m_prefab.GetComponentInChildren<AudioSource>(true);
                AudioClip[] clips = source != null ? source.m_audioClips : null;
                AudioClip clip = clips != null && clips.Length > 0
                    ? clips[UnityEngine.Random.Range(0, clips.Length)]
                    : sourceAudio != null ? sourceAudio.clip : null;
                if (clip == null)
                    continue;

                // A new object plays the clip at the hit point, copies mixer and spatial settings
                // when an AudioSource exists, and is destroyed 0.1 s after the clip, which is
                // treated as at least 0.1 s long.
                GameObject cue = new GameObject("Mivolor critical impact audio");
                cue.transform.position = point;
                AudioSource audio = cue.AddComponent<AudioSource>();
                if (sourceAudio != null)
                {
                    audio.outputAudioMixerGroup = sourceAudio.outputAudioMixerGroup;
                    audio.volume = sourceAudio.volume;
                    audio.spatialBlend = sourceAudio.spatialBlend;
                    audio.rolloffMode = sourceAudio.rolloffMode;
                    audio.minDistance = sourceAudio.minDistance;
                    audio.maxDistance = sourceAudio.maxDistance;
                }
                audio.PlayOneShot(clip);
                UnityEngine.Object.Destroy(cue, Mathf.Max(0.1f, clip.length) + 0.1f);
                // Only the first effect with a usable clip is played.
                return;
            }
        }

        public void Draw()
        {
            if (!actor)
                return;
            if (weaponTrail && weaponTrail.gameObject.activeSelf)
                weaponTrail.transform.position = FindStrikeCenter();
            if (!effects || !effects.activeSelf)
                return;

            float flashAge = drawn ? (float)(Time.realtimeSinceStartupAsDouble - flashedAt) : 0f;
            drawn = true;
            // The trace falls linearly from 1 to 0 over traceSeconds, so 30 ms into 60 ms gives
            // 0.5, which both fades the alpha and shrinks the glint.
            float trace = traceSeconds > 0f ? Mathf.Clamp01(1f - flashAge / traceSeconds) : 0f;

            Vector3 center = FindStrikeCenter();
            Transform transform = actor.transform;
            effects.transform.position = center;
            // The glint is a diagonal stroke through the strike center, scaled from 0.15 to 0.35
            // by the trace.
            Vector3 diagonal = (transform.right + Vector3.up).normalized * Mathf.Lerp(0.150f, 0.350f, trace);
            Color color = flashColor;
            color.a = trace;
            glint.startColor = glint.endColor = color;
            glint.SetPosition(0, center - diagonal);
            glint.SetPosition(1, center);
            glint.SetPosition(2, center + diagonal);
            streak.startColor = color;
            // The streak's tail keeps 55 percent of the head's alpha.
            streak.endColor = new Color(color.r, color.g, color.b, trace * 0.55f);

            // The shell is drawn only during the first 45 ms.
            if (!whiteMaterial || flashAge > OverlaySeconds)
                return;
            whiteTint.SetColor(ColorProperty, flashColor);
            foreach (MeshFilter filter in bladeMeshes)
            {
                if (!filter || !filter.gameObject.activeInHierarchy || !filter.sharedMesh)
                    continue;
                // Draw a slightly larger mask-colored shell over the real blade so it
                // touches the edge/flats instead of floating above the weapon material.
                Mesh mesh = filter.sharedMesh;
                Vector3 localCenter = mesh.bounds.center;
                // Scales the mesh by 4% about its bounds center: scaling by 1.04 and shifting by
                // -4% of the center keeps that center fixed.
                Matrix4x4 matrix = filter.transform.localToWorldMatrix *
                    Matrix4x4.TRS(-localCenter * 0.040f, Quaternion.identity, Vector3.one * 1.040f);
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                    Graphics.DrawMesh(mesh, matrix, whiteMaterial,
                        filter.gameObject.layer, null, submesh, whiteTint,
                        ShadowCastingMode.Off, false, null, LightProbeUsage.Off);
            }
        }

        private Vector3 FindStrikeCenter()
        {
            // Picks the weapon mesh whose bounds center lies farthest from the hand and treats it
            // as the blade; with no meshes, it uses the hand or a point to the right of the
            // player's center.
            float farthest = -1f;
            Vector3 fallback = strikingHand ? strikingHand.position : actor.GetCenterPoint() + actor.transform.right * 0.35f;
            Vector3 best = fallback;
            foreach (MeshFilter filter in bladeMeshes)
            {
                if (!filter || !filter.sharedMesh)
                    continue;
                Bounds bounds = filter.sharedMesh.bounds;
                Vector3 world = filter.transform.TransformPoint(bounds.center);
                float distance = (world - fallback).sqrMagnitude;
                if (distance <= farthest)
                    continue;
                farthest = distance;
                best = world;
            }
            return best;
        }

        public void Tick(bool ready)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // Effects hide when not ready, when the trail time has passed, or once the flash has
            // been drawn and has outlived both the shell and the trace.
            if (weaponTrail && weaponTrail.gameObject.activeSelf && (!ready || now >= trailUntil))
                weaponTrail.gameObject.SetActive(false);
            if (effects && effects.activeSelf && (!ready ||
                (drawn && (now - flashedAt) >= Mathf.Max(OverlaySeconds, traceSeconds))))
                effects.SetActive(false);
        }

        public void Dispose()
        {
            if (effects)
                UnityEngine.Object.Destroy(effects);
            if (weaponTrail)
                UnityEngine.Object.Destroy(weaponTrail.gameObject);
            if (lineMaterial)
                UnityEngine.Object.Destroy(lineMaterial);
            if (whiteMaterial)
                UnityEngine.Object.Destroy(whiteMaterial);
        }

        private bool CreateEffects()
        {
            // Sprites/Default is preferred for the line material, with Unlit/Color as fallback;
            // without either, no effects are created.
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader)
                shader = Shader.Find("Unlit/Color");
            if (!shader)
                return false;
            lineMaterial = new Material(shader);
            Shader white = Shader.Find("Unlit/Color");
            if (white)
                whiteMaterial = new Material(white);

            GameObject trailObject = new GameObject("Mivolor weapon trace");
            trailObject.SetActive(false);
            weaponTrail = trailObject.AddComponent<TrailRenderer>();
            weaponTrail.sharedMaterial = lineMaterial;
            weaponTrail.time = 0.19f;
            weaponTrail.startWidth = 0.20f;
            weaponTrail.endWidth = 0.018f;
            weaponTrail.endColor = new Color(1f, 1f, 1f, 0f);
            weaponTrail.minVertexDistance = 0.015f;
            weaponTrail.shadowCastingMode = ShadowCastingMode.Off;
            weaponTrail.receiveShadows = false;

            effects = new GameObject("Mivolor weapon flash");
            glint = MakeLine("Hand glint", 3);
            // The streak allocates 19 points, but SetFlashPath resets the count on each flash.
            streak = MakeLine("Weapon arc", 19);
            effects.SetActive(false);
            // The width tapers at both ends and peaks 40% of the way along.
            streak.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.030f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.040f));
            return true;
        }

        private LineRenderer MakeLine(string name, int points)
        {
            GameObject line = new GameObject(name);
            line.transform.SetParent(effects.transform, false);
            LineRenderer renderer = line.AddComponent<LineRenderer>();
            renderer.sharedMaterial = lineMaterial;
            renderer.positionCount = points;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>
        /// This is the cached ID for the tint color that the shell's property block sets.
        /// </summary>
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    }
}
