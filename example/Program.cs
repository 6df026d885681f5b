// The start: plays BepInEx's part. It sets up the BepInEx folders, creates the plug-in's component on
// a GameObject as the loader does (so Awake runs), lets the game wake up and steps a few frames.
// Everything the plug-in logs goes to the console.
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using ValheimCuisine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
Directory.CreateDirectory(Paths.ConfigPath);

new GameObject("BepInEx_Manager").AddComponent<ValheimCuisinePlugin>();

GameObject main = new GameObject("_GameMain");
main.AddComponent<ZNet>();
main.AddComponent<ObjectDB>();
main.AddComponent<ZNetScene>();
for (int i = 0; i < 10; i++) StubHost.Step();

Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, "BrariTo.ValheimCuisine.cfg"));
