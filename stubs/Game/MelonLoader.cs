/*
 * Stand-in for the mod loader: the mod base class, its logger, preferences and environment, the
 * MelonInfo attribute, and ModLoader, the loader's part of the start, used by stubs/Host and the tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name;

        /// <summary>
        /// The version and display name are dropped here, unlike MelonLoader, whose attribute keeps
        /// the version as a property.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version) { SystemType = type; Name = name; }
    }

    public class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            // Every line logged, for the tests to read.
            public readonly List<string> Lines = new List<string>();

            public Instance(string name) { _name = name; }

            public void Msg(string txt)
            {
                var line = "[" + _name + "] " + txt;
                Lines.Add(line);
                Console.WriteLine(line);
            }
        }
    }

    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public class MelonPreferences_Entry
    {
        public string Identifier;
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value;
    }

    public class MelonPreferences_Category
    {
        public string Identifier;
        public readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        /// <summary>
        /// Each entry here starts at default_value and display_name is ignored, unlike MelonLoader,
        /// which fills an entry from its preferences file when a saved value exists.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            Entries.Add(e);
            return e;
        }
    }

    public static class MelonPreferences
    {
        public static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            var c = new MelonPreferences_Category { Identifier = identifier };
            Categories.Add(c);
            return c;
        }
    }

    // Loads a mod as the loader does, then drives it through scene loads and frames.
    public class ModLoader
    {
        public readonly MelonMod Mod;
        // Each notice text OnGUI has drawn, once, in the order first drawn.
        public readonly List<string> Notices = new List<string>();

        // The user-data folder and the persistent-data path are folders of workDir.
        public ModLoader(string modAssembly, string workDir)
        {
            Utils.MelonEnvironment.UserDataDirectory = Directory.CreateDirectory(Path.Combine(workDir, "UserData")).FullName;
            Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(workDir, "PersistentData")).FullName;
            var info = Assembly.LoadFrom(modAssembly).GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            // No patches are applied here, unlike MelonLoader, which by default patches the mod's
            // assembly through its Harmony attributes when it loads the mod.
            Mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mod.OnInitializeMelon();
        }

        public void LoadScene(int buildIndex, string sceneName)
        {
            GameObject.UnloadScene();
            Mod.OnSceneWasLoaded(buildIndex, sceneName);
        }

        public void Run(float seconds, float frame = 1f / 64)
        {
            for (float t = 0; t < seconds; t += frame)
            {
                Time.time += frame;
                Time.unscaledTime += frame;
                Mod.OnUpdate();
                GUI.Drawn.Clear();
                Mod.OnGUI();
                foreach (var text in GUI.Drawn.Where(d => !Notices.Contains(d)).Distinct().ToList())
                {
                    Notices.Add(text);
                    Console.WriteLine("notice: " + text);
                }
            }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; internal set; }
    }
}
