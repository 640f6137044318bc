/*
 * Tests the mod putting the local player back on a remembered safe spot after they fall out of the
 * map. Standing lets the player stand on the floor for a second so a spot can be recorded. Fall
 * then places them off the floor's edge, moving down. Each test runs time and compares the
 * player's height: a rescue lands 0.4 above the spot's floor, and a missed rescue leaves them at
 * the height Fall gave. One test changes the static FellOutOfWorldThreshold and restores it in
 * finally.
 */
using UnityEngine;
using Il2CppKinematicCharacterController;
using Il2Cppmadeinfairyland.fairyengine.actor.player;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using Xunit;
using static World;

public class FallingTests
{
    /// <summary>
    /// Holds the motor that Standing added, so a test can read its velocity after a rescue. It is
    /// replaced on each call that adds a motor.
    /// </summary>
    static KinematicCharacterMotor _motor;

    // A scene with a 20 m floor whose top is at y 0, and the local player standing on it.
    static FFPlayer Standing(bool motor = true)
    {
        Scene();
        Floor();
        var p = Player();
        p.IsGrounded = true;
        // A motor that is stable on the ground is one sign of standing. Pass false to test a
        // player whose transform is moved instead.
        if (motor) { _motor = p.gameObject.AddComponent<KinematicCharacterMotor>(); _motor.GroundingStatus.IsStableOnGround = true; }
        // One second on the floor lets the mod record a spot before any fall.
        Run(1f);
        return p;
    }

    // Off the floor's edge, falling.
    static void Fall(FFPlayer p, float x, float y)
    {
        // The floor spans x from -10 to 10, so x 50 has nothing under it unless a test adds a
        // floor there.
        p.transform.position = new Vector3(x, y, 0);
        p.IsGrounded = false;
        if (p.Motor != null) { p.Motor.GroundingStatus.IsStableOnGround = false; p.Motor.BaseVelocity = new Vector3(0, -10, 0); }
        p.Velocity = new Vector3(0, -10, 0);
    }

    [Fact]
    public void APlayerFallingWithNothingBelowIsPutBack()
    {
        var p = Standing();
        Fall(p, 50, -20);
        // The rescue has not happened 1.9 s after the fall, but it has by 2.9 s.
        Run(1.9f);
        Assert.Equal(-20f, p.transform.position.y);
        Run(1f);
        // The player is put back 0.4 above the floor's top at y 0.
        Assert.Equal("(0.0, 0.4, 0.0)", p.transform.position.ToString("F1"));
        // The rescue clears the motor's downward speed of 10.
        Assert.Equal(0f, _motor.BaseVelocity.y);
        Assert.Equal(1, Logged("rescued you: fell with nothing below -> back to (0.0, 0.4, 0.0)"));
        Assert.Single(Loader.Notices, n => n == "MegaBugFixes: you fell out of the map - put you back on solid ground");
        // No second rescue within 2 s.
        Fall(p, 50, -20);
        Run(1.9f);
        Assert.Equal(-20f, p.transform.position.y);
    }

    [Fact]
    public void TheSpotIsTheNewestOverThreeSecondsOldAndTwoMetresAway()
    {
        var p = Standing();
        // Spots are taken at z 0, then at z 6 for 1 s, then at z 0.5 for 1.5 s. The rescue lands
        // on z 6, not on the newer z 0.5.
        p.transform.position = new Vector3(0, 0, 6);
        Run(1f);
        p.transform.position = new Vector3(0, 0, 0.5f);
        Run(1.5f);
        Fall(p, 50, -20);
        Run(3f);
        Assert.Equal("(0.0, 0.4, 6.0)", p.transform.position.ToString("F1"));
    }

    [Fact]
    public void FarBelowTheFloorOrBelowTheWorldIsRescuedToo()
    {
        var p = Standing();
        // A floor far below: the player does not fall onto nothing, but ends up 60 m under the map.
        Floor(50, -200);
        // This fall ends on the far floor rather than on nothing, so the rescue is set off by the
        // depth of 60 m below the map.
        Fall(p, 50, -60);
        Run(3f);
        Assert.Equal(0.4f, p.transform.position.y, 3);
        Assert.Equal(1, Logged("ended up 60 m below the map"));

        // With the threshold at -5, a fall to y -6 is rescued within 0.2 s. The first 2 s of
        // running keep this fall apart from the previous rescue.
        FFPlayer.FellOutOfWorldThreshold = -5;
        try { Run(2f); Fall(p, 50, -6); Run(0.2f); }
        finally { FFPlayer.FellOutOfWorldThreshold = 0; }
        Assert.Equal(0.4f, p.transform.position.y, 3);
    }

    [Fact]
    public void WithoutAMotorTheTransformIsMoved()
    {
        var p = Standing(motor: false);
        Fall(p, 50, -20);
        Run(3f);
        Assert.Equal(0.4f, p.transform.position.y, 3);
    }

    [Fact]
    public void TeleportedDeadAndSpectatingPlayersAndFloorsThatAreNotGroundAreLeftAlone()
    {
        var p = Standing();
        // A jump to x 500 is not treated as a fall, so the player is not put back.
        Fall(p, 500, -20);
        Run(3f);
        Assert.Equal(-20f, p.transform.position.y);

        // Each setter marks the player as dead or spectating before the fall, and none of these
        // players may be rescued.
        foreach (var set in new System.Action<FFPlayer>[] { d => d.Condition.IsDead = true,
                 d => d.CurrentCharacterState = CharacterState.Dead, d => d.IsSpectating = true })
        {
            p = Standing();
            set(p);
            Fall(p, 50, -20);
            Run(3f);
            Assert.Equal(-20f, p.transform.position.y);
        }

        // Standing only on a trigger, an Ignore Raycast or a Water floor keeps no spot to go back to.
        foreach (var set in new System.Action<Collider>[] { c => c.isTrigger = true, c => c.gameObject.layer = 2, c => c.gameObject.layer = 4 })
        {
            Scene();
            var floor = Floor();
            set(floor);
            // This player has no motor, so IsGrounded alone says they are standing on the floor.
            p = Player();
            p.IsGrounded = true;
            Run(1f);
            Fall(p, 50, -20);
            Run(3f);
            Assert.Equal(-20f, p.transform.position.y);
        }
    }
}
