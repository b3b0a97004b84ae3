// The start: creates the scene's one object with the game's RacingGame component and runs the engine stand-in's frame loop until the game quits.
// Standard input carries the input device's commands (screen, click, type, key, hold, wait, quit), one a line.
using System.Threading;
using UnityEngine;

new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) Device.Command(line); }) { IsBackground = true }.Start();
EngineHost.Boot(typeof(FentaTra.RacingGame).Assembly, () => new GameObject("Soltero Game").AddComponent<FentaTra.RacingGame>());
return EngineHost.Run();
