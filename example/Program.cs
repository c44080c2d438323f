// Plays the host's part, as BepInEx and the game do: the chainloader loads the plug-in, the scene
// starts, the local player spawns, some frames run, and the log is printed to the console.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

Paths.SetRoot(Path.Combine(Path.GetTempPath(), "advanced-equipment-example"));
BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
Chainloader.Start(typeof(AdvancedEquipment.AdvancedEquipmentPlugin));
Game.StartScene();
Game.SpawnPlayer();
EngineLoop.Run(100);
Game.EndScene();
Chainloader.Stop();
