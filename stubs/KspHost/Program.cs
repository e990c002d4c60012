// The example host's command line: the game folder, the scene, then the steps to play, in order.
using System;
using System.Collections.Generic;
using KspHost;

var steps = new List<string>();
string root = "ksp-game", scene = "editor";
int parts = 3, width = 640, height = 360;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--game": root = args[++i]; break;
        case "--scene": scene = args[++i]; break;
        case "--parts": parts = int.Parse(args[++i]); break;
        case "--screen": var wh = args[++i].Split('x'); width = int.Parse(wh[0]); height = int.Parse(wh[1]); break;
        case "--help":
            Console.WriteLine("KspHost [--game DIR] [--scene editor|flight] [--parts N] [--screen WxH] STEP...\n"
                + "  STEP: keys pressed together (alt+p, alt+s, alt+3, escape), click:<button text>, set:<setting>=<value>, wait:<frames>");
            return 0;
        default: steps.Add(args[i]); break;
    }
}
var game = new Game(root, scene == "flight", parts, width, height);
Console.WriteLine("game folder " + game.Root + ", " + scene + " scene, craft of " + parts + " parts, screen " + width + "x" + height);
game.Tell();
foreach (string step in steps)
{
    Console.WriteLine("> " + step);
    try { game.Run(step); }
    catch (ArgumentException e) { Console.WriteLine("  " + e.Message); return 2; }
}
Console.WriteLine("> leaving the scene");
game.Leave();
Console.WriteLine("  locks held: " + (InputLockManager.lockStack.Count == 0 ? "none" : string.Join(", ", InputLockManager.lockStack.Keys)));
return 0;
