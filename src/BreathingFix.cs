/*
 * Every half second, compares the local player's fear-radius count with the enemies that really
 * stand inside its collider, and rebuilds the count when it stays too low. Tick finds the zone
 * collider and uses Inside to gather living, active enemies. Only after a shortfall has lasted
 * about three seconds does it reset the nearby state and re-add each enemy. _readded and _wrongFor
 * carry over between ticks, and OnScene clears them on each scene load.
 */
using System.Collections.Generic;
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;

namespace MegaBugFixes
{
    // "Fix the disabled breathing warning in multiplayer".
    //
    // The warning depends on  localPlayer.fearRadius.EnemiesNearby , which can stay
    // wrong even though an enemy is standing inside the fear radius.
    //
    // This fix re-checks the fear radius and re-adds missed enemies.
    public class BreathingFix : Fix
    {
        /// <summary>
        /// Counts how many times each enemy, keyed by Core.Id, has been re-added. At 3, that enemy
        /// is left out of the inside list for the rest of the scene.
        /// </summary>
        private readonly Dictionary<int, int> _readded = new Dictionary<int, int>();
        /// <summary>
        /// Seconds the count has been too low. It grows by Interval on each tick rather than by
        /// measured time.
        /// </summary>
        private float _wrongFor;

        public override string Name { get { return "BreathingWarning"; } }
        public override bool Enabled { get { return Core.PBreathing.Value; } }
        public override float Interval { get { return 0.5f; } }

        public override void Tick()
        {
            var me = Core.LocalPlayer;
            // Death also clears the timer, so no earlier shortfall carries over.
            if (me == null || Core.IsDead(me)) { _wrongFor = 0; return; }

            FFFearRadius fear = null;
            try { fear = me.fearRadius; } catch { }
            if (fear == null) return;

            var zone = fear.GetComponent<Collider>();
            if (zone == null) zone = fear.GetComponentInChildren<Collider>();
            // A disabled or inactive zone cannot hold anyone, so nothing is checked.
            if (zone == null || !zone.enabled || !fear.gameObject.activeInHierarchy) return;

            // Which enemies really are inside the zone, right now?
            var inside = new List<FFAICore>();
            foreach (var ai in Core.Enemies())
            {
                try
                {
                    if (ai.Died || !ai.gameObject.activeInHierarchy) continue;
                    int nr = 0;
                    _readded.TryGetValue(Core.Id(ai), out nr);
                    if (nr >= 3) continue; // stop re-adding one that keeps getting removed
                    if (Inside(zone, ai)) inside.Add(ai);
                }
                catch { }
            }

            int counted = fear.EnemiesNearby;

            // The game counting at least as many enemies as were found inside is accepted, and
            // only a shortfall is corrected. For example, counted 2 with 1 inside passes.
            if (counted >= 0 && counted >= inside.Count)
            {
                _wrongFor = 0;
                return;
            }

            // With 0.5 s ticks, counted 0 against 1 inside gives 0.5, 1.0 … 3.0, so the rebuild
            // happens on the sixth tick. A negative count skips the wait and is rebuilt at once.
            _wrongFor += Interval;
            // A little patience: the game can be catching up.
            if (counted >= 0 && _wrongFor < 3f) return;

            // The state is cleared first, so the new count is built only from the enemies in
            // inside.
            fear.ResetNearbyState();
            foreach (var ai in inside)
            {
                fear.AddNearbyEnemy(ai);
                int id = Core.Id(ai);
                int nr = 0;
                _readded.TryGetValue(id, out nr);
                _readded[id] = nr + 1;
            }
            // Logged at most 25 times per fix instance.
            Log("fixed the enemy-nearby count: game had " + counted + ", really " + inside.Count +
                " (now " + fear.EnemiesNearby + ")", 25);
            _wrongFor = 0;
        }

        public override void OnScene()
        {
            _readded.Clear();
            _wrongFor = 0;
        }

        // Is this enemy inside the zone? Checked a metre above his position, and also
        // where his own collider touches the zone.
        private static bool Inside(Collider fear, FFAICore ai)
        {
            var p = ai.transform.position + Vector3.up;
            // ClosestPoint returns the point itself when it lies inside the collider, so a
            // distance under 0.1 m means the raised point is in the zone.
            var q = fear.ClosestPoint(p);
            if ((q - p).sqrMagnitude < 0.01f) return true;
            var col = ai.GetComponent<Collider>();
            // Second test: the spot on the zone nearest the raised point lies within 0.2 m of the
            // enemy's own enabled, non-trigger collider. This catches bodies that only overlap the
            // zone's edge.
            if (col != null && col.enabled && !col.isTrigger)
                if ((col.ClosestPoint(q) - q).sqrMagnitude < 0.04f)
                    return true;
            return false;
        }
    }
}
