/*
 * Tests how the mod handles an enemy that died while its door-kick pose was still on: it clears
 * the pose and plays the enemy's death animation instead. Each test builds enemies through Kicker,
 * changes one condition, runs simulated time and then reads the animator's parameters, speed and
 * played state. The cases are a bool kick on a frozen animator, trigger-typed parameters, a kick
 * shown only by the animator's Kicking bool, and six enemies that must be left untouched.
 */
using Il2CppFishNet;
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Xunit;
using static World;

public class DeadKickPoseTests
{
    /// <summary>
    /// Passing this to Kicker leaves that parameter undeclared, so the animator has no parameter
    /// with that hash at all.
    /// </summary>
    static readonly AnimatorControllerParameterType? None = null;

    // An enemy killed mid-kick, whose animator declares the kick and death parameters of the given types.
    static FFAICore Kicker(string name, AnimatorControllerParameterType? kick, AnimatorControllerParameterType? dead)
    {
        var ai = Add<FFAICore>(name);
        ai.actorAnimator = Add<Animator>("Body", parent: ai);
        // Only parameters given a type are declared. The tests rely on this to show that an
        // undeclared Kicking is never read and an undeclared Dead is never written.
        var ps = new System.Collections.Generic.List<AnimatorControllerParameter>();
        if (kick != null) ps.Add(new AnimatorControllerParameter { nameHash = FFAICore.Kicking, type = kick.Value });
        if (dead != null) ps.Add(new AnimatorControllerParameter { nameHash = FFAICore.Dead, type = dead.Value });
        ai.actorAnimator.parameters = ps.ToArray();
        // Together these three flags make a dead kicker whose death is animated. Each test clears
        // one of them to build a case that must be skipped.
        ai._isKickingDoor = true;
        ai.dieAnimated = true;
        ai.Died = true;
        return ai;
    }

    [Fact]
    public void AnEnemyKilledMidKickPlaysItsDeathAnimation()
    {
        Scene();
        InstanceFinder.IsServer = true;
        var ai = Kicker("Kicker", AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Bool);
        var anim = ai.actorAnimator;
        anim.SetBool(FFAICore.Kicking, true);
        // Speed 0 freezes the pose, and the assertion below expects it to be set back to 1.
        anim.speed = 0;
        // The assertion below expects exactly this remembered state name to be played.
        ai._lastPlayedDeathState = "DeathB";
        // Nothing has played by 0.45 s, but the handling is done by 1 s, so it happens somewhere
        // between the two.
        Run(0.45f);
        Assert.Null(anim.playedState);
        Run(0.55f);
        Assert.False(ai._isKickingDoor || anim.GetBool(FFAICore.Kicking));
        Assert.True(anim.GetBool(FFAICore.Dead));
        Assert.Equal((1f, "DeathB"), (anim.speed, anim.playedState));
        // Exactly one log line is expected for this enemy after 1 s of running.
        Assert.Equal(1, Logged("Kicker died mid door-kick - stopped the kick and played its death animation"));
    }

    [Fact]
    public void TriggersAreResetAndSetAndAKickingBoolAloneCounts()
    {
        Scene();
        var triggers = Kicker("Triggers", AnimatorControllerParameterType.Trigger, AnimatorControllerParameterType.Trigger);
        triggers.actorAnimator.SetTrigger(FFAICore.Kicking);
        var byBool = Kicker("ByBool", AnimatorControllerParameterType.Bool, None);
        // With the kick flag off, only the animator's Kicking bool marks this enemy as mid-kick.
        byBool._isKickingDoor = false;
        byBool.actorAnimator.SetBool(FFAICore.Kicking, true);
        Run(1f);
        // A reset trigger reads as false through GetBool, and a set trigger reads as true.
        Assert.False(triggers.actorAnimator.GetBool(FFAICore.Kicking));
        Assert.True(triggers.actorAnimator.GetBool(FFAICore.Dead));
        Assert.StartsWith("Death", triggers.actorAnimator.playedState);
        // Dead is not declared, so it is not written.
        Assert.False(byBool.actorAnimator.GetBool(FFAICore.Dead));
        Assert.NotNull(byBool.actorAnimator.playedState);
    }

    [Fact]
    public void OthersAreLeftAlone()
    {
        Scene();
        var notKicking = Kicker("NotKicking", AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Bool);
        notKicking._isKickingDoor = false;
        // Kicking is not declared, so its value is not read.
        var undeclared = Kicker("Undeclared", None, AnimatorControllerParameterType.Bool);
        undeclared._isKickingDoor = false;
        undeclared.actorAnimator.SetBool(FFAICore.Kicking, true);
        var alive = Kicker("Alive", AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Bool);
        alive.Died = false;
        // This enemy has no animator. The check below shows its kick flag is left as it was.
        var noAnimator = Kicker("NoAnimator", None, None);
        noAnimator.actorAnimator = null;
        var disabled = Kicker("Disabled", AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Bool);
        disabled.actorAnimator.enabled = false;
        var inactive = Kicker("Inactive", AnimatorControllerParameterType.Bool, AnimatorControllerParameterType.Bool);
        inactive.actorAnimator.gameObject.activeSelf = false;
        // The disabled animator is turned back on only after 4.5 s, so the extra second of running
        // tests the time limit on a death.
        Run(4.5f);
        // Turned on only after it has been dead for over 4 s.
        disabled.actorAnimator.enabled = true;
        Run(1f);
        // noAnimator is left out of this list because its actorAnimator is null.
        Assert.All(new[] { notKicking, undeclared, alive, disabled, inactive },
                   ai => Assert.False(ai.actorAnimator.GetBool(FFAICore.Dead)));
        Assert.True(alive._isKickingDoor && noAnimator._isKickingDoor);
    }
}
