// Job 7: healing an NPC - health and limbs up to their ceilings, the overheal that holds for the
// profile's grace and then drains to full, and the melee cooldown boost.
using System.Collections.Generic;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    [Collection(Collections.Solo)]
    public class HealTests
    {
        [Fact]
        public void TheBeamHealsUpToTheCeilingAndTheOverhealDrainsAfterTheGrace()
        {
            using var game = new TestGame();
            var h = game.Patient.Health;
            // The patient starts at 0.4 hit points and 0.5 on the left arm. His right leg is set
            // to 1.2, above the 1.0 limb ceiling, to show the heal never lowers it.
            h.cur_hp = 0.4f;
            h.cur_arm_lf = 0.5f;
            h.cur_leg_rt = 1.2f;   // above the limb ceiling: never lowered
            game.Deploy();

            game.Player.Right.TriggerDown = true;
            game.Run(1f);
            // After one second of beam, 0.4 + 0.48 = 0.88. The arm heals at the same rate, 0.5 +
            // 0.48 = 0.98.
            Assert.Equal(0.88f, h.cur_hp, 2);          // HealFraction 0.48 a second
            Assert.Equal(0.98f, h.cur_arm_lf, 2);
            // After 9 s more, health is capped at 5 and the arm at 1. The leg keeps its 1.2.
            game.Run(9f);
            Assert.Equal(5f, h.cur_hp);                // Standard's ceiling
            Assert.Equal(1f, h.cur_arm_lf);
            Assert.Equal(1.2f, h.cur_leg_rt);

            game.Player.Right.TriggerDown = false;
            // After release, health holds at 5 for the whole 2.9 s.
            game.Run(2.9f);
            Assert.Equal(5f, h.cur_hp);                // the 3 s grace
            // At 3.25 s health is somewhere between the two bounds. Draining 8 a second from 5
            // would reach 1 in 0.5 s, so 0.5 s more ends exactly at 1 and goes no lower.
            game.Run(0.35f);
            Assert.InRange(h.cur_hp, 1.01f, 4.99f);    // draining, 8 a second
            game.Run(0.5f);
            Assert.Equal(1f, h.cur_hp);
        }

        [Fact]
        public void HealedNpcsGetHalfTheirMeleeCooldownBackAfterTheGrace()
        {
            using var game = new TestGame(start: false, patient: false);
            Npc legs = Npc.Spawn("Legs", new Vector3(-1f, 0f, 3f), 180f);
            Npc wheel = Npc.Spawn("Wheel", new Vector3(0.25f, 0f, 3f), 180f, NpcKind.Omniwheel);
            Npc crab = Npc.Spawn("Crab", new Vector3(1.5f, 0f, 3f), 180f, NpcKind.Crablet);
            game.Start();
            game.Deploy();

            // Each NPC is faced and beamed for three frames, then one released frame ends that
            // heal before the next NPC.
            foreach (Npc npc in new[] { legs, wheel, crab })
            {
                game.Player.Face(npc.Chest.position);
                game.Player.Right.TriggerDown = true;
                game.Frames(3);
                game.Player.Right.TriggerDown = false;
                game.Frames(1);
            }
            // Each cooldown is halved: 2 to 1 for the legs, 1.5 to 0.75 for the omniwheel, and
            // jump 1 to 0.5 for the crablet.
            Assert.Equal(1f, legs.Legs.meleeCooldown);
            Assert.Equal(0.75f, wheel.Omniwheel.meleeCooldown);
            Assert.Equal(0.5f, crab.Crablet.jumpCooldown);

            // At 3.1 s the 3 s grace has passed and every cooldown is back to its full value.
            game.Run(3.1f);
            Assert.Equal(2f, legs.Legs.meleeCooldown);
            Assert.Equal(1.5f, wheel.Omniwheel.meleeCooldown);
            Assert.Equal(1f, crab.Crablet.jumpCooldown);
        }

        [Fact]
        public void WithMoreThanEightBoostedTheLeastRecentlyHealedIsRestoredFirst()
        {
            using var game = new TestGame(start: false, patient: false);
            var npcs = new List<Npc>();
            for (int i = 0; i < 9; i++)
                npcs.Add(Npc.Spawn("Ford " + i, Quaternion.Euler(0f, -60f + 15f * i, 0f) * new Vector3(0f, 0f, 3f), 180f));
            game.Start();
            game.Deploy();

            foreach (Npc npc in npcs)
            {
                game.Player.Face(npc.Chest.position);
                game.Player.Right.TriggerDown = true;
                game.Frames(3);
                game.Player.Right.TriggerDown = false;
                game.Frames(1);
            }

            // All nine are boosted within a few frames, long before the grace ends. Only the
            // first-healed Ford is back at 2, and the other eight keep the boosted 1.
            Assert.Equal(2f, npcs[0].Legs.meleeCooldown);
            for (int i = 1; i < 9; i++) Assert.Equal(1f, npcs[i].Legs.meleeCooldown);
        }
    }
}
