/*
 * Stand-in for the game: its actors, AI, players, rank and voice kits, each holding what the host
 * sets and doing the plain thing to that state. Methods the mod patches are never inlined and keep
 * the parameter names the mod's handlers bind to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppKinematicCharacterController;
using Il2Cppmadeinfairyland.fairyengine.actor;
using Il2Cppmadeinfairyland.fairyengine.actor.ai;
using Il2Cppmadeinfairyland.fairyengine.actor.player;
using Il2Cppmadeinfairyland.fairyengine.kit;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai.ventress;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;

namespace Il2Cppmadeinfairyland.fairyengine
{
    public static class FairyGameplayStatics
    {
        // The actors of the loaded scene, inactive ones included.
        public static class ActorStatics
        {
            public static List<FairyActor> GetPlayerActors(bool aliveOnly)
            {
                return GameObject.All<FFPlayer>().Where(p => !aliveOnly || !p.Condition.IsDead).Cast<FairyActor>().ToList();
            }

            public static List<FairyActor> GetAIActors() { return GameObject.All<FairyAICore>().Cast<FairyActor>().ToList(); }
        }
    }
}

namespace Il2Cppmadeinfairyland.fairyengine.actor
{
    public class ActorCondition
    {
        public bool IsDead;
    }

    public class FairyActor : MonoBehaviour
    {
        public bool IsHidden;
        public ActorCondition Condition = new ActorCondition();
    }
}

namespace Il2Cppmadeinfairyland.fairyengine.actor.player
{
    public enum CharacterState { Alive, Dead }
}

namespace Il2Cppmadeinfairyland.fairyengine.actor.ai
{
    // Ground under a point stands for the navigation mesh: a place is navigable when a collider lies below it.
    public class FairyAICore : FairyActor
    {
        public FairyActor Target;
        public Vector3 Waypoint;

        private static bool Ground(Vector3 p, float below, out RaycastHit hit)
        {
            return Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out hit, below + 0.5f, ~0, QueryTriggerInteraction.Ignore);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasCompletePathTo(Vector3 targetPosition)
        {
            RaycastHit hit;
            return Ground(transform.position, 2f, out hit) && Ground(targetPosition, 2f, out hit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsLocationNavigable(Vector3 targetPosition, float maxDistance)
        {
            RaycastHit hit;
            return Ground(targetPosition, maxDistance, out hit);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool sv_HasValidPath(Vector3 targetPosition, float maxDistance, int areaMask)
        {
            return HasCompletePathTo(targetPosition) && (targetPosition - transform.position).magnitude <= maxDistance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FindClosestNavigablePosition(Vector3 targetPosition, ref Vector3 result)
        {
            RaycastHit hit;
            if (!Ground(targetPosition, 1000f, out hit)) return false;
            result = hit.point;
            return true;
        }

        // Heads for the navigable point under a target that can't itself be reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void sv_SetWaypointToNonNavigableTarget()
        {
            var p = Waypoint;
            if (Target != null && FindClosestNavigablePosition(Target.transform.position, ref p)) Waypoint = p;
        }
    }
}

namespace Il2Cppmadeinfairyland.fairyengine.kit
{
    public class FairyAudioKit : UnityEngine.Object
    {
        private static readonly System.Random _rng = new System.Random();
        public float volume;
        public AudioClip[] sounds = new AudioClip[0];

        public AudioClip GetRandomSound() { return sounds.Length == 0 ? null : sounds[_rng.Next(sounds.Length)]; }
    }

    public class FairyVoiceLine
    {
        public string voiceId;
        public FairyAudioKit voiceLines;
    }

    public class FairyVoiceKit : UnityEngine.Object
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<FairyVoiceLine> voiceLines;
    }
}

namespace Il2Cppmadeinfairyland.forsakenfrontiers.actor
{
    public class FFRankStat
    {
        public int level = 1;
        public float _Xp_k__BackingField, _XpNeeded_k__BackingField;
        public event Action EvtOnXpChanged;

        public float Xp { get { return _Xp_k__BackingField; } }
        public float CalculateXpNeeded() { return 100f * level; }
        public void SetLevelTo(int level) { this.level = level; }
        public void InvokeEvtOnXpChanged() { if (EvtOnXpChanged != null) EvtOnXpChanged(); }
    }

    public class FFCharacter : MonoBehaviour
    {
        public int _PrestigeLevel_k__BackingField;
        public FFRankStat RankStat = new FFRankStat();

        public int PrestigeLevel { get { return _PrestigeLevel_k__BackingField; } }
    }
}

namespace Il2Cppmadeinfairyland.forsakenfrontiers.actor.player
{
    public class FFFearRadius : MonoBehaviour
    {
        private readonly HashSet<FFAICore> _nearby = new HashSet<FFAICore>();
        public int EnemiesNearby { get { return _nearby.Count; } }
        public void ResetNearbyState() { _nearby.Clear(); }
        public void AddNearbyEnemy(FFAICore enemy) { _nearby.Add(enemy); }
    }

    public class FFPlayer : FairyActor
    {
        public static float FellOutOfWorldThreshold;
        public bool IsOwner, IsSpectating, IsGrounded, _rankDataLoaded;
        public CharacterState CurrentCharacterState;
        public Vector3 Velocity;
        public FFFearRadius fearRadius;
        // The rank the last SaveRankData wrote and the one CacheRank last took.
        public (int prestige, int level, float xp)? SavedRank, CachedRank;

        public KinematicCharacterMotor Motor { get { return GetComponent<KinematicCharacterMotor>(); } }

        private (int, int, float) Rank()
        {
            var c = GetComponentInChildren<FFCharacter>(true);
            return (c.PrestigeLevel, c.RankStat.level, c.RankStat.Xp);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveRankData() { SavedRank = Rank(); }

        public void CacheRank() { CachedRank = Rank(); }
    }
}

namespace Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai
{
    public class FFAICore : FairyAICore
    {
        public enum AIState { Idle, Wandering, Pursuit, Attacking }

        public static int Kicking = 101, Dead = 102;
        private static readonly System.Random _rng = new System.Random();

        public AIState CurrentState;
        public bool Died, IsStunned, TargetCanHideFromAI, _sawTargetHide;
        public AudioSource voiceSource;
        public FairyVoiceKit voiceKit;
        public bool canMakeIdleNoises, makeIdleNoises, canMakeChaseNoises;
        public string idleNoiseVoiceId;
        public Animator actorAnimator;
        public bool _isKickingDoor, dieAnimated;
        public string _lastPlayedDeathState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryTarget(FairyActor targetActor) { Target = targetActor; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void sv_Attack(FFPlayer player) { Target = player; CurrentState = AIState.Attacking; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void sv_SetState(AIState setTo, bool force) { CurrentState = setTo; }

        public void LostTarget() { Target = null; }

        public Vector3 sv_GetRandomWaypoint(Vector3 center, float radius, bool navigableOnly)
        {
            var off = new Vector3((float)_rng.NextDouble() - 0.5f, 0f, (float)_rng.NextDouble() - 0.5f).normalized;
            return center + off * (radius * (float)_rng.NextDouble());
        }

        public void sv_SetWaypoint(Vector3 waypoint, bool force, Vector3 lookAt, float wait) { Waypoint = waypoint; }

        public void sv_StopKickingDoor() { _isKickingDoor = false; }

        public void local_ToggleUpperBody(float weight, bool instant) { }

        public void PlayRandomDeathState()
        {
            _lastPlayedDeathState = "Death" + _rng.Next(1, 4);
            actorAnimator.Play(_lastPlayedDeathState, -1, 0f);
        }
    }

    public class FFForsakenAI : FFAICore { }
}

namespace Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai.butcher
{
    public class FFButcherAI : FFAICore { }
}

namespace Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai.ventress
{
    public class FFVent : MonoBehaviour { }

    public class FFVentressAI : FFAICore
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FFVent FindNearestVent(Vector3 nearPos)
        {
            return GameObject.All<FFVent>().OrderBy(v => (v.transform.position - nearPos).sqrMagnitude).FirstOrDefault();
        }

        // The nearest vent within the given height of the point.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FFVent FindNearestVentByElevation(Vector3 nearPos, float maxElevation)
        {
            return GameObject.All<FFVent>().Where(v => Math.Abs(v.transform.position.y - nearPos.y) <= maxElevation)
                                           .OrderBy(v => (v.transform.position - nearPos).sqrMagnitude).FirstOrDefault();
        }

        // Its thinking each AI tick: when its target can't be reached, it heads for the nearest navigable point.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void sv_AITick()
        {
            if (Target != null && !HasCompletePathTo(Target.transform.position)) sv_SetWaypointToNonNavigableTarget();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActorTick() { }
    }
}
