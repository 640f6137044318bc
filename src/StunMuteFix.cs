/*
 * Restores a Forsaken's idle and chase voice switches after a stun. On a quarter-second tick, each
 * Forsaken gets a record keyed by Core.Id. The record holds a snapshot of the switches, taken only
 * once the Forsaken has been calm for over a second. The snapshot is copied into PreIdle and
 * PreChase when a stun starts and compared 0.6 s after the stun ends, and records are cleared on a
 * scene change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MegaBugFixes
{
    // A Forsaken you have stunned can come out of the stun with its idle and chase voice switches
    // turned off, and stay silent for a long while after.
    //
    // What the two switches were before the stun is remembered, and a moment after the Forsaken gets
    // up, any that were on and are now off are switched back on. Nothing that was off is turned on.
    public class StunMuteFix : Fix
    {
        public override string Name => "StunMute";
        public override bool Enabled => Core.PStunMute.Value;
        public override float Interval { get { return 0.25f; } }

        class St
        {
            /// <summary>
            /// Idle and Chase are the last calm snapshot, and Have is false until one has been
            /// taken.
            /// </summary>
            public bool Idle, Chase, Have;
            public bool WasStunned;
            public bool PreIdle, PreChase;      // what the voice gates were BEFORE the stun
            public float CalmSince;
            public float StunEnd = -1f;         // when the stun ended - we wait a moment first
        }

        static readonly Dictionary<int, St> _st = new Dictionary<int, St>();

        public override void Tick()
        {
            float now = Time.time;
            foreach (var ai in Core.Enemies())
            {
                int id = Core.Id(ai);
                St st;
                // A new record starts calm now, so its first snapshot comes after more than a
                // second.
                if (!_st.TryGetValue(id, out st)) { st = new St { CalmSince = now }; _st[id] = st; }

                try
                {
                    if (ai.Died) { continue; }

                    bool stunned = ai.IsStunned;
                    bool idle    = ai.canMakeIdleNoises;
                    bool chase   = ai.canMakeChaseNoises;

                    // REMEMBER what the voice gates were BEFORE the stun.
                    if (stunned)
                    {
                        if (!st.WasStunned)
                        {
                            st.WasStunned = true;
                            // With no snapshot yet both stay false, so a Forsaken first seen
                            // mid-stun is never switched on.
                            st.PreIdle  = st.Have && st.Idle;
                            st.PreChase = st.Have && st.Chase;
                        }
                        st.StunEnd = -1f;     // still down
                        continue;             // a stunned Forsaken is supposed to be quiet until it wakes
                    }

                    if (st.WasStunned)
                    {
                        if (st.StunEnd < 0f) { st.StunEnd = now; }
                        // The 0.6 s wait counts from the first unstunned tick, so at 0.25 s ticks
                        // the switches are checked 0.75 s after it.
                        if (now - st.StunEnd < 0.6f) { continue; }

                        st.WasStunned = false;
                        // Resetting CalmSince keeps the switches from being snapshotted for
                        // another second, so the state right after waking is not taken as the calm
                        // one.
                        st.CalmSince  = now;

                        // Switch back on only what was on before the stun.
                        bool put = false;
                        if (st.PreIdle  && !idle)  { ai.canMakeIdleNoises  = true; put = true; }
                        if (st.PreChase && !chase) { ai.canMakeChaseNoises = true; put = true; }
                        if (put)
                        {
                            Log(ai.gameObject.name + " came out of a stun muted - gave it its voice back", 30);
                        }
                        // These are reread after the restore so the values used below match what
                        // the Forsaken now has.
                        idle  = ai.canMakeIdleNoises;
                        chase = ai.canMakeChaseNoises;
                    }

                    // A known-good snapshot is only taken once it has been out of a stun for over a second.
                    if (now - st.CalmSince > 1f)
                    {
                        st.Idle = idle; st.Chase = chase; st.Have = true;
                    }
                }
                catch { }
            }
        }

        public override void OnScene() { _st.Clear(); }
    }
}
