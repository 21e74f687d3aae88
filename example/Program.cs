// The example program: builds the world, starts the mod through the MelonLoader stand-in, plays
// the session and quits. Flag: --fusion (LabFusion loaded and a server open, with a networked
// player).
using System;
using System.Linq;
using PelvaBex.Example;

bool fusion = args.Contains("--fusion");
foreach (string unknown in args.Where(a => a != "--fusion"))
{
    Console.Error.WriteLine("unknown flag " + unknown + " (use --fusion)");
    return 2;
}

World world = World.Build(fusion);
if (world.Start() == null) return 1;
Session.Play(world, Console.Out);
world.Quit();
return 0;
