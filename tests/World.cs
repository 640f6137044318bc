// Builds scenes from the stand-ins and drives the mod through the loader, once per test run.
using System;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2Cppmadeinfairyland.forsakenfrontiers.actor.player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared helpers that every test class imports. The one loader and its temporary folder last for
/// the whole run, which is why test parallelisation is turned off.
/// </summary>
static class World
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("megabugfixes").FullName;
    /// <summary>
    /// Static fields are set in order of declaration, so Dir already exists when Load uses it.
    /// </summary>
    public static readonly ModLoader Loader = Load();

    static ModLoader Load()
    {
        // A persistent save for the rank fix to back up at load, beside ten older backups.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Dir, "PersistentData")).FullName,
            "fairy engine PersistentData.fs"), "save");
        var backups = Directory.CreateDirectory(Path.Combine(Dir, "UserData", "MegaBugFixes", "Backups")).FullName;
        // Ten older backups with day digits 0 to 9, so one more copy at load leaves the oldest to
        // be dropped.
        for (int i = 0; i < 10; i++) File.WriteAllText(Path.Combine(backups, "PersistentData_2020-01-0" + i + "_00-00-00.fs"), "old");
        // The mod's assembly is loaded from beside the test assembly, with Dir as its root folder.
        return new ModLoader(Path.Combine(AppContext.BaseDirectory, "MegaBugFixes.dll"), Dir);
    }

    /// <summary>
    /// Notices are cleared so that each test counts only its own.
    /// </summary>
    public static void Scene() { Loader.LoadScene(1, "Test"); Loader.Notices.Clear(); }
    public static void Run(float seconds) { Loader.Run(seconds); }
    /// <summary>
    /// Counts log lines that contain the text anywhere, not only lines equal to it.
    /// </summary>
    public static int Logged(string text) { return Loader.Mod.LoggerInstance.Lines.Count(l => l.Contains(text)); }

    public static MelonPreferences_Entry<bool> Switch(string id)
    {
        // Single throws if the category or the entry is missing or appears twice.
        return (MelonPreferences_Entry<bool>)MelonPreferences.Categories.Single(c => c.Identifier == "MegaBugFixes")
            .Entries.Single(e => e.Identifier == id);
    }

    public static T Add<T>(string name, float x = 0, float y = 0, float z = 0, Component parent = null) where T : Component, new()
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform);
        // Setting position places the object in world space, so it sits at the given coordinates
        // whatever its parent.
        go.transform.position = new Vector3(x, y, z);
        return go.AddComponent<T>();
    }

    public static FFPlayer Player(float x = 0, float y = 0, float z = 0)
    {
        var p = Add<FFPlayer>("Player", x, y, z);
        // Marked as owned, which makes this the local player in these tests.
        p.IsOwner = true;
        return p;
    }

    // A 20 m square floor whose top is at the given height.
    public static Collider Floor(float x = 0, float top = 0)
    {
        // Centred half a metre below top and 1 m tall, so its upper face is at top. It spans 10 m
        // each way from x and from z 0.
        var c = Add<Collider>("Floor", x, top - 0.5f);
        c.size = new Vector3(20, 1, 20);
        return c;
    }
}
