// The host's part: loads the plugin the way the mod loader does, loads the game's content, starts
// a run that enters the shop and runs frames until the shop is generated, stocked and settled. The
// plugin's log is printed to the console as it goes.
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<REPO1v1.REPO1v1>();
GameContent.Load();
RunManager.instance.ChangeLevel(true, false);
while (!LevelGenerator.Instance.Generated)
    EngineLoop.Step();
EngineLoop.Run(1f);
System.Console.WriteLine($"Settings: {BepInEx.Paths.ConfigPath}");
