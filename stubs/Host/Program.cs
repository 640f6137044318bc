/*
 * Stand-in for the game with its mod loader: loads the mod, loads a scene and runs five seconds of frames.
 */
using System;
using System.IO;
using MelonLoader;

var loader = new ModLoader(Path.Combine(AppContext.BaseDirectory, "MegaBugFixes.dll"), Directory.GetCurrentDirectory());
loader.LoadScene(1, "Lobby");
loader.Run(5f);
