/*
 * Keeps a trail of recent spots where the local player stood on solid ground, and moves the player
 * back onto one of them when they are airborne and clearly falling out of the level. Tick runs ten
 * times a second. Grounded ticks record spots and the lowest floor height. Airborne ticks build
 * timers for falling over nothing and for being far below that floor, and check the level's
 * fall-out threshold. Rescue picks a spot, calls Teleport.Move and holds off further rescues for
 * two seconds, while Reset drops the trail after a long jump in position and on scene load.
 */
using System.Collections.Generic;
using UnityEngine;
using Il2CppKinematicCharacterController;
using Il2Cppmadeinfairyland.fairyengine.actor;
using Il2Cppmadeinfairyland.fairyengine.actor.player;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using CharState = Il2Cppmadeinfairyland.fairyengine.actor.player.CharacterState;

namespace MegaBugFixes
{
    // "Falls through the floor at holes / edges / corners on Outer Shore".
    //
    // Rescue works off GROUND: while standing we remember safe spots. If the player then
    // falls with nothing below, drops far below every floor they stood on, or goes below
    // the level's fell-out-of-world threshold, they are put back on the last safe spot.
    // A cooldown stops it teleporting you again the moment you land somewhere new.
    public class FallingFix : Fix
    {
        /// <summary>
        /// Seconds spent falling over nothing, grown by Interval on each airborne tick.
        /// </summary>
        private float _voidTime;
        /// <summary>
        /// Seconds spent far below the lowest safe floor.
        /// </summary>
        private float _deepTime;
        /// <summary>
        /// Time.time of the last recorded spot, used to space spots at least 0.5 s apart.
        /// </summary>
        private float _lastSpot;
        /// <summary>
        /// Time before which no rescue can start.
        /// </summary>
        private float _cooldown = 0f;
        /// <summary>
        /// Position from the previous tick, valid only once _hasLast is set.
        /// </summary>
        private Vector3 _lastPos;
        private bool _hasLast;
        /// <summary>
        /// Lowest y of any recorded spot. It stays at MaxValue until the first spot, which keeps
        /// the depth tests from firing.
        /// </summary>
        private float _lowestSafeY = float.MaxValue;

        public override string Name { get { return "FallOutOfMap"; } }
        public override bool Enabled { get { return Core.PFalling.Value; } }
        public override float Interval { get { return 0.1f; } }

        private static int GroundMask
        {
            get
            {
                // Every layer except Ignore Raycast (2) and Water (4).
                return ~((1 << 2) | (1 << 4));
            }
        }

        // ------------------------------------------------------------------ tick
        public override void Tick()
        {
            var me = Core.LocalPlayer;
            if (me == null || Core.IsDead(me)) { _deepTime = _voidTime = 0; return; }
            // Spectating skips the tick but keeps the timers.
            try { if (me.IsSpectating) return; } catch { }
            try { if (me.CurrentCharacterState == CharState.Dead) { _deepTime = _voidTime = 0; return; } } catch { }

            // A move of more than 150 m within one 0.1 s tick is taken as a teleport. The check
            // compares squared lengths.
            var pos = me.transform.position;
            float t = Time.time;

            // A teleport somewhere else (elevator, dungeon entry...) is not a fall:
            // drop the trail so we never "rescue" someone back to the place they left.
            if (_hasLast && (pos - _lastPos).sqrMagnitude > 150f * 150f) Reset();
            _lastPos = pos; _hasLast = true;

            if (Grounded(me, pos))
            {
                _voidTime = 0; _deepTime = 0;
                // A spot is recorded at most every half second, and only where the raycast finds
                // ground within 2.5 m. With at most 40 kept, the trail covers roughly the last 20
                // s of standing.
                if (t - _lastSpot > 0.5f && SolidBelow(pos, 2.5f))
                {
                    _lastSpot = t;
                    _trail.Add(new Spot { P = pos, T = t });
                    if (_trail.Count > 40) _trail.RemoveAt(0);
                    // only remember floors we could actually stand on
                    if (pos.y < _lowestSafeY) _lowestSafeY = pos.y;
                }
                return;
            }

            // airborne from here on
            if (_trail.Count == 0 || t < _cooldown) return;
            // No trail means nowhere to go, and nothing is judged within two seconds of a rescue.
            // A velocity that cannot be read stays 0, which never counts as falling.
            float vy = 0;
            try { vy = me.Velocity.y; } catch { }

            // (a) falling with nothing solid anywhere below for a moment
            if (vy < -1f && !SolidBelow(pos, 600f)) _voidTime += Interval; else _voidTime = 0;

            // (b) dropped far below every floor we have stood on (a hole)
            if (pos.y < _lowestSafeY - 45f) _deepTime += Interval; else _deepTime = 0;

            // A threshold of 0 is treated as unset and never fires.
            bool belowWorld = false;
            try
            {
                float thr = FFPlayer.FellOutOfWorldThreshold;
                belowWorld = thr != 0 && pos.y < thr;
            }
            catch { }

            // The checks run in order and the first match wins: over 2 s falling onto nothing
            // while at least 10 m under the lowest floor, then over 2.5 s more than 45 m under it,
            // then below the level's threshold. For example, with the lowest floor at 12 and y =
            // -40, the player is 52 m down, so the deep timer runs and fires after about 26 ticks.
            string why = null;
            if (_voidTime > 2f && pos.y < _lowestSafeY - 10f) why = "fell with nothing below";
            else if (_deepTime > 2.5f) why = "ended up " + (_lowestSafeY - pos.y).ToString("0") + " m below the map";
            else if (belowWorld) why = "fell below the world";

            if (why != null) Rescue(me, why);
        }

        // ------------------------------------------------------------------ ground tests
        private bool Grounded(FFPlayer me, Vector3 pos)
        {
            try
            {
                // The motor's stable-ground status comes first. IsGrounded is used only when there
                // is no motor or reading it fails, and a 0.4 m raycast only when IsGrounded cannot
                // be read either.
                var motor = me.Motor;
                if (motor != null) return motor.GroundingStatus.IsStableOnGround;
            }
            catch { }
            try { return me.IsGrounded; } catch { }
            return SolidBelow(pos, 0.4f);
        }

        // True when there is ground within `dist` below (or at foot level).
        private static bool SolidBelow(Vector3 pos, float dist)
        {
            // The ray starts 0.5 m up and runs dist + 0.5, so it reaches exactly dist below the
            // feet. It skips triggers and the masked layers.
            RaycastHit hit;
            // start above the feet so a step we are standing ON counts too
            return Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out hit, dist + 0.5f, GroundMask, QueryTriggerInteraction.Ignore);
        }

        // ------------------------------------------------------------------ rescue
        private void Rescue(FFPlayer me, string why)
        {
            // The newest spot we stood on, a little behind the edge.
            float now = Time.time;
            var spot = _trail[_trail.Count - 1];
            // Walks from newest to oldest and stops at the first spot that is more than 3 s old
            // and over 2 m from the newest; without one, the oldest spot is used. For example,
            // newest-first spots at 1 s/0 m, 2 s/1 m and 4 s/3 m give the third.
            for (int i = _trail.Count - 1; i >= 0; i--)
            {
                spot = _trail[i];
                if (now - _trail[i].T > 3f)
                    if ((_trail[_trail.Count - 1].P - _trail[i].P).magnitude > 2f) break;
            }

            // Lifted 0.4 m so the player is placed onto the floor rather than into it.
            var target = spot.P + Vector3.up * 0.4f;
            // The result chooses the log wording and whether the on-screen notice is shown.
            bool ok = Teleport.Move(me, target);

            _voidTime = _deepTime = 0;
            // Timers and cooldown are reset even when the move fails, so another rescue can come
            // two seconds later at the earliest.
            _cooldown = now + 2f;

            Log((ok ? "rescued you: " : "tried to rescue you (teleport failed): ") + why + " -> back to " + target.ToString("F1"), 30);

            if (ok) Core.Notice("MegaBugFixes: you fell out of the map - put you back on solid ground");
        }

        private void Reset()
        {
            // Keeps _hasLast, _lastSpot and the cooldown, clearing only the trail, the lowest
            // floor and the timers.
            _trail.Clear();
            _lowestSafeY = float.MaxValue; _voidTime = _deepTime = 0;
        }

        /// <summary>
        /// Clearing _hasLast as well means the first position in the new scene is not compared with
        /// the old one.
        /// </summary>
        public override void OnScene() { Reset(); _hasLast = false; }
        private readonly List<Spot> _trail = new List<Spot>();
        /// <summary>
        /// A recorded position and the Time.time it was taken.
        /// </summary>
        private struct Spot { public Vector3 P; public float T; }
    }
}
