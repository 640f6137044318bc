/*
 * Sets up the mod's preferences and its list of fixes, then drives them. Each fix is initialised
 * once with the mod's Harmony instance, ticked from OnUpdate at its own Interval while its
 * preference is on, and told of every scene load. Errors in setup or in a tick are caught per fix,
 * so one failing fix never stops the others. Core also holds shared lookups for the local player,
 * players, enemies, death and instance ids, a one-line on-screen notice drawn in OnGUI, and a
 * helper that patches a method across a class hierarchy. Fix is the base class every fix derives
 * from, holding its schedule and capped logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using Il2CppInterop.Runtime;
using HarmonyLib;
using UnityEngine;
using Il2Cppmadeinfairyland.fairyengine;
using Il2Cppmadeinfairyland.fairyengine.actor;
using Il2Cppmadeinfairyland.fairyengine.actor.player;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using Il2CppFishNet;

[assembly: MelonInfo(typeof(MegaBugFixes.Core), "MegaBugFixes", "1.0.3")]

namespace MegaBugFixes
{
    // ============================================================ Core
    public class Core : MelonMod
    {
        // ---------------------------------------------------------- settings
        public static Core I;
        /// <summary>
        /// All entries live in one category, and each Fix reads its own entry through Enabled.
        /// </summary>
        private static MelonPreferences_Category _cat;
        public static MelonPreferences_Entry<bool> PHiding, PForsakenVoice, PRank,
            PFalling, PBreathing, PStunMute, PDeadChainsaw, PDeadPose, PVentress;

        /// <summary>
        /// Fixes are initialised, ticked and told of scene loads in the order they sit here.
        /// </summary>
        private readonly List<Fix> _fixes = new List<Fix>();

        public override void OnInitializeMelon()
        {
            I = this;
            _cat = MelonPreferences.CreateCategory("MegaBugFixes", "MegaBugFixes");

            PHiding = _cat.CreateEntry("FixHidingSpotCamping", true,
                "Enemies that never saw you hide stop camping your hiding spot (host only)");
            PForsakenVoice = _cat.CreateEntry("FixSilentForsaken", true,
                "The Forsaken (and the Patient) make their idle / chase noises again");
            PRank = _cat.CreateEntry("FixRankWipes", true,
                "Restores your rank / level if the game suddenly wipes it, and keeps backups of your persistent save");
            PFalling = _cat.CreateEntry("FixFallingOutOfMap", true,
                "Puts you back on solid ground if you fall out of the map (holes / edges on Outer Shore)");
            PBreathing = _cat.CreateEntry("FixMissingBreathing", true,
                "Keeps the enemy-nearby breathing warning working in multiplayer");
            PStunMute = _cat.CreateEntry("FixStunlightMute", true,
                "Enemies stunned by the stunlight get their voice back when the stun ends");
            PDeadChainsaw = _cat.CreateEntry("FixDeadButcherChainsaw", true,
                "A dead Butcher's chainsaw stops running");
            PDeadPose = _cat.CreateEntry("FixDeadDoorKickPose", true,
                "An enemy killed while kicking a door falls over instead of staying frozen mid-kick");
            PVentress = _cat.CreateEntry("FixVentressLag", true,
                "Stops the frame drops when the Ventress can't reach you");

            _fixes.Add(new HidingFix());
            _fixes.Add(new ForsakenVoiceFix());
            _fixes.Add(new RankFix());
            _fixes.Add(new FallingFix());
            _fixes.Add(new BreathingFix());
            _fixes.Add(new StunMuteFix());
            _fixes.Add(new DeadButcherFix());
            _fixes.Add(new DeadKickPoseFix());
            _fixes.Add(new VentressLagFix());

            foreach (var f in _fixes)
            {
                // A fix whose Init throws stays in the list and is still ticked later.
                try { f.Init(HarmonyInstance); }
                catch (Exception e) { Log(f.Name + ": setup failed: " + e.GetBaseException().Message); }
            }
            Log("MegaBugFixes 1.0.3 loaded (" + _fixes.Count + " fixes).");
        }

        public override void OnUpdate()
        {
            // Unscaled time keeps the schedule running whatever the game's time scale is.
            float now = Time.unscaledTime;
            foreach (var f in _fixes)
            {
                // A disabled fix keeps its old NextTick, so once re-enabled it ticks on the very
                // next frame.
                if (!f.Enabled) continue;
                if (now < f.NextTick) continue;
                // NextTick is set before Tick runs, so a throwing tick still waits a full
                // Interval. For example, at now 10.2 with Interval 0.5, the next run comes at 10.7
                // or later.
                f.NextTick = now + f.Interval;
                try { f.Tick(); }
                catch (Exception e)
                {
                    // Errors counts every failure, but only the first five are logged per fix.
                    if (f.Errors++ < 5) Log(f.Name + " error: " + e.GetBaseException().Message);
                }
            }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            foreach (var f in _fixes)
            {
                // Fixes reset their per-scene state here, and a failure is ignored.
                try { f.OnScene(); } catch { }
            }
        }

        // The rendering happens later, in OnGUI.
        public static void Notice(string text, float seconds = 4f)
        {
            // Only one notice is kept, and a later call replaces both the text and the end time.
            _msg = text;
            _msgUntil = Time.unscaledTime + seconds;
        }

        public override void OnGUI()
        {
            // Nothing is drawn once the text is empty or its time has passed.
            if (string.IsNullOrEmpty(_msg) || Time.unscaledTime > _msgUntil) return;
            var st = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            st.normal.textColor = new Color(1f, 0.92f, 0.6f);
            // The text sits in a full-width band 40 px tall, placed 18% of the way down the
            // screen.
            var r = new Rect(0, Screen.height * 0.18f, Screen.width, 40);
            var sh = new GUIStyle(st);
            sh.normal.textColor = new Color(0, 0, 0, 0.8f);
            // A dark copy is drawn first, 2 px down and right, so it sits behind the coloured text
            // as a shadow.
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), _msg, sh);
            GUI.Label(r, _msg, st);
        }

        private static string _msg;
        private static float _msgUntil;

        public static void Log(string s) { if (I != null) I.LoggerInstance.Msg(s); }

        // ---------------------------------------------------------- shared helpers
        public static bool IsServer
        {
            // Any failure reading the network state counts as not being the server.
            get { try { return InstanceFinder.IsServer; } catch { return false; } }
        }

        /// <summary>
        /// Holds the cached local player and the time until which the cache is trusted.
        /// </summary>
        private static FFPlayer _local;
        private static float _localCheck;
        public static FFPlayer LocalPlayer
        {
            get
            {
                // A found player is reused for one second. While none is found, every read scans
                // again.
                if (_local != null && Time.unscaledTime < _localCheck) return _local;
                _localCheck = Time.unscaledTime + 1f;
                _local = null;
                foreach (var p in Players(false))
                {
                    // The owned player is taken as the local one, and the first match wins.
                    try { if (p.IsOwner) { _local = p; break; } } catch { }
                }
                return _local;
            }
        }

        /// <summary>
        /// Builds a new list on each call, skipping null entries and actors that do not cast to
        /// FFPlayer. A failure part-way returns whatever was gathered so far.
        /// </summary>
        public static List<FFPlayer> Players(bool aliveOnly)
        {
            var result = new List<FFPlayer>();
            try
            {
                var list = FairyGameplayStatics.ActorStatics.GetPlayerActors(aliveOnly);
                if (list == null) return result;
                for (int i = 0; i < list.Count; i++)
                {
                    var p = list[i]; if (p == null) continue;
                    var f = p.TryCast<FFPlayer>(); if (f != null) result.Add(f);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Applies the same filtering as Players, for AI actors cast to FFAICore.
        /// </summary>
        public static List<FFAICore> Enemies()
        {
            var result = new List<FFAICore>();
            try
            {
                var list = FairyGameplayStatics.ActorStatics.GetAIActors();
                if (list == null) return result;
                for (int i = 0; i < list.Count; i++)
                {
                    var a = list[i]; if (a == null) continue;
                    var f = a.TryCast<FFAICore>(); if (f != null) result.Add(f);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Null counts as dead, as does a set Died flag or a dead Condition. An exception while
        /// checking counts as alive.
        /// </summary>
        public static bool IsDead(FairyActor a)
        {
            try
            {
                if (a == null) return true;
                var ai = a.TryCast<FFAICore>();
                if (ai != null && ai.Died) return true;
                var c = a.Condition;
                return c != null && c.IsDead;
            }
            catch { return false; }
        }

        /// <summary>
        /// Null or a failing call gives 0, so all such objects share that one key in the fixes'
        /// dictionaries.
        /// </summary>
        public static int Id(UnityEngine.Object o)
        {
            try { return o == null ? 0 : o.GetInstanceID(); } catch { return 0; }
        }

        // Patch every method named `name` declared directly in `baseType` or in any
        // class in the same assembly that derives from it.
        public static int PatchAll(Harmony h, Type baseType, string name,
                                   MethodInfo prefix, MethodInfo postfix = null)
        {
            int n = 0;
            // IsAssignableFrom also matches baseType itself. ToList reads every type before any
            // patch is applied.
            foreach (var t in baseType.Assembly.GetTypes().Where(t => baseType.IsAssignableFrom(t)).ToList())
            {
                // DeclaredOnly keeps an inherited method from being patched again through each
                // subclass. Every overload with the given name is patched.
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public
                                               | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    try
                    {
                        h.Patch(m, prefix == null ? null : new HarmonyMethod(prefix), postfix == null ? null : new HarmonyMethod(postfix));
                        n++;
                    }
                    catch (Exception e) { Log("Could not patch " + t.Name + "." + name + ": " + e.GetBaseException().Message); }
                }
            }
            // Returns the number of methods patched. Failures are logged and skipped, not counted.
            return n;
        }
    }

    // ============================================================ Fix
    public abstract class Fix
    {
        /// <summary>
        /// Unscaled time at which Core next runs this fix.
        /// </summary>
        public float NextTick;
        /// <summary>
        /// Failed ticks so far, used by Core to cap error logging.
        /// </summary>
        public int Errors;
        public abstract string Name { get; }
        public abstract bool Enabled { get; }
        /// <summary>
        /// Seconds between ticks: 0.5 unless a fix overrides it.
        /// </summary>
        public virtual float Interval { get { return 0.5f; } }
        public virtual void Init(Harmony h) { }
        public abstract void Tick();
        public virtual void OnScene() { }
        /// <summary>
        /// Counts every log attempt, including dropped ones. A call with max 12 is dropped once
        /// twelve attempts have been made, whatever max earlier calls used.
        /// </summary>
        protected int _logs;
        protected void Log(string s, int max = 12)
        {
            if (_logs++ < max) Core.Log("[" + Name + "] " + s);
        }
    }
}
