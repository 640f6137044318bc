/*
 * Tests the mod turning an enemy's idle and chase voice switches back on when it comes out of a
 * stun with them off. The mod must see the switches before the stun, so each test runs time first.
 * Stun then runs one second stunned, and WakeMuted ends the stun with both switches off.
 */
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Xunit;
using static World;

public class StunMuteTests
{
    static FFAICore Enemy(string name, bool idle, bool chase)
    {
        var ai = Add<FFAICore>(name);
        ai.canMakeIdleNoises = idle;
        ai.canMakeChaseNoises = chase;
        return ai;
    }

    static void Stun(bool stunned, params FFAICore[] all)
    {
        foreach (var ai in all) ai.IsStunned = stunned;
        // One second stunned lets the mod see the stun before the wake.
        Run(1f);
    }

    // Comes out of the stun with both voice switches off.
    static void WakeMuted(params FFAICore[] all)
    {
        foreach (var ai in all) { ai.IsStunned = false; ai.canMakeIdleNoises = ai.canMakeChaseNoises = false; }
    }

    [Fact]
    public void AnEnemyMutedByAStunGetsItsVoiceBack()
    {
        Scene();
        var ai = Enemy("Stunlit", true, true);
        // 1.5 s lets the mod note both switches on before the stun.
        Run(1.5f);
        Stun(true, ai);
        WakeMuted(ai);
        Run(0.5f);
        Assert.False(ai.canMakeIdleNoises);
        // The voice is given back between 0.5 and 1.05 s after waking.
        Run(0.55f);
        Assert.True(ai.canMakeIdleNoises && ai.canMakeChaseNoises);
        Assert.Equal(1, Logged("Stunlit came out of a stun muted - gave it its voice back"));
    }

    [Fact]
    public void OnlySwitchesThatWereOnBeforeTheStunAreTurnedOn()
    {
        Scene();
        var chaseOff = Enemy("ChaseOff", true, false);
        var dead = Enemy("Dead", true, true);
        Run(1.5f);
        // This enemy is made after the first 1.5 s, so the mod first sees it already stunned and
        // restores nothing.
        var lateSeen = Enemy("LateSeen", true, true);
        Stun(true, chaseOff, dead, lateSeen);
        dead.Died = true;
        WakeMuted(chaseOff, dead, lateSeen);
        Run(1.5f);
        Assert.True(chaseOff.canMakeIdleNoises);
        // The chase switch was off before the stun, so it stays off.
        Assert.False(chaseOff.canMakeChaseNoises);
        Assert.False(dead.canMakeIdleNoises || lateSeen.canMakeIdleNoises);
    }
}
