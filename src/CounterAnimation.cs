/*
 * Drives one counter-attack at a time on a player's animator: it picks a trigger the controller
 * actually has, fires it through the synced animator, and scales animator speed by a multiplier
 * while remembering the speed to restore. Tick, called repeatedly, ends the counter when the actor
 * dies or is interrupted, when the controller is swapped, or when the attack is left. The hold
 * methods zero the speed for an impact freeze. Stop restores the speed only if the controller is
 * unchanged and the speed is still the one this class wrote, then clears all state.
 */
using UnityEngine;

namespace Mivolor
{
    internal sealed class CounterAnimation
    {
        private Player actor;
        private Animator animator;
        private RuntimeAnimatorController controller;
        private float normalSpeed;
        private float multiplier;
        /// <summary>
        /// This is the speed last written by ApplyPlayback, and comparing against it tells whether
        /// other code has since changed animator.speed.
        /// </summary>
        private float appliedSpeed;
        private double started;
        private bool enteredAttack;
        private bool holdingImpact;
        /// <summary>
        /// This is the real time at which a timed HoldPose ends, and zero means no timed hold is
        /// running.
        /// </summary>
        private double poseUntil;

        public Character Target { get; private set; }
        public string Trigger { get; private set; }
        public int ComboIndex { get; private set; }
        public bool HasStarted { get { return enteredAttack; } }

        public bool Owns(Humanoid character)
        {
            return actor && character == actor;
        }

        public bool Play(Player player, Character target, Animator animator, ZSyncAnimation sync,
            Attack attack, bool primary, float speed, System.Action beforePlayback = null)
        {
            if (!animator || !sync || attack.m_loopingAttack ||
                string.IsNullOrEmpty(attack.m_attackAnimation))
                return false;

            string trigger = attack.m_attackAnimation;
            // Chained attacks use their chain levels as the variant count, otherwise the random
            // animation count is used; a base trigger X with 3 levels yields X0, X1 or X2.
            int levels = attack.m_attackChainLevels > 1
                ? attack.m_attackChainLevels : attack.m_attackRandomAnimations;
            // A random variant is chosen only for primary attacks or when variants come from
            // random animations rather than chain levels; otherwise index 0 is used.
            int comboIndex = levels > 1 && (primary || attack.m_attackChainLevels <= 1)
                ? UnityEngine.Random.Range(0, levels) : 0;
            if (levels > 1)
                trigger += comboIndex.ToString();
            // If the chosen name is not a trigger parameter, it falls back to variant 0 or the
            // bare base name, and gives up if that is missing too.
            if (!HasTrigger(animator, trigger))
            {
                comboIndex = 0;
                trigger = levels > 1 ? attack.m_attackAnimation + "0" : attack.m_attackAnimation;
                if (!HasTrigger(animator, trigger))
                    return false;
            }

            // Make the native weapon idle/block pose yield immediately before the
            // attack trigger is latched.
            Stop(true);
            if (beforePlayback != null)
                beforePlayback.Invoke();
            ComboIndex = attack.m_attackChainLevels > 1 ? comboIndex : 0;

            actor = player;
            Target = target;
            this.animator = animator;
            controller = animator.runtimeAnimatorController;
            normalSpeed = animator.speed;
            multiplier = speed;
            appliedSpeed = normalSpeed;
            // Real time is used so Tick's timeouts ignore the game's time scale.
            started = Time.realtimeSinceStartupAsDouble;
            Trigger = trigger;
            try
            {
                sync.SetTrigger(trigger);
                ApplyPlayback();
            }
            catch
            {
                // On failure the partly started state is unwound before rethrowing.
                Stop(true);
                throw;
            }
            return true;
        }

        private static bool HasTrigger(Animator animator, string trigger)
        {
            foreach (AnimatorControllerParameter parameter in animator.parameters)
                if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == trigger)
                    return true;
            return false;
        }

        public void Tick()
        {
            if (Trigger == null)
                return;
            if (!actor || !animator || animator.runtimeAnimatorController != controller ||
                actor.IsDead() || actor.IsTeleporting() || actor.InCutscene() ||
                actor.IsStaggering() || actor.InDodge())
            {
                Stop(true);
                return;
            }
            if (Game.IsPaused())
                return;
            if (poseUntil > 0.0 && Time.realtimeSinceStartupAsDouble >= poseUntil)
                ReleaseImpact();

            bool attacking = actor.InAttack();
            enteredAttack |= attacking;
            double age = Time.realtimeSinceStartupAsDouble - started;
            // The counter ends after 1.25 s regardless; it also ends as soon as the attack stops
            // once it was entered, or after 0.28 s if the attack never started.
            if (age > 1.25 || (!attacking && (enteredAttack || age > 0.28)))
                Stop(true);
        }

        /// <summary>
        /// Reapplies the multiplier after outside code changed the speed: an explicit nativeSpeed
        /// becomes the restore speed, and otherwise a differing speed is adopted as the new base
        /// unless the impact hold is holding it at zero.
        /// </summary>
        public void RefreshPlayback(Animator source, float? nativeSpeed = null)
        {
            if (!source || source != animator || source.runtimeAnimatorController != controller)
                return;
            // A native impact hold writes zero before the native hit-pause runs. When
            // our hold ends, adopt the animator's own original speed rather than
            // resurrecting this counter's older combat-feel speed.
            if (nativeSpeed.HasValue)
                normalSpeed = nativeSpeed.Value;
            else if (!holdingImpact && !Mathf.Approximately(source.speed, appliedSpeed))
                normalSpeed = source.speed;
            ApplyPlayback();
        }

        public void BeforeNativeFreeze(Animator source)
        {
            // A native hit-pause intentionally supersedes our follow-through hold.
            // Release our temporary zero, or the multiplied speed, first so the native Prefix
            // captures the counter's base speed and restores it afterwards; RefreshPlayback
            // adopts the restored speed as the base and applies the multiplier once.
            if (source && source == animator &&
                Mathf.Approximately(source.speed, appliedSpeed))
                source.speed = normalSpeed;
        }

        private void ApplyPlayback()
        {
            if (!animator || animator.runtimeAnimatorController != controller)
                return;
            // A base speed of 1.0 with a multiplier of 1.3 gives 1.3, and any impact hold gives 0.
            appliedSpeed = holdingImpact ? 0f : normalSpeed * multiplier;
            if (!Mathf.Approximately(animator.speed, appliedSpeed))
                animator.speed = appliedSpeed;
        }

        public void HoldImpact()
        {
            if (!animator || holdingImpact)
                return;
            holdingImpact = true;
            ApplyPlayback();
        }

        public void HoldPose(int milliseconds)
        {
            if (milliseconds <= 0)
                return;
            HoldImpact();
            // The timer starts only if the hold actually took, which needs a live animator.
            if (holdingImpact)
                poseUntil = Time.realtimeSinceStartupAsDouble + milliseconds / 1000.0;
        }

        public void ReleaseImpact()
        {
            poseUntil = 0.0;
            if (!holdingImpact)
                return;
            holdingImpact = false;
            ApplyPlayback();
        }

        public void Stop(bool restorePose = true)
        {
            // Only unwind animation we still own. If vanilla/another mod replaced or
            // re-latched the pose, leave the new state alone.
            if (animator && animator.runtimeAnimatorController == controller)
            {
                if (restorePose && Trigger != null)
                    animator.ResetTrigger(Trigger);
                // The speed is restored only if nothing else has written a different speed since.
                if (Mathf.Approximately(animator.speed, appliedSpeed))
                    animator.speed = normalSpeed;
            }
            actor = null;
            animator = null;
            controller = null;
            Target = null;
            Trigger = null;
            holdingImpact = false;
            poseUntil = 0.0;
            enteredAttack = false;
        }
    }
}
