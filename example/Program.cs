// The example program: builds the world, starts the mod through the MelonLoader stand-in, plays
// the session and quits. Flags: --fusion (LabFusion loaded and a server open, with a networked
// player), --highalert (the HighAlert AI mod started with the game).
using System;
using System.Linq;
using PelvaBex.Example;

bool fusion = args.Contains("--fusion");
bool highAlert = args.Contains("--highalert");
foreach (string unknown in args.Where(a => a != "--fusion" && a != "--highalert"))
{
    Console.Error.WriteLine("unknown flag " + unknown + " (use --fusion, --highalert)");
    return 2;
}

World world = World.Build(fusion, highAlert);
if (world.Start() == null) return 1;
Session.Play(world, Console.Out);
world.Quit();
return 0;
