/*
 * Tests the mod making a silent Forsaken enemy play a line from its voice kit. Line builds a voice
 * line with one clip, and Voiced gives an enemy an audio source and a kit. Forsaken uses an idle
 * line at volume 0 and a chase line at volume 0.5. Each test runs time, then reads the one-shots
 * each source recorded and the log.
 */
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2Cppmadeinfairyland.fairyengine.kit;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Xunit;
using static World;

public class ForsakenVoiceTests
{
    static FairyVoiceLine Line(string id, float volume, string clip)
    {
        var pack = new FairyAudioKit { volume = volume, sounds = new[] { new AudioClip { name = clip } } };
        return new FairyVoiceLine { voiceId = id, voiceLines = pack };
    }

    static T Voiced<T>(string name, float x, params FairyVoiceLine[] lines) where T : FFAICore, new()
    {
        var ai = Add<T>(name, x);
        ai.voiceSource = Add<AudioSource>("Voice", parent: ai);
        ai.voiceKit = new FairyVoiceKit { name = "Kit", voiceLines = new Il2CppReferenceArray<FairyVoiceLine>(lines) };
        return ai;
    }

    static FFForsakenAI Forsaken(string name, float x = 10) { return Voiced<FFForsakenAI>(name, x, Line("idle", 0f, "growl"), Line("chase", 0.5f, "scream")); }

    [Fact]
    public void ASilentForsakenIsVoicedWithItsIdleLine()
    {
        Scene();
        Player();
        var ai = Forsaken("Forsaken");
        var noLine = Voiced<FFForsakenAI>("NoLine", 10, Line("chase", 1f, "scream"));
        Run(7.9f);
        Assert.Empty(ai.voiceSource.oneShots);
        Run(2.6f);
        // The idle growl plays only by 10.5 s, and at volume 1 even though its kit's volume is 0.
        Assert.Equal(("growl", 1f), ai.voiceSource.oneShots.Select(s => (s.clip.name, s.volume)).Single());
        Assert.Equal(1, Logged("Forsaken was silent - played its 'idle' sound growl"));
        // A kit without an idle line plays nothing, and the missing line is logged instead.
        Assert.Empty(noLine.voiceSource.oneShots);
        Assert.Equal(1, Logged("NoLine voice kit has no 'idle' line"));
    }

    [Fact]
    public void OnlyAnAudibleCalmForsakenWithTheLineIsVoiced()
    {
        Scene();
        // The camera, not the far-off player, is where it must be heard from.
        Player(500);
        // The player is 500 m away, so the chaser at x 5 can be heard only because distance is
        // measured from the camera.
        Camera.main = Add<Camera>("Camera");
        var chaser = Forsaken("Chaser", 5);
        chaser.CurrentState = FFAICore.AIState.Pursuit;
        var talking = Forsaken("Talking");
        talking.voiceSource.isPlaying = true;
        var far = Forsaken("Far", 80);
        var stunned = Forsaken("Stunned"); stunned.IsStunned = true;
        var attacking = Forsaken("Attacking"); attacking.CurrentState = FFAICore.AIState.Attacking;
        var dead = Forsaken("Dead"); dead.Died = true;
        var other = Voiced<FFAICore>("Other", 10, Line("idle", 1f, "growl"));
        Run(10.5f);
        // A Forsaken in pursuit plays its chase line instead of its idle line.
        Assert.Equal("scream", chaser.voiceSource.oneShots[0].clip.name);
        // Each of these is skipped: one is already talking, one is 80 m from the camera, one is
        // stunned, one is attacking, one is dead, and one is not a Forsaken.
        Assert.All(new FFAICore[] { talking, far, stunned, attacking, dead, other }, ai => Assert.Empty(ai.voiceSource.oneShots));
    }
}
