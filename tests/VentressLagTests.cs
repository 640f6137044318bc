/*
 * Tests the mod making the Ventress remember answers to its path, navigation and vent queries for
 * a short time. OnFloor builds an AI on a floor that a test can disable. A repeated query that
 * still answers true once the floor is gone shows a remembered answer, and false shows a fresh
 * one. Other tests cover the spacing of replans, the FixVentressLag switch, and the regular report
 * of slow ticks.
 */
using System.Diagnostics;
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.ai.ventress;
using Xunit;
using static World;

public class VentressLagTests
{
    /// <summary>
    /// Disabling this floor makes fresh path queries fail.
    /// </summary>
    static Collider _floor;

    // A scene with a 20 m floor whose top is at y 0, and an AI of the given kind on it.
    static T OnFloor<T>() where T : FFAICore, new()
    {
        Scene();
        _floor = Floor();
        return Add<T>("AI");
    }

    static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

    [Fact]
    public void RepeatedPathQueriesAreAnsweredFromMemory()
    {
        var v = OnFloor<FFVentressAI>();
        Assert.True(v.HasCompletePathTo(V(3, 0, 3)));
        _floor.enabled = false;
        Run(0.7f);
        // A nearby point still gets the answer remembered 0.7 s ago; by 0.8 s that answer has
        // expired.
        Assert.True(v.HasCompletePathTo(V(3.2f, 0.3f, 2.9f)));
        Run(0.1f);
        Assert.False(v.HasCompletePathTo(V(3, 0, 3)));
    }

    [Fact]
    public void EveryPathQueryOfTheVentressAloneIsRemembered()
    {
        var v = OnFloor<FFVentressAI>();
        var other = Add<FFAICore>("Other");
        Vector3 p = V(0, 0, 0), at = V(5, 1, 5);
        Assert.True(v.IsLocationNavigable(at, 20) && v.sv_HasValidPath(at, 30, 0) && v.FindClosestNavigablePosition(at, ref p));
        // The shorter distance limits fail, and they are remembered apart from the longer limits,
        // which still answer true below.
        Assert.False(v.IsLocationNavigable(at, 0.5f) || v.sv_HasValidPath(at, 5, 0));
        // A plain FFAICore asks afresh each time, so it fails as soon as the floor is off.
        Assert.True(other.HasCompletePathTo(at));
        _floor.enabled = false;
        Vector3 q = V(9, 9, 9);
        Assert.True(v.IsLocationNavigable(at, 20) && v.sv_HasValidPath(at, 30, 0) && v.FindClosestNavigablePosition(at, ref q));
        // The remembered closest position is written back through ref and matches the one found
        // while the floor was on.
        Assert.Equal(p.ToString("F2"), q.ToString("F2"));
        Assert.False(other.HasCompletePathTo(at));
        Run(0.8f);
        Assert.False(v.IsLocationNavigable(at, 20) || v.sv_HasValidPath(at, 30, 0) || v.FindClosestNavigablePosition(at, ref q));

        Switch("FixVentressLag").Value = false;
        try
        {
            _floor.enabled = true;
            // With the switch off, the Ventress also asks afresh each time.
            Assert.True(v.HasCompletePathTo(at));
            _floor.enabled = false;
            Assert.False(v.HasCompletePathTo(at));
        }
        finally { Switch("FixVentressLag").Value = true; }
    }

    [Fact]
    public void VentsAreRememberedForLongerButNoVentNeverAndReplansAreSpaced()
    {
        var v = OnFloor<FFVentressAI>();
        // There is no vent yet. The next query finds a newly added vent at once, so an empty
        // result is not remembered.
        Assert.Null(v.FindNearestVent(V(0, 0, 0)));
        var far = Add<FFVent>("Far", 10);
        Assert.Same(far, v.FindNearestVent(V(0, 0, 0)));
        Assert.Same(far, v.FindNearestVentByElevation(V(0, 0, 0), 2));
        var near = Add<FFVent>("Near", 1);
        // At 1.4 s the remembered far vent is still returned, while a different elevation argument
        // is asked afresh and finds the near vent. By 1.6 s the remembered answer has expired.
        Run(1.4f);
        Assert.Same(far, v.FindNearestVent(V(0, 0, 0)));
        Assert.Same(far, v.FindNearestVentByElevation(V(0, 0, 0), 2));
        Assert.Same(near, v.FindNearestVentByElevation(V(0, 0, 0), 3));
        Run(0.2f);
        Assert.Same(near, v.FindNearestVent(V(0, 0, 0)));

        v.Target = Add<Il2Cppmadeinfairyland.forsakenfrontiers.actor.player.FFPlayer>("Target", 2, 5);
        v.sv_SetWaypointToNonNavigableTarget();
        // The waypoint keeps the target's x but sits at height 0.
        Assert.Equal("(2.0, 0.0, 0.0)", v.Waypoint.ToString("F1"));
        v.Target.transform.position = V(4, 5, 0);
        // A replan 0.4 s later keeps the old waypoint, and one 0.6 s after the first moves it to
        // the target's new x.
        Run(0.4f);
        v.sv_SetWaypointToNonNavigableTarget();
        Assert.Equal(2f, v.Waypoint.x);
        Run(0.2f);
        v.sv_SetWaypointToNonNavigableTarget();
        Assert.Equal(4f, v.Waypoint.x);
    }

    [Fact]
    public void SlowTicksAreReportedEachFifteenSeconds()
    {
        var v = OnFloor<FFVentressAI>();
        v.Target = Add<Il2Cppmadeinfairyland.forsakenfrontiers.actor.player.FFPlayer>("Target", 0, 5, 30);
        Run(15f);
        // Reports already logged in the first 15 s are counted so that only new ones are compared.
        int reports = Logged("[VentressLag] last 15 s: ");
        var clock = Stopwatch.StartNew();
        // 400 ms of back-to-back ticks gives the next report slow ticks to list.
        while (clock.ElapsedMilliseconds < 400) { v.sv_AITick(); v.ActorTick(); }
        Run(15f);
        Assert.Equal(reports + 1, Logged("[VentressLag] last 15 s: "));
        // The report names the slow Ventress tick once.
        Assert.Equal(1, Logged("Ventress sv_AITick (total)"));
        Run(15f);
        // A quiet 15 s after that logs no report.
        Assert.Equal(reports + 1, Logged("[VentressLag] last 15 s: "));
    }
}
