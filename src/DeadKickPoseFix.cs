/*
 * Looks for enemies that are dead but still flagged or animated as kicking a door, and once per
 * death stops the kick and starts a death animation. An enemy is only handled between 0.5 and 4
 * seconds after first being seen dead; past that window it is marked done without changes.
 * ParamType tells whether the animator's kick and death parameters are bools or triggers, so each
 * is written the way it accepts. _deadSince and _handled are keyed by Core.Id, and both are
 * cleared for living enemies and on scene load.
 */
using System.Collections.Generic;
using UnityEngine;
using Il2Cppmadeinfairyland.fairyengine.actor;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;

namespace MegaBugFixes
{
    // "Dead enemies keep the door-kicking pose".
    // An enemy killed while it is kicking a door can end up frozen mid-kick.
    //
    // When one is spotted dead while still kicking, we stop the kick and
    // play a death state.
    public class DeadKickPoseFix : Fix
    {
        /// <summary>
        /// Time.time when each enemy was first seen dead.
        /// </summary>
        private static readonly Dictionary<int, float> _deadSince =
            new Dictionary<int, float>();
        /// <summary>
        /// Ids already dealt with or given up on, so the fix runs at most once per death.
        /// </summary>
        private static readonly HashSet<int> _handled =
            new HashSet<int>();

        public override string Name { get { return "DeadKickPose"; } }
        public override bool Enabled { get { return Core.PDeadPose.Value; } }
        public override float Interval { get { return 0.3f; } }

        // Find a parameter's type, null when the controller does not declare it.
        private static AnimatorControllerParameterType? ParamType(Animator a, int hash)
        {
            // A read failure is treated like a missing parameter.
            try
            {
                foreach (var p in a.parameters)
                    if (p.nameHash == hash) return p.type;
            }
            catch { }
            return null;
        }

        public override void Tick()
        {
            float now = Time.time;
            foreach (var ai in Core.Enemies())
            {
                int id = Core.Id(ai);
                // Seeing the enemy alive clears both entries, so a later death is handled afresh.
                if (!Core.IsDead(ai)) { _deadSince.Remove(id); _handled.Remove(id); continue; }
                if (_handled.Contains(id)) continue;

                float since;
                if (!_deadSince.TryGetValue(id, out since)) { _deadSince[id] = now; continue; }
                if (now - since < 0.5f) continue; // the death animation takes over normally

                // Give up on one that has been dead for a while.
                if (now - since > 4f) { _handled.Add(id); continue; }

                // Nothing is changed while the animator is missing, disabled or inactive. The
                // enemy is retried on the next tick until the four seconds are up.
                var animator = ai.actorAnimator;
                if (animator == null || !animator.enabled || !animator.gameObject.activeInHierarchy) continue;

                int hKicking = FFAICore.Kicking;
                int hDead = FFAICore.Dead;
                // The result is nullable. Comparing null with a parameter type is false, so an
                // undeclared parameter is neither read nor written.
                var kickType = ParamType(animator, hKicking);

                bool wasKicking = false;
                try { wasKicking = ai._isKickingDoor; } catch { }
                // Watch the animator parameter directly too.
                try { if (kickType == AnimatorControllerParameterType.Bool && animator.GetBool(hKicking)) wasKicking = true; } catch { }

                if (!wasKicking) continue;
                // Marked handled before the changes below, so a partial failure is not retried.
                _handled.Add(id);

                // 1. Stop the kick.
                if (Core.IsServer) { try { ai.sv_StopKickingDoor(); } catch { } }
                // The networked stop is only requested on the server, while the local flag and the
                // animator are changed on every machine.
                try { ai._isKickingDoor = false; } catch { }
                try
                {
                    if (kickType == AnimatorControllerParameterType.Bool) animator.SetBool(hKicking, false);
                    else if (kickType == AnimatorControllerParameterType.Trigger) animator.ResetTrigger(hKicking);
                    // 2. Set the death parameter with the kind of write it accepts.
                    var deadType = ParamType(animator, hDead);
                    if (deadType == AnimatorControllerParameterType.Bool) animator.SetBool(hDead, true);
                    else if (deadType == AnimatorControllerParameterType.Trigger) animator.SetTrigger(hDead);
                }
                catch { }
                try { ai.local_ToggleUpperBody(0f, true); } catch { }
                // An animator slowed to almost 0 is set back to normal speed; otherwise the death
                // state would not advance.
                if (animator.speed < 0.01f) animator.speed = 1f;

                bool dieAnimated = true;
                // If the flag cannot be read, the enemy is treated as dying animated.
                try { dieAnimated = ai.dieAnimated; } catch { }
                if (dieAnimated)
                {
                    // Start a death state outright.
                    string st = null;
                    try { st = ai._lastPlayedDeathState; } catch { }
                    try
                    {
                        // Replays the last death state from its start, with layer -1 letting the
                        // animator find the state. Without a stored name, a random death state is
                        // played.
                        if (!string.IsNullOrEmpty(st)) animator.Play(st, -1, 0f);
                        else ai.PlayRandomDeathState();
                    }
                    catch { }
                }

                Log(ai.gameObject.name + " died mid door-kick - stopped the kick and played its death animation", 20);
            }
        }

        public override void OnScene()
        {
            _deadSince.Clear();
            _handled.Clear();
        }
    }
}
