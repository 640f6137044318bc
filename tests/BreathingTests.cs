/*
 * Checks that the mod corrects the local player's count of nearby enemies: a living, active enemy
 * that is inside or touching the fear zone but was not counted gets added after about three
 * seconds, with one log line. The tests read the count straight off the FFFearRadius. An extra
 * count is left in place. An enemy re-added too often is dropped. A disabled zone, a dead player
 * or a player who is not the owner gets no change.
 */
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using Xunit;
using static World;

public class BreathingTests
{
    // The local player with a 10 m fear zone around it.
    static FFFearRadius Zone(out FFPlayer p)
    {
        Scene();
        p = Player();
        p.fearRadius = Add<FFFearRadius>("Fear", parent: p);
        var zone = p.fearRadius.gameObject.AddComponent<Collider>();
        zone.isTrigger = true;
        zone.size = new Vector3(10, 10, 10);
        return p.fearRadius;
    }

    [Fact]
    public void AMissedEnemyInsideIsCountedAfterThreeSeconds()
    {
        FFPlayer p;
        var fear = Zone(out p);
        Add<FFAICore>("Enemy", 2);
        // The count is 0 at 2.4 s and 1 at 3.1 s, so the correction runs between those times and
        // not on every frame.
        Run(2.4f);
        Assert.Equal(0, fear.EnemiesNearby);
        Run(0.7f);
        Assert.Equal(1, fear.EnemiesNearby);
        // The message carries the game's count, the true count and the count afterwards, and
        // Logged is expected to give 1 for it.
        Assert.Equal(1, Logged("fixed the enemy-nearby count: game had 0, really 1 (now 1)"));
    }

    [Fact]
    public void OnlyLivingActiveEnemiesInsideOrTouchingTheZoneAreCounted()
    {
        FFPlayer p;
        var fear = Zone(out p);
        Add<FFAICore>("Inside", 2);
        Add<FFAICore>("Outside", 8);
        Add<FFAICore>("Dead", 2).Died = true;
        Add<FFAICore>("Inactive", 2).gameObject.activeSelf = false;
        // Its own collider reaches over the zone's edge.
        var edge = Add<FFAICore>("Edge", 6.5f).gameObject.AddComponent<Collider>();
        edge.size = new Vector3(3.2f, 3.2f, 3.2f);
        Run(3.1f);
        Assert.Equal(2, fear.EnemiesNearby);

        // Counting more than are inside is left alone.
        fear.AddNearbyEnemy(Add<FFAICore>("Gone", 30));
        Run(3.1f);
        Assert.Equal(3, fear.EnemiesNearby);
    }

    [Fact]
    public void AnEnemyReAddedThreeTimesIsLeftOut()
    {
        FFPlayer p;
        var fear = Zone(out p);
        Add<FFAICore>("Enemy", 2);
        // On each pass the mod adds the missed enemy back and the test clears the count again.
        // After the third re-add the mod stops adding it, so the fourth check finds 0.
        for (int i = 0; i < 3; i++)
        {
            Run(3.1f);
            Assert.Equal(1, fear.EnemiesNearby);
            fear.ResetNearbyState();
        }
        Run(3.1f);
        Assert.Equal(0, fear.EnemiesNearby);
    }

    [Fact]
    public void ADisabledZoneADeadOrAMissingPlayerChangesNothing()
    {
        // Each case builds its own zone through Zone. With the collider disabled, the player dead
        // or the player not the owner, 3.6 s still leaves the count at 0.
        foreach (var set in new System.Action<FFPlayer>[] { p => p.fearRadius.GetComponent<Collider>().enabled = false,
                 p => p.Condition.IsDead = true, p => p.IsOwner = false })
        {
            FFPlayer p;
            var fear = Zone(out p);
            Add<FFAICore>("Enemy", 2);
            set(p);
            Run(3.6f);
            Assert.Equal(0, fear.EnemiesNearby);
        }
    }
}
