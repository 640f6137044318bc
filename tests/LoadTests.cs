/*
 * Tests how the mod loads and runs its fixes as a whole: the nine preference switches, the
 * chainsaw fix's tick interval, a fix that keeps throwing, and the reset on a scene load. Saw
 * makes a playing audio source under a dead Butcher. The chainsaw fix stops that source, so the
 * source's state shows when the fix has run.
 */
using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai.butcher;
using Il2CppKinematicCharacterController;
using Xunit;
using static World;

public class LoadTests
{
    // A running source under a dead Butcher.
    static AudioSource Saw(string name)
    {
        var butcher = Add<FFButcherAI>("Butcher");
        // A dead Butcher is what makes its child source a target for the chainsaw fix.
        butcher.Died = true;
        var s = Add<AudioSource>(name, parent: butcher);
        s.isPlaying = true;
        return s;
    }

    [Fact]
    public void LoadsNineSwitchesAndASwitchedOffFixIsNotTicked()
    {
        Scene();
        Assert.Equal(1, Logged("MegaBugFixes 1.0.3 loaded (9 fixes)."));
        var cat = MelonPreferences.Categories.Single(c => c.Identifier == "MegaBugFixes");
        Assert.Equal(9, cat.Entries.Count);
        // Every switch starts on.
        Assert.All(cat.Entries, e => Assert.True(((MelonPreferences_Entry<bool>)e).Value));

        var saw = Saw("Chainsaw");
        Switch("FixDeadButcherChainsaw").Value = false;
        try { Run(3f); Assert.True(saw.isPlaying); }
        finally { Switch("FixDeadButcherChainsaw").Value = true; }
        // Once the switch is back on, the source is stopped within 1.7 s.
        Run(1.7f);
        Assert.False(saw.isPlaying);
    }

    [Fact]
    public void EachFixTicksAtItsOwnInterval()
    {
        Scene();
        var saw = Saw("Chainsaw");
        Run(2f);
        // The chainsaw fix turns a re-enabled source off again on each of its 0.4 s ticks.
        var ticks = new System.Collections.Generic.List<float>();
        // Each 0.01 s frame re-enables the source and records the time whenever it has been turned
        // off again. The 200-frame cap allows up to 2 s to see five ticks.
        for (int frame = 0; frame < 200 && ticks.Count < 5; frame++)
        {
            saw.enabled = true;
            Run(0.01f);
            if (!saw.enabled) ticks.Add(Time.unscaledTime);
        }
        Assert.Equal(5, ticks.Count);
        // Gaps of 0.39 to 0.43 s allow for the 0.01 s frame step around the 0.4 s interval.
        for (int i = 1; i < ticks.Count; i++) Assert.InRange(ticks[i] - ticks[i - 1], 0.39f, 0.43f);
    }

    [Fact]
    public void AThrowingTickIsLoggedFiveTimesAndDoesNotStopTheOthers()
    {
        Scene();
        // A looping clip without a name makes the chainsaw fix's tick throw.
        var engine = Saw("Engine");
        engine.loop = true;
        engine.clip = new AudioClip();
        var stunned = Add<FFAICore>("Stunned");
        // This enemy is stunned and then woken muted, so the stun-mute fix has work to do while
        // the chainsaw tick keeps throwing.
        stunned.canMakeIdleNoises = true;
        Run(1.5f);
        stunned.IsStunned = true;
        Run(0.5f);
        stunned.IsStunned = false;
        stunned.canMakeIdleNoises = false;
        Run(5f);
        // Over about 7 s the error is logged five times and no more, and the stun-mute fix still
        // gave the voice back.
        Assert.Equal(5, Logged("DeadButcherChainsaw error: "));
        Assert.True(stunned.canMakeIdleNoises);
    }

    [Fact]
    public void ASceneLoadResetsTheFixes()
    {
        Scene();
        Floor();
        var p = Player();
        p.gameObject.AddComponent<KinematicCharacterMotor>().GroundingStatus.IsStableOnGround = true;
        Run(1.5f);
        // In the next scene the player falls with nothing below: the old scene's ground is forgotten.
        Scene();
        // The new player starts 30 m under the map with a motor that is not stable on ground, so
        // only a spot kept from the old scene could move them.
        p = Player(0, -30, 0);
        p.Velocity = new Vector3(0, -10, 0);
        p.gameObject.AddComponent<KinematicCharacterMotor>();
        Run(4f);
        Assert.Equal(-30f, p.transform.position.y);
    }
}
