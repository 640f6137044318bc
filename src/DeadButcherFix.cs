/*
 * Each tick looks for dead Butchers and, once one has been seen dead for a second, stops and
 * disables every chainsaw audio source under him. It remembers which sources it turned off, and if
 * that Butcher is later seen alive, those sources are enabled again. _deadSince and _silenced are
 * static and keyed by Core.Id, and OnScene clears both.
 */
using System.Collections.Generic;
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai.butcher;

namespace MegaBugFixes
{
    // "Dead Butcher's chainsaw keeps sounding": after a Butcher has been dead a
    // moment we silence any chainsaw audio he owns.
    public class DeadButcherFix : Fix
    {
        /// <summary>
        /// Time.time when each Butcher was first seen dead.
        /// </summary>
        private static readonly Dictionary<int, float> _deadSince = new Dictionary<int, float>();
        /// <summary>
        /// The sources turned off for each Butcher, kept so they can be turned back on.
        /// </summary>
        private static readonly Dictionary<int, List<AudioSource>> _silenced = new Dictionary<int, List<AudioSource>>();

        public override string Name { get { return "DeadButcherChainsaw"; } }
        public override bool Enabled { get { return Core.PDeadChainsaw.Value; } }
        public override float Interval { get { return 0.4f; } }

        public override void Tick()
        {
            // Scaled game time, so the one-second wait stretches with the time scale.
            float now = Time.time;
            foreach (var ai in Core.Enemies())
            {
                var butcher = ai.TryCast<FFButcherAI>();
                if (butcher == null) continue;
                int id = Core.Id(ai);

                if (!Core.IsDead(ai))
                {
                    _deadSince.Remove(id);
                    // A living Butcher we silenced gets his sound back.
                    List<AudioSource> was;
                    if (_silenced.TryGetValue(id, out was))
                    {
                        foreach (var s in was)
                            try { if (s != null) s.enabled = true; } catch { }
                        _silenced.Remove(id);
                    }
                    continue;
                }
                float since;
                // The first dead sighting only records the time. With 0.4 s ticks, silencing
                // starts between 1.0 and 1.4 s after it.
                if (!_deadSince.TryGetValue(id, out since)) { _deadSince[id] = now; continue; }
                if (now - since < 1.0f) continue; // give the death animation a moment

                List<AudioSource> owned;
                if (!_silenced.TryGetValue(id, out owned)) { owned = new List<AudioSource>(); _silenced[id] = owned; }

                // Passing true also searches inactive children.
                foreach (var src in ai.GetComponentsInChildren<AudioSource>(true))
                {
                    if (src == null) continue;
                    string n = src.gameObject.name.ToLowerInvariant();
                    // A source counts as a chainsaw by its object name, or by a looping clip whose
                    // name contains the word. Both are compared in lower case.
                    bool isSaw = n.Contains("chainsaw") || (src.loop && src.clip != null
                                  && src.clip.name.ToLowerInvariant().Contains("chainsaw"));
                    if (!isSaw) continue;
                    // An enabled source is handled even when silent. Every tick repeats this,
                    // turning off again any source that was re-enabled.
                    if (!src.isPlaying && !src.enabled) continue;
                    // Stop AND disable.
                    src.Stop();
                    src.enabled = false;
                    // The log is written only the first time a given source is turned off.
                    if (!owned.Contains(src))
                    {
                        owned.Add(src);
                        Log("stopped the chainsaw on dead " + ai.gameObject.name, 20);
                    }
                }
            }
        }

        public override void OnScene()
        {
            _deadSince.Clear();
            _silenced.Clear();
        }
    }
}
