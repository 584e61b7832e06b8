// Stand-in for UnityEngine's animation system: a controller of named states (tag, clip, speed)
// entered by triggers, an Animator that plays one state at a time on one layer, advances its
// normalized time each frame and calls the clip's events on the behaviours of its game object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1;
        public bool isLooping { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    public sealed class AnimatorState
    {
        public string name = "";
        public string tag = "";
        public AnimationClip clip = new();
        public float speed = 1;
    }

    /// <summary>States by name; a trigger of the same name as a state enters it; "idle" is the default.</summary>
    public class RuntimeAnimatorController : Object
    {
        public readonly List<AnimatorState> states = new();
        public readonly List<AnimatorControllerParameter> parameters = new();
        public AnimationClip[] animationClips => states.Select(s => s.clip).ToArray();
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorState? state;
        public bool IsTag(string tag) => state?.tag == tag;
        public bool IsName(string name) => state?.name == name;
        public float normalizedTime { get; internal set; }
        public float length => state == null ? 0 : state.clip.length;
        public float speed => state?.speed ?? 1;
        public float speedMultiplier => 1;
        public bool loop => state?.clip.isLooping ?? false;
        public int shortNameHash => Animator.StringToHash(state?.name ?? "");
        public int fullPathHash => shortNameHash;
        public int tagHash => Animator.StringToHash(state?.tag ?? "");
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        readonly HashSet<string> triggers = new();
        readonly Dictionary<string, float> values = new();
        AnimatorState? current;
        float time;

        public RuntimeAnimatorController? runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1;
        /// <summary>
        /// Always one layer here; Unity reports the number of layers in the controller.
        /// </summary>
        public int layerCount => 1;
        public bool applyRootMotion { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters.ToArray() ?? Array.Empty<AnimatorControllerParameter>();

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = 17;
                foreach (var c in name) hash = hash * 31 + c;
                return hash;
            }
        }

        /// <summary>
        /// Here a trigger enters the state of the same name directly; Unity only uses triggers as
        /// conditions of the controller's transitions.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
        public bool GetTrigger(string name) => triggers.Contains(name);
        public void SetBool(string name, bool value) => values[name] = value ? 1 : 0;
        public bool GetBool(string name) => values.TryGetValue(name, out var v) && v != 0;
        /// <summary>
        /// Any name is stored here, declared or not; Unity warns and ignores a parameter the
        /// controller does not define.
        /// </summary>
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) ? v : 0;
        public void SetInteger(string name, int value) => values[name] = value;
        public int GetInteger(string name) => (int)GetFloat(name);

        /// <summary>Enters the named state from its start.</summary>
        public void Play(string state)
        {
            current = runtimeAnimatorController?.states.FirstOrDefault(s => s.name == state);
            time = 0;
        }

        /// <summary>
        /// Unlike Unity, this getter ignores layer and, when no state is playing, enters "idle" as
        /// a side effect.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            if (current == null) Play("idle");
            return new AnimatorStateInfo { state = current, normalizedTime = time };
        }

        /// <summary>Transitions are immediate, so there is never a next state.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        /// <summary>
        /// Always false here; in Unity it is true while a transition blends two states.
        /// </summary>
        public bool IsInTransition(int layer) => false;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) =>
            current == null ? Array.Empty<AnimatorClipInfo>() : new[] { new AnimatorClipInfo { clip = current.clip, weight = 1 } };

        /// <summary>
        /// Takes a pending trigger that names a state, then advances the state and calls each event
        /// passed; a finished state that does not loop returns to "idle".
        /// </summary>
        internal void Evaluate(float deltaTime)
        {
            if (runtimeAnimatorController == null) return;
            if (current == null) Play("idle");
            var entered = triggers.FirstOrDefault(t => runtimeAnimatorController.states.Any(s => s.name == t));
            if (entered != null)
            {
                triggers.Remove(entered);
                Play(entered);
            }
            if (current == null) return;
            var state = current;
            float length = Mathf.Max(.01f, state.clip.length);
            float from = time * length;
            time += deltaTime * speed * state.speed / length;
            float to = time * length;
            foreach (var e in state.clip.events)
            {
                if (e.time < from || e.time >= to || current != state) continue;
                foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
                    if (behaviour) behaviour.Send(e.functionName, e);
            }
            if (current == state && time >= 1)
            {
                if (state.clip.isLooping) time %= 1;
                else if (state.name != "idle") Play("idle");
            }
        }
    }
}
