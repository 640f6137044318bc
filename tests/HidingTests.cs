/*
 * Tests the mod stopping an enemy from waiting without end beside a player who is hiding from it.
 * Camper builds such an enemy next to one shared hidden player. The tests read whether the target
 * was cleared, the new state and waypoint, and whether refused calls changed anything. A
 * client-side enemy and the FixHidingSpotCamping switch turned off show the cases where nothing is
 * done.
 */
using Il2CppFishNet;
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using Xunit;
using static World;

public class HidingTests
{
    /// <summary>
    /// Shared by every Camper in a scene. Each test sets it to null after Scene so that a new
    /// player is made for the new scene.
    /// </summary>
    static FFPlayer _hidden;

    // A server scene with a hidden player and an enemy 3 m from it that can be hidden from.
    static FFAICore Camper(bool server = true, string name = "Forsaken", float x = 3)
    {
        // This flag is static, so the last Camper call decides it for the whole scene.
        InstanceFinder.IsServer = server;
        if (_hidden == null) { _hidden = Player(); _hidden.IsHidden = true; }
        var ai = Add<FFAICore>(name, x);
        ai.CurrentState = FFAICore.AIState.Wandering;
        ai.TargetCanHideFromAI = true;
        ai.Target = _hidden;
        return ai;
    }

    /// <summary>
    /// The tests take a cleared target as the sign that the enemy was sent away.
    /// </summary>
    static bool SentAway(FFAICore ai) { return ai.Target == null; }

    [Fact]
    public void AnEnemyCampingAHiddenPlayerIsSentAwayAndIgnoresThemAfter()
    {
        Scene(); _hidden = null;
        var ai = Camper();
        ai.CurrentState = FFAICore.AIState.Pursuit;
        // A camping enemy is sent away between 6.4 and 7.1 s, which matches the 7 s the log
        // reports.
        Run(6.4f);
        Assert.False(SentAway(ai));
        Run(0.7f);
        Assert.True(SentAway(ai));
        Assert.Equal(FFAICore.AIState.Wandering, ai.CurrentState);
        // The new waypoint lies within 25 m of the point at x 15.
        Assert.InRange((ai.Waypoint - new Vector3(15, 0, 0)).magnitude, 0f, 25f);
        Assert.Equal(1, Logged("[HidingSpots] sent Forsaken away: it camped a hiding spot for 7 s (it never saw the hide)"));

        // Once sent away, the enemy refuses the hidden player as a target but still takes a player
        // it can see.
        ai.TryTarget(_hidden);
        Assert.Null(ai.Target);
        var seen = Player(10);
        ai.TryTarget(seen);
        Assert.Same(seen, ai.Target);
    }

    [Fact]
    public void OneThatSawTheHideWaits25Seconds()
    {
        Scene(); _hidden = null;
        var ai = Camper();
        // Having seen the hide makes the wait longer: the enemy is not sent away at 24 s, but is
        // by 25.6 s.
        ai._sawTargetHide = true;
        Run(24f);
        Assert.False(SentAway(ai));
        Run(1.6f);
        Assert.True(SentAway(ai));
    }

    [Fact]
    public void IdleAttackingDeadFarAndClientEnemiesAreLeftAlone()
    {
        Scene(); _hidden = null;
        var idle = Camper(); idle.CurrentState = FFAICore.AIState.Idle;
        var attacking = Camper(); attacking.CurrentState = FFAICore.AIState.Attacking;
        var dead = Camper(); dead.Died = true;
        // The default enemy stands 3 m away; at 4.6 m it no longer counts as camping.
        var far = Camper(x: 4.6f);
        Run(8f);
        Assert.All(new[] { idle, attacking, dead, far }, ai => Assert.False(SentAway(ai)));
        Scene(); _hidden = null;
        // Scene clears the world, and the server flag is now off, so this client-side enemy is
        // never sent away.
        var client = Camper(server: false);
        Run(8f);
        Assert.False(SentAway(client));
    }

    [Fact]
    public void AttacksOnAHiddenPlayerAreRefusedUnlessTheEnemySawTheHideOrCanFindThem()
    {
        Scene(); _hidden = null;
        var ai = Camper();
        // The switch into Attacking is refused, so the enemy stays Wandering. An attack on the
        // hidden player then sends it away instead.
        ai.sv_SetState(FFAICore.AIState.Attacking, true);
        Assert.Equal(FFAICore.AIState.Wandering, ai.CurrentState);
        ai.sv_Attack(_hidden);
        Assert.True(SentAway(ai));
        Assert.NotEqual(FFAICore.AIState.Attacking, ai.CurrentState);

        var saw = Camper(); saw._sawTargetHide = true;
        var finder = Camper(); finder.TargetCanHideFromAI = false;
        // An enemy that saw the hide, and one whose target cannot hide from it, may both switch to
        // Attacking and attack.
        foreach (var other in new[] { saw, finder })
        {
            other.sv_SetState(FFAICore.AIState.Attacking, true);
            Assert.Equal(FFAICore.AIState.Attacking, other.CurrentState);
            other.CurrentState = FFAICore.AIState.Wandering;
            other.sv_Attack(_hidden);
            Assert.Equal(FFAICore.AIState.Attacking, other.CurrentState);
        }
    }

    [Fact]
    public void WithTheSwitchOffNothingIsRefused()
    {
        Scene(); _hidden = null;
        var ai = Camper();
        // Preferences are shared by all tests, so the switch is turned back on in finally.
        Switch("FixHidingSpotCamping").Value = false;
        try
        {
            ai.sv_SetState(FFAICore.AIState.Attacking, true);
            Assert.Equal(FFAICore.AIState.Attacking, ai.CurrentState);
            ai.CurrentState = FFAICore.AIState.Wandering;
            ai.sv_Attack(_hidden);
            Assert.Equal(FFAICore.AIState.Attacking, ai.CurrentState);
        }
        finally { Switch("FixHidingSpotCamping").Value = true; }
    }
}
