/*
 * Harmony patches wrap several pathfinding queries of FairyAICore and FFVentressAI so that, for
 * the Ventress AI, recent answers are kept in one shared dictionary and returned while still fresh
 * instead of running the original. Each prefix either answers from memory, skipping the original
 * and counting a save, or puts a start timestamp in __state. The matching postfix runs only on a
 * nonzero __state: it times the call and stores its result. Replanning is throttled per AI with a
 * next-allowed time. Tick, run every Interval, logs the timings when high and resets them, and
 * OnScene drops all per-scene maps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Il2Cppmadeinfairyland.fairyengine.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai.ventress;

namespace MegaBugFixes
{
    public class VentressLagFix : Fix
    {
        /// <summary>
        /// Durations in seconds of Time.time: PathCache for the bool and position queries,
        /// VentCache for vent lookups, ReplanEvery as the minimum gap between replans of one AI.
        /// </summary>
        private const float PathCache = 0.75f;
        private const float VentCache = 1.5f;
        private const float ReplanEvery = 0.5f;

        /// <summary>
        /// Caps logging at 12 reports; OnScene never resets it, so the cap holds for the whole run.
        /// </summary>
        private static int _reports;

        /// <summary>
        /// One cache shared by all six query kinds, told apart by Key.M; expired entries stay until
        /// a size limit clears the whole map.
        /// </summary>
        private static readonly Dictionary<Key, Entry> _cache = new Dictionary<Key, Entry>();
        // Per-scene Ventress check, keyed by instance id.
        private static readonly Dictionary<int, bool> _isVentress = new Dictionary<int, bool>();
        /// <summary>
        /// Earliest Time.time at which each AI id may replan again.
        /// </summary>
        private static readonly Dictionary<int, float> _nextReplan = new Dictionary<int, float>();

        /// <summary>
        /// Per-name statistics for the current interval: _ms holds total milliseconds of calls that
        /// ran, _calls counts them and _saved counts calls answered without running; Tick clears
        /// all three.
        /// </summary>
        private static readonly Dictionary<string, double> _ms = new Dictionary<string, double>();
        private static readonly Dictionary<string, int> _calls = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> _saved = new Dictionary<string, int>();

        /// <summary>
        /// The position is stored rounded to whole units, so nearby targets share an entry: (3.4,
        /// 0.6, -2.2) becomes (3, 1, -2). D and N hold a query's distance and integer arguments.
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            public int Ai, M, X, Y, Z, N;
            public float D;
            public bool Equals(Key o) { return Ai == o.Ai && M == o.M && X == o.X && Y == o.Y && Z == o.Z && N == o.N && D == o.D; }
            public override bool Equals(object o) { return o is Key && Equals((Key)o); }
            /// <summary>
            /// Mixes the same seven fields that Equals compares, so equal keys always hash alike.
            /// </summary>
            public override int GetHashCode() { return ((((((Ai * 31 + M) * 31 + X) * 31 + Y) * 31 + Z) * 31 + N) * 31 + D.GetHashCode()); }
        }
        /// <summary>
        /// Until is the expiry time; B holds a bool answer, V the position from
        /// FindClosestNavigablePosition and Vent a vent answer, and fields a query kind doesn't use
        /// stay default.
        /// </summary>
        private class Entry { public float Until; public bool B; public Vector3 V; public FFVent Vent; }

        public override float Interval { get { return 15f; } }
        public override bool Enabled { get { return Core.PVentress.Value; } }
        public override string Name { get { return "VentressLag"; } }

        /// <summary>
        /// The answer per id is fixed until OnScene clears the map, so the cast runs once per AI
        /// per scene.
        /// </summary>
        private static bool IsVentress(UnityEngine.Object ai)
        {
            int k = Core.Id(ai);
            bool r;
            if (_isVentress.TryGetValue(k, out r)) return r;
            // A TryCast over a dead wrapper can throw; that counts as "not Ventress".
            try { r = ai != null && ai.TryCast<FFVentressAI>() != null; } catch { r = false; }
            _isVentress[k] = r;
            return r;
        }

        /// <summary>
        /// m is the query kind, 1 to 6, so different queries on the same target never share an
        /// entry.
        /// </summary>
        private static Key KeyFor(UnityEngine.Object ai, int m, Vector3 p, float d = 0f, int n = 0)
        {
            Key x = new Key();
            x.D = d;
            x.N = n;
            x.Ai = Core.Id(ai);
            x.M = m;
            x.X = Mathf.RoundToInt(p.x);
            x.Y = Mathf.RoundToInt(p.y);
            x.Z = Mathf.RoundToInt(p.z);
            return x;
        }

        /// <summary>
        /// An expired entry still comes back in e but gives false; the caller then runs the
        /// original and its postfix overwrites the entry.
        /// </summary>
        private static bool Hit(Key k, out Entry e)
        {
            return _cache.TryGetValue(k, out e) && Time.time < e.Until;
        }

        private static void Put(Key k, Entry e)
        {
            // When more than 4000 entries exist the whole cache is dropped, not just old ones; the
            // new entry is still added afterwards.
            if (_cache.Count > 4000) { _cache.Clear(); }
            _cache[k] = e;
        }

        private static long Start() { return Stopwatch.GetTimestamp(); }
        private static void Stop(string name, long t0)
        {
            // A zero start means the prefix did not time this call, so nothing is recorded.
            if (t0 == 0L) return;
            // Ticks to milliseconds: 20,000 ticks at a frequency of 10,000,000 give 2 ms.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // A name not yet seen leaves cur at 0, so its first call starts the sum.
            double cur; _ms.TryGetValue(name, out cur);
            _ms[name] = cur + ms;
            int n; _calls.TryGetValue(name, out n);
            _calls[name] = n + 1;
        }
        private static void Saved(string name)
        {
            int n; _saved.TryGetValue(name, out n);
            _saved[name] = n + 1;
        }

        /// <summary>
        /// Each target is found by name and exact parameter types; a missing one is logged and
        /// skipped, so the fix can apply in part, and n counts only patches that succeeded.
        /// </summary>
        public override void Init(Harmony h)
        {
            Type T = typeof(VentressLagFix);
            int n = 0;
            BindingFlags targetFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Handlers are found by name among this class's static non-public methods, so the
            // strings passed to Patch must match the methods below.
            MethodInfo Handler(string f) { return T.GetMethod(f, BindingFlags.Static | BindingFlags.NonPublic); }
            void Patch(MethodBase target, string pre, string post)
            {
                if (target == null) { Core.Log("[VentressLag] method not found for " + pre); return; }
                // A failed patch is logged with its innermost exception message and does not stop
                // the others.
                try { h.Patch(target, prefix: new HarmonyMethod(Handler(pre)), postfix: new HarmonyMethod(Handler(post))); n++; }
                catch (Exception e) { Core.Log("[VentressLag] could not patch " + target.Name + ": " + e.GetBaseException().Message); }
            }

            Type AiCore = typeof(FairyAICore);
            Type Ven = typeof(FFVentressAI);

            Patch(AiCore.GetMethod("HasCompletePathTo", targetFlags, null, new[] { typeof(Vector3) }, null), "PathPre", "PathPost");
            Patch(AiCore.GetMethod("IsLocationNavigable", targetFlags, null, new[] { typeof(Vector3), typeof(float) }, null), "NavPre", "NavPost");
            Patch(AiCore.GetMethod("sv_HasValidPath", targetFlags, null, new[] { typeof(Vector3), typeof(float), typeof(int) }, null), "ValidPre", "ValidPost");
            // The second parameter is by reference, hence MakeByRefType; the handlers take it as
            // ref result.
            Patch(AiCore.GetMethod("FindClosestNavigablePosition", targetFlags, null, new[] { typeof(Vector3), typeof(Vector3).MakeByRefType() }, null), "ClosestPre", "ClosestPost");
            Patch(AiCore.GetMethod("sv_SetWaypointToNonNavigableTarget", targetFlags, null, Type.EmptyTypes, null), "ReplanPre", "ReplanPost");
            Patch(Ven.GetMethod("FindNearestVent", targetFlags, null, new[] { typeof(Vector3) }, null), "VentPre", "VentPost");
            Patch(Ven.GetMethod("FindNearestVentByElevation", targetFlags, null, new[] { typeof(Vector3), typeof(float) }, null), "VentElPre", "VentElPost");

            // Both tick methods share one prefix and are only timed, never skipped; their names
            // end in "(total)", which is what Tick sums.
            Patch(Ven.GetMethod("sv_AITick", targetFlags, null, Type.EmptyTypes, null), "TickPre", "AiTickPost");
            Patch(Ven.GetMethod("ActorTick", targetFlags, null, Type.EmptyTypes, null), "TickPre", "ActorTickPost");
            Core.Log("[VentressLag] patched " + n + " methods");
        }

        /// <summary>
        /// Returning false skips the original and keeps __result from memory. Harmony still runs
        /// the postfix then, and __state stays 0, so the postfix neither times nor stores again.
        /// </summary>
        private static bool PathPre(FairyAICore __instance, Vector3 targetPosition, ref bool __result, out long __state)
        {
            __state = 0L;
            if (!Core.PVentress.Value || !IsVentress(__instance)) return true;
            Entry e;
            if (Hit(KeyFor(__instance, 1, targetPosition), out e))
            {
                __result = e.B; Saved("HasCompletePathTo"); return false;
            }
            __state = Start();
            return true;
        }
        private static void PathPost(FairyAICore __instance, Vector3 targetPosition, bool __result, long __state)
        {
            if (__state == 0L) return;
            Stop("HasCompletePathTo", __state);
            // The key is rebuilt from the same inputs as in the prefix, so it matches the entry
            // the prefix looks up.
            Put(KeyFor(__instance, 1, targetPosition), new Entry { Until = Time.time + PathCache, B = __result });
        }

        /// <summary>
        /// maxDistance is in the key, so calls for the same rounded target with different
        /// distances each get their own answer.
        /// </summary>
        private static bool NavPre(FairyAICore __instance, Vector3 targetPosition, float maxDistance, ref bool __result, out long __state)
        {
            __state = 0L;
            if (!Core.PVentress.Value || !IsVentress(__instance)) return true;
            Entry e;
            if (Hit(KeyFor(__instance, 2, targetPosition, maxDistance), out e))
            {
                __result = e.B; Saved("IsLocationNavigable"); return false;
            }
            __state = Start();
            return true;
        }
        private static void NavPost(FairyAICore __instance, Vector3 targetPosition, float maxDistance, bool __result, long __state)
        {
            if (__state == 0L) return;
            Stop("IsLocationNavigable", __state);
            Put(KeyFor(__instance, 2, targetPosition, maxDistance), new Entry { Until = Time.time + PathCache, B = __result });
        }

        /// <summary>
        /// The distance and integer arguments of sv_HasValidPath, taken by position as __1 and
        /// __2, are keyed with the target.
        /// </summary>
        private static bool ValidPre(FairyAICore __instance, Vector3 targetPosition, float __1, int __2, ref bool __result, out long __state)
        {
            __state = 0L;
            if (!Core.PVentress.Value || !IsVentress(__instance)) return true;
            Entry e;
            if (Hit(KeyFor(__instance, 3, targetPosition, __1, __2), out e))
            {
                __result = e.B; Saved("sv_HasValidPath"); return false;
            }
            __state = Start();
            return true;
        }
        private static void ValidPost(FairyAICore __instance, Vector3 targetPosition, float __1, int __2, bool __result, long __state)
        {
            if (__state == 0L) return;
            Stop("sv_HasValidPath", __state);
            Put(KeyFor(__instance, 3, targetPosition, __1, __2), new Entry { Until = Time.time + PathCache, B = __result });
        }

        private static bool ClosestPre(FairyAICore __instance, Vector3 targetPosition, ref Vector3 result, ref bool __result, out long __state)
        {
            __state = 0L;
            if (!Core.PVentress.Value || !IsVentress(__instance)) return true;
            Entry e;
            if (Hit(KeyFor(__instance, 4, targetPosition), out e))
            {
                // Both the by-ref position and the bool return are restored from the entry.
                result = e.V; __result = e.B; Saved("FindClosestNavigablePosition"); return false;
            }
            __state = Start();
            return true;
        }
        private static void ClosestPost(FairyAICore __instance, Vector3 targetPosition, ref Vector3 result, bool __result, long __state)
        {
            if (__state == 0L) return;
            Stop("FindClosestNavigablePosition", __state);
            // V is stored whatever __result is, and a hit restores both together.
            Put(KeyFor(__instance, 4, targetPosition), new Entry { Until = Time.time + PathCache, B = __result, V = result });
        }

        /// <summary>
        /// The first call for an id always runs; the next allowed time is set before the original
        /// runs. At t = 10.0 it runs and next becomes 10.5; a call at 10.3 is skipped, one at 10.5
        /// runs.
        /// </summary>
        private static bool ReplanPre(FairyAICore __instance, out long __state)
        {
            __state = 0L;
            if (!Core.PVentress.Value || !IsVentress(__instance)) return true;
            int k = Core.Id(__instance);
            float next;
            if (_nextReplan.TryGetValue(k, out next) && Time.time < next) { Saved("sv_SetWaypointToNonNavigableTarget"); return false; }
            _nextReplan[k] = Time.time + ReplanEvery;
            __state = Start();
            return true;
        }
        /// <summary>
        /// Skipped or non-Ventress calls leave __state at 0, which Stop ignores.
        /// </summary>
        private static void ReplanPost(long __state) { Stop("sv_SetWaypointToNonNavigableTarget", __state); }

        /// <summary>
        /// No IsVentress check here, since only FFVentressAI has this method.
        /// </summary>
        private static bool VentPre(FFVentressAI __instance, Vector3 nearPos, ref FFVent __result, out long __state)
        {
            __state = 0L;
            if (!Core.PVentress.Value) return true;
            Entry e;
            if (Hit(KeyFor(__instance, 5, nearPos), out e) && e.Vent != null)
            {
                __result = e.Vent; Saved("FindNearestVent"); return false;
            }
            __state = Start();
            return true;
        }

        private static void VentPost(FFVentressAI __instance, Vector3 nearPos, FFVent __result, long __state)
        {
            if (__state == 0L) return;
            Stop("FindNearestVent", __state);
            // A null result is never stored, so when no vent is found the lookup runs again on
            // every call.
            if (__result != null) Put(KeyFor(__instance, 5, nearPos), new Entry { Until = Time.time + VentCache, Vent = __result });
        }

        private static bool VentElPre(FFVentressAI __instance, Vector3 nearPos, float __1, ref FFVent __result, out long __state)
        {
            __state = 0L;
            if (!Core.PVentress.Value) return true;
            Entry e;
            if (Hit(KeyFor(__instance, 6, nearPos, __1), out e) && e.Vent != null)
            {
                __result = e.Vent; Saved("FindNearestVentByElevation"); return false;
            }
            __state = Start();
            return true;
        }

        private static void VentElPost(FFVentressAI __instance, Vector3 nearPos, float __1, FFVent __result, long __state)
        {
            if (__state == 0L) return;
            Stop("FindNearestVentByElevation", __state);
            // Same as VentPost, under kind 6 so results by elevation stay apart from plain
            // nearest-vent results, and keyed with the elevation argument __1.
            if (__result != null) Put(KeyFor(__instance, 6, nearPos, __1), new Entry { Until = Time.time + VentCache, Vent = __result });
        }

        private static void TickPre(out long __state) { __state = Start(); }
        private static void AiTickPost(long __state) { Stop("Ventress sv_AITick (total)", __state); }
        private static void ActorTickPost(long __state) { Stop("Ventress ActorTick (total)", __state); }

        /// <summary>
        /// Only the "(total)" tick timings decide whether to log: sv_AITick at 50 ms plus ActorTick
        /// at 30 ms gives 80, over 75, so a breakdown is logged. The counters are reset every time,
        /// logged or not.
        /// </summary>
        public override void Tick()
        {
            double total = 0;
            foreach (KeyValuePair<string, double> p in _ms) if (p.Key.EndsWith("(total)")) total += p.Value;
            if (total > 75 && _reports < 12)
            {
                _reports++;
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, double> p in _ms)
                {
                    int calls; _calls.TryGetValue(p.Key, out calls);
                    int saved; _saved.TryGetValue(p.Key, out saved);
                    parts.Add(p.Key + " " + p.Value.ToString("0") + " ms / " + calls + " calls" + (saved > 0 ? " (+" + saved + " answered from memory)" : ""));
                }
                // Names answered only from memory have no _ms entry, so they are added here with 0
                // ms.
                foreach (KeyValuePair<string, int> p in _saved)
                {
                    if (!_ms.ContainsKey(p.Key)) parts.Add(p.Key + " 0 ms (" + p.Value + " answered from memory)");
                }
                Core.Log("[VentressLag] last 15 s: " + string.Join(", ", parts));
            }
            _ms.Clear();
            _calls.Clear();
            _saved.Clear();
            // A lighter trim at 2000 entries each interval, below the 4000 cap in Put.
            if (_cache.Count > 2000) { _cache.Clear(); }
        }

        /// <summary>
        /// Timing counters and _reports are left as they are, so a report can span a scene change.
        /// </summary>
        public override void OnScene() { _cache.Clear(); _isVentress.Clear(); _nextReplan.Clear(); }
    }
}
