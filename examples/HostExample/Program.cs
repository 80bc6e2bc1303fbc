// Does the chainloader's part and no more: creates a GameObject, adds the plug-in (so its Awake
// binds the config and applies the patches) and ticks a few frames so its Update runs. The plug-in
// logs to the console; its .cfg file goes to BepInEx/config under the working folder.
using System;
using UnityEngine;

GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<GambleCartPack.Plugin>();
EngineLoop.Run(60);
Console.WriteLine("Config written to " + BepInEx.Paths.ConfigPath);
