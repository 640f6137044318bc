/*
 * Keeps Forsakens off hidden players in two ways. Harmony prefixes on FFAICore refuse TryTarget on
 * a hidden player while a SendAway ignore window is open. They also refuse sv_Attack, or
 * sv_SetState into Attacking, when the Forsaken can be hidden from and never saw the hide. On the
 * server, Tick times how long each Forsaken stays near its nearest hidden player and, past a
 * limit, calls SendAway, which opens that window, drops the target and walks the Forsaken off. The
 * static dictionaries are shared by the prefixes and Tick, and are cleared on a scene change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using Il2Cppmadeinfairyland.fairyengine.actor;
using Il2Cppmadeinfairyland.fairyengine.actor.ai;
using UnityEngine;

namespace MegaBugFixes
{
    // Forsakens carry on hunting a player who has already hidden, as though they had never hidden at all.
    //
    // A Forsaken that never saw the player hide may not attack or start a kill on a hidden player.
    // One that stays near a hidden player for too long is sent away, and leaves that player alone for a while.

    public class HidingFix : Fix
    {
        public override string Name => "HidingSpots";
        public override bool Enabled => Core.PHiding.Value;
        public override float Interval { get { return 0.5f; } }

        const float CampRadius = 4.5f;     // how near a hidden player a Forsaken must be to count as camping the spot
        const float CampSecondsUnseen = 7f; // a player hidden without the Forsaken seeing the hide
        const float CampSecondsSeen   = 25f;// ... and one it actually saw hide - generous, it deserves a fair look

        // Forsaken -> how long it has stayed near which hidden player.
        static readonly Dictionary<int, Camp> _camp = new Dictionary<int, Camp>();
        // A Forsaken we just walked away from must not immediately choose to come back.
        // Forsaken + player -> the Time.time at which it may target them again.
        static readonly Dictionary<long, float> _ignore = new Dictionary<long, float>();

        /// <summary>
        /// T is the number of seconds accumulated near Player, the Core.Id of the hidden player. A
        /// change of nearest player starts a fresh record.
        /// </summary>
        class Camp { public float T; public int Player; }

        /// <summary>
        /// This is measured against Time.time, so an ignore ends 30 s after SendAway. Expired
        /// entries stay in the dictionary but no longer match, until OnScene clears them.
        /// </summary>
        const float IgnoreSeconds = 30f;

        /// <summary>
        /// Packs the Forsaken id into the high 32 bits and the player id into the low 32. The uint
        /// cast keeps a negative player id from sign-extending over the high half; for example, ai
        /// 3 and player 5 give 0x0000000300000005.
        /// </summary>
        static long Key(int ai, int pl) { return ((long)ai << 32) ^ (uint)pl; }

        public override void Init(Harmony h)
        {
            var d = typeof(HidingFix);

            // Do not take on a hidden player it was just sent away from.
            int t = Core.PatchAll(h, typeof(FFAICore), "TryTarget",
                     d.GetMethod("TryTargetPrefix", BindingFlags.NonPublic | BindingFlags.Static));

            // Do not attack a hidden player it never saw hide.
            int k = Core.PatchAll(h, typeof(FFAICore), "sv_Attack",
                     d.GetMethod("AttackPrefix", BindingFlags.NonPublic | BindingFlags.Static));

            // And do not start a kill on one either.
            int s = Core.PatchAll(h, typeof(FFAICore), "sv_SetState",
                     d.GetMethod("SetStatePrefix", BindingFlags.NonPublic | BindingFlags.Static));

            Core.Log("[HidingSpots] patched TryTarget x" + t + ", sv_Attack x" + k + ", sv_SetState x" + s);
        }

        static bool Hidden(FairyActor a)
        {
            // A null, dead or unreadable actor counts as not hidden, so every prefix then lets the
            // game's call through.
            try { return a != null && a.IsHidden && !Core.IsDead(a); } catch { return false; }
        }
        static bool SawHide(FFAICore ai)
        {
            try { return ai._sawTargetHide; } catch { return false; }
        }
        static bool CanFindHidden(FFAICore ai)
        {
            // Inverts TargetCanHideFromAI. An unreadable field gives false, which leaves the
            // hiding rules in force.
            try { return !ai.TargetCanHideFromAI; } catch { return false; }
        }

        static bool TryTargetPrefix(FFAICore __instance, FairyActor targetActor)
        {
            try
            {
                if (!Core.PHiding.Value || targetActor == null || !Hidden(targetActor)) { return true; }

                float until;
                // Returning false skips TryTarget, so the ignore only stops a Forsaken taking on
                // that same player while they stay hidden. A visible player can always be
                // targeted.
                if (_ignore.TryGetValue(Key(Core.Id(__instance), Core.Id(targetActor)), out until)
                    && Time.time < until) { return false; }
            }
            catch { }
            return true;
        }

        // A hidden player, and a Forsaken that can be hidden from and never saw the hide: no attack, and it is sent away.
        static bool AttackPrefix(FFAICore __instance, FFPlayer player)
        {
            try
            {
                if (!Core.PHiding.Value || player == null || !Hidden(player)) { return true; }
                if (CanFindHidden(__instance) || SawHide(__instance))          { return true; }

                if (_blockLogs++ < 8)
                {
                    Core.Log("[HidingSpots] stopped " + __instance.gameObject.name
                        + " attacking a hidden player it never saw hide");
                }
                SendAway(__instance, player, "tried to attack a hidden player it never saw hide");
                return false;
            }
            catch { return true; }
        }

        static bool SetStatePrefix(FFAICore __instance, FFAICore.AIState setTo)
        {
            try
            {
                // Only a change into Attacking is judged, and every other state change passes.
                // Unlike AttackPrefix, this judges the current Target and only refuses, without
                // sending the Forsaken away.
                if (!Core.PHiding.Value || setTo != FFAICore.AIState.Attacking) { return true; }

                var tgt = __instance.Target;
                if (tgt == null || !Hidden(tgt)) { return true; }
                if (CanFindHidden(__instance) || SawHide(__instance))           { return true; }

                if (_blockLogs++ < 8)
                {
                    Core.Log("[HidingSpots] stopped " + __instance.gameObject.name
                        + " starting a kill on a hidden player it never saw hide");
                }
                return false;
            }
            catch { return true; }
        }

        static int _blockLogs;
        static int _sendLogs;

        public override void Tick()
        {
            if (!Core.IsServer) { return; }

            // Every hidden player matters - not only the ones that are a Forsaken's target
            var hidden = new List<FFPlayer>();
            foreach (var pp in Core.Players(true)) { if (Hidden(pp)) { hidden.Add(pp); } }
            if (hidden.Count == 0) { _camp.Clear(); return; }

            foreach (var ai in Core.Enemies())
            {
                int id = Core.Id(ai);
                try
                {
                    if (ai.Died || CanFindHidden(ai)) { _camp.Remove(id); continue; }

                    // An idle Forsaken or one already attacking is left alone.
                    var state = ai.CurrentState;
                    // Removing the record here resets the timer, so time spent idle or attacking
                    // never counts toward a send-away.
                    if (state == FFAICore.AIState.Attacking || state == FFAICore.AIState.Idle) { _camp.Remove(id); continue; }

                    // The nearest hidden player to it
                    var who = ai.transform.position;
                    // best starts at CampRadius, so only a hidden player closer than 4.5 can be
                    // picked. Height counts half: a player 4 above and 2 across gives (2, 2, 0),
                    // about 2.83, which is inside.
                    FFPlayer pl = null; float best = CampRadius;
                    foreach (var x in hidden)
                    {
                        var d = x.transform.position - who; d.y *= 0.5f;   // height counts for half
                        float m = d.magnitude;
                        if (m < best) { best = m; pl = x; }
                    }
                    if (pl == null) { _camp.Remove(id); continue; }

                    int pid = Core.Id(pl);
                    Camp c;
                    // A new Forsaken, or one now nearest a different hidden player, starts a new
                    // record at zero.
                    if (!_camp.TryGetValue(id, out c) || c.Player != pid)
                    {
                        c = new Camp { Player = pid };
                        _camp[id] = c;
                    }
                    // This adds the tick length rather than measuring time, so it counts on one
                    // call per Interval. 14 ticks reach 7 s for an unseen hide, and 50 ticks reach
                    // 25 s for a seen one.
                    c.T += Interval;

                    // A Forsaken that saw the hide gets a long, fair search; one that never saw it is sent away soon.
                    float need = SawHide(ai) ? CampSecondsSeen : CampSecondsUnseen;
                    if (c.T < need) { continue; }
                    // The record is removed before the Forsaken is sent away, so if it comes back
                    // it must camp a full period again.
                    _camp.Remove(id);

                    SendAway(ai, pl, "camped a hiding spot for " + c.T.ToString("0") + " s"
                        + (SawHide(ai) ? " (it saw the hide)" : " (it never saw the hide)"));
                }
                catch { _camp.Remove(id); }
            }
        }

        // Take it off that player and give it somewhere else to be
        static void SendAway(FFAICore ai, FairyActor player, string why)
        {
            try
            {
                int a = Core.Id(ai), pl = Core.Id(player);
                // The ignore is set first so that it holds even if a later step throws.
                _ignore[Key(a, pl)] = Time.time + IgnoreSeconds;

                // LostTarget is called only when the current target is this player, so a Forsaken
                // hunting someone else keeps that hunt.
                try { if (ai.Target != null && Core.Id(ai.Target) == pl) { ai.LostTarget(); } } catch { }

                try { ai.sv_SetState(FFAICore.AIState.Wandering, true); } catch { }

                // Send it to a random point away from the hiding spot
                try
                {
                    Vector3 from = ai.transform.position;
                    // This is a point 12 units straight away from the player. If both stand on the
                    // same spot, the direction normalises to zero and the point is the Forsaken's
                    // own position.
                    Vector3 want = from + (from - player.transform.position).normalized * 12f;
                    // That point and 25 go to sv_GetRandomWaypoint, and the result becomes its
                    // waypoint. Each step has its own try, so one failure does not stop the rest.
                    var spot = ai.sv_GetRandomWaypoint(want, 25f, false);
                    ai.sv_SetWaypoint(spot, true, Vector3.zero, 0f);
                }
                catch { }

                if (_sendLogs++ < 15)
                {
                    Core.Log("[HidingSpots] sent " + ai.gameObject.name + " away: it " + why);
                }
            }
            catch (Exception e) { Core.Log("[HidingSpots] SendAway: " + e.GetBaseException().Message); }
        }

        public override void OnScene()
        {
            _camp.Clear();
            _ignore.Clear();
        }
    }
}
