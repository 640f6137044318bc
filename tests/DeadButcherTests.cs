/*
 * Checks that the mod stops and disables the audio source of a dead butcher's chainsaw once more
 * than a second has passed. The butcher's other sources and sources on other kinds of AI keep
 * playing. The stop is expected in the log once per butcher, and the source is expected to be
 * turned back on when the butcher is alive again.
 */
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai.butcher;
using Xunit;
using static World;

public class DeadButcherTests
{
    /// <summary>
    /// Every source starts playing. Given a clip name, it also loops, which is how the second test
    /// expects a chainsaw clip to be recognised.
    /// </summary>
    static AudioSource Source(Component owner, string name, string clip = null)
    {
        var s = Add<AudioSource>(name, parent: owner);
        s.isPlaying = true;
        if (clip != null) { s.loop = true; s.clip = new AudioClip { name = clip }; }
        return s;
    }

    [Fact]
    public void ADeadButchersChainsawIsStopped()
    {
        Scene();
        var butcher = Add<FFButcherAI>("Slain");
        var saw = Source(butcher, "Chainsaw");
        butcher.Died = true;
        // The source is still playing at 1.1 s, but by 1.7 s it is stopped and disabled.
        Run(1.1f);
        Assert.True(saw.isPlaying);
        Run(0.6f);
        Assert.False(saw.isPlaying || saw.enabled);
        Assert.Equal(1, Logged("stopped the chainsaw on dead Slain"));
    }

    [Fact]
    public void OnlyChainsawsOfDeadButchersAreStoppedAndTurnOnAgainWhenHeLives()
    {
        Scene();
        var butcher = Add<FFButcherAI>("Reaper");
        butcher.Condition.IsDead = true;
        // A looping clip names it a chainsaw, even under an inactive child.
        var holder = Add<Transform>("Holder", parent: butcher);
        holder.gameObject.activeSelf = false;
        // The upper-case CHAINSAW in the clip name is still expected to match.
        var motor = Source(holder, "Motor", "Big_CHAINSAW_loop");
        var voice = Source(butcher, "Voice", "growl");
        var other = Add<FFAICore>("Other");
        other.Died = true;
        // A source named Chainsaw on a dead FFAICore that is not a butcher keeps playing, as does
        // the butcher's looping growl.
        var notHis = Source(other, "Chainsaw");
        Run(1.7f);
        Assert.False(motor.isPlaying || motor.enabled);
        Assert.True(voice.isPlaying && notHis.isPlaying);

        // Turned back on by hand, the source is disabled again within 0.5 s, yet the log still
        // shows a single stop for Reaper.
        motor.enabled = true;
        Run(0.5f);
        Assert.False(motor.enabled);
        Assert.Equal(1, Logged("stopped the chainsaw on dead Reaper"));

        // Once IsDead is cleared, the mod is expected to enable the source again.
        butcher.Condition.IsDead = false;
        Run(0.5f);
        Assert.True(motor.enabled);
    }
}
