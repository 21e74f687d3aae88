// The short session the example plays, as a user would with the controllers: deploy with a double
// tap of B, wait for the gun to charge, heal the NPC ahead for three seconds while an enemy comes
// at Dell (the healed NPC guards him; with HighAlert, with a pistol and backup), revive a downed one
// (with LabFusion, then heal the networked player for two, revive him once he is down, and take
// a punch from him), put the gun away with another double tap, then respawn and crash-save with the
// owner's gestures.
using System;
using System.IO;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

namespace PelvaBex.Example
{
    public static class Session
    {
        /// <summary>Holds a button for a few frames, then lets go for a few.</summary>
        public static void Tap(World world, Action<bool> button)
        {
            button(true);
            world.Frames(3);
            button(false);
            world.Frames(6);
        }

        /// <summary>Two taps of B on the controller, 0.1 s apart.</summary>
        public static void DoubleTapB(World world, OpenController controller)
        {
            Tap(world, down => controller.BButtonDown = down);
            Tap(world, down => controller.BButtonDown = down);
        }

        /// <summary>The gun animator has played a second of its deploy clip.</summary>
        public static bool GunReady(World world)
        {
            Animator gun = world.Player.Gun;
            AnimatorStateInfo info = gun.GetCurrentAnimatorStateInfo(0);
            return info.IsName(DellRig.DeployingState) && info.normalizedTime * info.length >= 1f;
        }

        /// <summary>Holds the trigger for the given seconds, then releases it for half a second.</summary>
        public static void Fire(World world, float seconds)
        {
            world.Player.Right.TriggerDown = true;
            world.Run(seconds);
            world.Player.Right.TriggerDown = false;
            world.Run(0.5f);
        }

        public static void Play(World world, TextWriter output)
        {
            Npc npc = world.Patient;
            npc.Health.cur_hp = 0.4f;
            npc.Health.cur_arm_lf = npc.Health.cur_leg_rt = 0.5f;
            output.WriteLine("NPC health before: " + Describe(npc));

            world.Run(0.2f);
            DoubleTapB(world, world.Player.Right);
            world.RunUntil(() => GunReady(world), 3f);
            world.Frames(2);
            output.WriteLine("Gun: " + Describe(world));
            // An enemy comes at Dell from just behind the patient, who becomes the guard once healed.
            Npc enemy = Npc.Spawn("Enemy Ford", new Vector3(0.8f, 0f, 4.2f), 180f, NpcKind.PowerLegs, TriggerRefProxy.NpcType.FORD);
            enemy.AgroAt(world.PlayerProxy);
            Gun pistol = null;
            Npc kin = null;
            if (world.HighAlert)
            {
                // With HighAlert the patient holds a pistol, and another Null Body stands by.
                pistol = HighAlertWorld.GiveGun(npc);
                kin = Npc.Spawn("Null Body 2", new Vector3(-2.5f, 0f, 4.5f), 180f);
            }
            world.Player.Right.TriggerDown = true;
            world.Run(3f);
            output.WriteLine("Beam: " + DescribeBeam(world));
            output.WriteLine("Guard: " + DescribeGuard(npc, enemy));
            if (world.HighAlert)
                output.WriteLine("HighAlert: the guard fired " + pistol.ShotsFired + " shots, " + kin.Root.name
                    + (kin.Sensors.target == enemy.Proxy ? " came to help against " + enemy.Root.name : " stayed put"));
            // The enemy lands a punch on Dell: he is remembered as an attacker.
            world.Player.ChestReceiver.ReceiveAttack(new Attack { damage = 1f, proxy = enemy.Proxy });
            world.Player.Right.TriggerDown = false;
            world.Run(0.5f);

            // A downed NPC lies to the left; nobody has healed him, so the beam revives him at once.
            Npc downed = Npc.Spawn("Downed Ford", new Vector3(-2f, 0f, 2.5f), 90f);
            downed.Down();
            output.WriteLine("Downed NPC before: " + Describe(downed) + (downed.Brain.isDead ? ", dead" : ""));
            world.Player.Face(downed.Chest.position);
            Fire(world, 1f);
            output.WriteLine("Downed NPC after: " + Describe(downed) + (downed.Brain.isDead ? ", dead" : ", standing"));
            world.Player.Face(npc.Chest.position);

            if (world.Remote != null)
            {
                output.WriteLine("Networked player health before: " + Describe(world.Remote.Health));
                world.Player.Face(world.Remote.Rig.transform.position);
                Fire(world, 2f);
                output.WriteLine("Networked player health after: " + Describe(world.Remote.Health));
                // He goes down; healed moments ago, so the revive RPC goes out after a 6 s channel.
                world.Remote.Health.TakeDamage(world.Remote.Health.curr_Health);
                Fire(world, 6.5f);
                world.Player.Face(npc.Root.transform.position);
                FusionWorld.PunchDell(world);
                output.WriteLine("Fusion: " + FusionWorld.Describe(world));
            }

            DoubleTapB(world, world.Player.Right);
            world.Run(1.5f);
            output.WriteLine("Gun: " + Describe(world));
            output.WriteLine("NPC health after: " + Describe(npc));

            // The owner's gestures: respawn (left grip and trigger held, Y twice), then a crash save
            // (grip, trigger and B held on both controllers).
            DellRig p = world.Player;
            p.Health.checkpoint = new Vector3(0f, 0f, -5f);
            p.Health.TakeDamage(6f);
            p.Left.GripDown = p.Left.TriggerDown = true;
            DoubleTapB(world, p.Left);
            p.Left.GripDown = p.Left.TriggerDown = false;
            output.WriteLine("After the respawn: health " + Describe(p.Health) + ", at " + p.Rig.transform.position);
            p.Left.GripDown = p.Left.TriggerDown = p.Left.BButtonDown = true;
            p.Right.GripDown = p.Right.TriggerDown = p.Right.BButtonDown = true;
            world.Frames(3);
            p.Left.GripDown = p.Left.TriggerDown = p.Left.BButtonDown = false;
            p.Right.GripDown = p.Right.TriggerDown = p.Right.BButtonDown = false;
            world.Run(1f);
            foreach (var load in Il2CppSLZ.Marrow.SceneStreaming.SceneStreamer.Loads)
                output.WriteLine("Level loaded: " + load.Level + " (loading screen " + load.LoadScreen + ")");
        }

        /// <summary>The gun's animator state, the deploy and retract sounds, and the right hand.</summary>
        public static string Describe(World world)
        {
            DellRig p = world.Player;
            return p.Gun.CurrentState + ", deploy sound " + p.Sound("SFX_Deploy").PlayCount + "x, retract sound "
                + p.Sound("SFX_Retract").PlayCount + "x, right hand " + (p.RightHand.GrabLock ? "locked" : "free")
                + " (hover radius " + p.RightHand.HoverSphereRadius.ToString("0.00") + ")";
        }

        /// <summary>The beam particle, the Healing bool, the start sound and where the anchor is.</summary>
        public static string DescribeBeam(World world)
        {
            DellRig p = world.Player;
            return (p.Beam.isPlaying ? "on" : "off") + ", Healing " + p.BeamAnimator.GetBool("Healing")
                + ", start sound " + p.Sound("SFX_BeamStart").PlayCount + "x, anchor at " + p.Anchor.position;
        }

        /// <summary>Whom the guard targets, his swings, and his speed and puppet against the enemy's.</summary>
        public static string DescribeGuard(Npc guard, Npc enemy) =>
            (guard.Sensors.target == enemy.Proxy ? "targets " + enemy.Root.name : "no target") + ", " + guard.Nav.mentalState
            + ", " + guard.Legs.Attacks + " swings, agroed speed " + guard.Nav.agroedSpeed.ToString("0.0") + " (the enemy's "
            + enemy.Nav.agroedSpeed.ToString("0.0") + "), knock-out distance " + guard.Puppet.knockOutDistance.ToString("0.0")
            + ", head impact " + guard.Health.minHeadImpact.ToString("0.0");

        public static string Describe(Npc npc) =>
            "hp " + npc.Health.cur_hp.ToString("0.00") + ", arms " + npc.Health.cur_arm_lf.ToString("0.00")
            + "/" + npc.Health.cur_arm_rt.ToString("0.00") + ", legs " + npc.Health.cur_leg_lf.ToString("0.00")
            + "/" + npc.Health.cur_leg_rt.ToString("0.00");

        public static string Describe(Player_Health health) =>
            health.curr_Health.ToString("0.00") + " of " + health.max_Health.ToString("0.00");
    }
}
