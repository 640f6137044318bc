/*
 * Gives a voice line to nearby Forsakens that have been silent, on a half-second tick. Each
 * Forsaken gets a timer record keyed by its Core.Id, holding when it was last heard and the
 * earliest time it may next be voiced. Tick decides from these, from its state and from its
 * distance to the listener. Play then picks a clip from the Forsaken's voice kit and sends it
 * through that Forsaken's own AudioSource. Describe logs a Forsaken's voice settings once, when it
 * is first seen, and the static records are cleared only on a scene change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.fairyengine.kit;
using UnityEngine;

namespace MegaBugFixes
{
    //  A Forsaken can go a long time without making any noise.
    //
    //  Every half second, each Forsaken within earshot that is not stunned, not attacking, not already
    //  speaking and not heard for a while gets a line from its own voice kit ('idle', or 'chase' while
    //  in pursuit), played through its own voice source.
    public class ForsakenVoiceFix : Fix
    {
        public override string Name => "ForsakenVoice";
        public override bool Enabled => Core.PForsakenVoice.Value;
        public override float Interval { get { return 0.5f; } }

        /// <summary>
        /// This is compared squared against the squared distance, so the cutoff is 5625 (75 × 75)
        /// square units and no square root is taken.
        /// </summary>
        const float HearRange = 75f;          // can only speak for a Forsaken you can hear - not across the map

        class St
        {
            public float LastHeard;
            public float Next;
        }

        static readonly Dictionary<int, St> _st = new Dictionary<int, St>();
        static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Counts successful plays on this instance, and only the first six are logged.
        /// </summary>
        int _played;

        /// <summary>
        /// Gives a uniform value from a up to b; for example, Rand(4, 9) with NextDouble 0.5 gives
        /// 6.5.
        /// </summary>
        float Rand(float a, float b) { return a + (float)_rng.NextDouble() * (b - a); }

        public override void Tick()
        {
            var me = Core.LocalPlayer;
            Vector3 listenerPos = Camera.main != null ? Camera.main.transform.position
                           : (me != null ? me.transform.position : Vector3.zero);

            float now = Time.time;
            foreach (var ai in Core.Enemies())
            {
                var fai = ai.TryCast<FFForsakenAI>();
                if (fai == null) { continue; }

                int id = Core.Id(ai);
                St st;
                if (!_st.TryGetValue(id, out st))
                {
                    // A first sighting counts as just heard and waits 4 to 9 s, so a Forsaken that
                    // has just appeared is not voiced at once.
                    st = new St { LastHeard = now, Next = now + Rand(4f, 9f) };
                    _st[id] = st;
                    Describe(ai);
                }

                try
                {
                    if (ai.Died || ai.IsStunned) { continue; }
                    var src = ai.voiceSource;
                    if (src == null) { continue; }
                    // Anything already playing on its source, the game's own lines included,
                    // resets the silence clock.
                    if (src.isPlaying) { st.LastHeard = now; continue; }

                    // Only hold its voice for you if you were actually close enough to hear it.
                    if ((ai.transform.position - listenerPos).sqrMagnitude > HearRange * HearRange) { continue; }
                    // Never interrupt an attack that has actually started.
                    if (ai.CurrentState == FFAICore.AIState.Attacking) { continue; }

                    bool chasing = ai.CurrentState == FFAICore.AIState.Pursuit;
                    if (now < st.Next) { continue; }
                    // If it was heard too recently, it is rechecked in a second rather than on
                    // every tick, since 4 s of silence is enough in a chase and 8 s otherwise. For
                    // example, an idle Forsaken heard 5 s ago has 5 < 8, so Next becomes now + 1.
                    if (now - st.LastHeard < (chasing ? 4f : 8f)) { st.Next = now + 1f; continue; }

                    if (Play(ai, chasing ? "chase" : "idle", src))
                    {
                        st.LastHeard = now;
                        st.Next = now + (chasing ? Rand(4f, 8f) : Rand(9f, 18f));
                    }
                    else
                    {
                        st.Next = now + 10f;     // nothing to say this time - try again later
                    }
                }
                catch { st.Next = now + 10f; }
            }
        }

        // Plays a random clip of the voice kit's line with this id.
        bool Play(FFAICore ai, string id, AudioSource src)
        {
            var kit = ai.voiceKit;
            if (kit == null || kit.voiceLines == null)
            {
                Log(ai.gameObject.name + " has no voice kit", 12);
                return false;
            }
            var lines = kit.voiceLines;
            // Only the first entry whose voiceId matches is used. If its pack gives no clip, the
            // method returns false without looking at later entries.
            for (int i = 0; i < lines.Length; i++)
            {
                var vl = lines[i];
                if (vl == null || vl.voiceId != id || vl.voiceLines == null) { continue; }
                FairyAudioKit pack = vl.voiceLines;
                AudioClip clip = pack.GetRandomSound();
                if (clip == null) { return false; }

                // PlayOneShot ON THEIR SOURCE, not a clone at my feet - so it comes from THEM, and the game's own distance
                // falloff drops it when they are far away. It adds to what is already playing, it cannot cut anything off.
                float vol = pack.volume > 0f ? pack.volume : 1f;
                // The pack's volume is used when it is positive, else 1, so a kit left at zero
                // still makes sound.
                src.PlayOneShot(clip, vol);
                if (_played++ < 6)
                {
                    Log(ai.gameObject.name + " was silent - played its '" + id + "' sound " + clip.name, 12);
                }
                return true;
            }
            Log(ai.gameObject.name + " voice kit has no '" + id + "' line", 12);
            return false;
        }

        /// <summary>
        /// This is diagnostic only: any exception while reading the voice settings is swallowed, so
        /// a Forsaken with unreadable fields is still tracked.
        /// </summary>
        void Describe(FFAICore ai)
        {
            try
            {
                var src = ai.voiceSource;
                Log("found " + ai.gameObject.name
                    + ": canMakeIdleNoises=" + ai.canMakeIdleNoises
                    + " makeIdleNoises=" + ai.makeIdleNoises
                    + " canMakeChaseNoises=" + ai.canMakeChaseNoises
                    + " idleId='" + ai.idleNoiseVoiceId + "' kit=" + (ai.voiceKit != null ? ai.voiceKit.name : "none")
                    + " voiceSource=" + (src == null ? "none" : "vol " + src.volume.ToString("0.00")
                                                              + " mute " + src.mute
                                                              + " enabled " + src.enabled
                                                              + " max " + src.maxDistance.ToString("0")), 20);
            }
            catch { }
        }

        /// <summary>
        /// Drops every timer, so the next scene's Forsakens start with fresh first-sighting delays.
        /// </summary>
        public override void OnScene() { _st.Clear(); }
    }
}
