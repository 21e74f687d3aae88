// Job 13: the healed NPC becomes Dell's bodyguard - converted with boosted speeds and body, escorts
// him, fights what threatens him (scanned, or remembered from hits), regroups, and is let go when
// the beam stops, fighting on in afterglow; unequipping puts everything back.
using Il2CppPuppetMasta;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// The class is in the Solo xUnit collection, so its tests never run in parallel with other
    /// tests of that collection. Each test builds its own TestGame and disposes of it through
    /// using.
    /// </summary>
    [Collection(Collections.Solo)]
    public class BodyguardTests
    {
        /// <summary>An enemy at the point, agroed at Dell.</summary>
        private static Npc Enemy(TestGame game, string name, Vector3 feet)
        {
            Npc enemy = Npc.Spawn(name, feet, 180f);
            enemy.AgroAt(game.World.PlayerProxy);
            return enemy;
        }

        /// <summary>Started, deployed, and the beam held on the patient for a few frames.</summary>
        private static void Guard(TestGame game)
        {
            // Tests made with start: false spawn their NPCs first and are started here, so the mod
            // begins with those NPCs already in the world. A game that has already started is not
            // started again.
            if (game.World.Mod == null) game.Start();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(3);
        }

        [Fact]
        public void TheHealedNpcBecomesAGuardWithABoostedBodyThatNeverCompounds()
        {
            using var game = new TestGame();
            Npc guard = game.Patient;
            // Stun and an unbalance timer are set before the heal so that the checks after it can
            // show that conversion clears both. locoState UP marks him as standing, which the limp
            // check at the end relies on.
            guard.Health.stun_spine = 0.7f;
            guard.Legs._unbalancedTimer = 1f;
            guard.Nav.locoState = BehaviourBaseNav.LocoState.UP;
            Guard(game);
            game.Run(2f);

            // This runs twice, and the values after the second heal must equal the first ones.
            // That shows the boost is taken from the recorded originals and not stacked:
            // agroedSpeed must land on 4 from its own 2 both times.
            void AssertBoosted()
            {
                Assert.Equal(new[] { 4f, 360f, 2f, 240f, 5f }, new[] { guard.Nav.agroedSpeed, guard.Nav.agroedAngSpeed, guard.Nav.roamSpeed, guard.Nav.roamAngSpeed, guard.Legs.engagedSpeed });
                Assert.Equal(new[] { 3f, 150f, 0.5f, 0.5f, 3f, 3f }, new[] { guard.Puppet.knockOutDistance, guard.PuppetMaster.muscleSpring, guard.Puppet.getUpDelay, guard.Puppet.minGetUpDuration, guard.Puppet.regainPinSpeed, guard.Puppet.collisionResistance.floatValue });
                Assert.Equal(new[] { 12f, 18f, 9f }, new[] { guard.Health.minHeadImpact, guard.Health.minSpineImpact, guard.Health.minLimbImpact });
            }
            AssertBoosted();
            Assert.Equal(0f, guard.Health.stun_spine);
            Assert.Equal(0f, guard.Legs._unbalancedTimer);
            Assert.Equal(0.5f, guard.Puppet.immunity);

            // Let go with no threat: its own settings at once.
            game.Player.Right.TriggerDown = false;
            game.Frames(2);
            // These are the values the boost replaced, for example agroedSpeed 2 against the
            // boosted 4 and muscleSpring 100 against 150.
            Assert.Equal(new[] { 2f, 1f, 2.5f }, new[] { guard.Nav.agroedSpeed, guard.Nav.roamSpeed, guard.Legs.engagedSpeed });
            Assert.Equal(new[] { 1f, 100f, 2f, 1f }, new[] { guard.Puppet.knockOutDistance, guard.PuppetMaster.muscleSpring, guard.Puppet.getUpDelay, guard.Puppet.collisionResistance.floatValue });
            Assert.Equal(4f, guard.Health.minHeadImpact);

            // Healed again, from the first recorded values.
            game.Player.Right.TriggerDown = true;
            game.Run(1f);
            AssertBoosted();

            // Gone limp (spring 0) while still up: the boost no longer writes his spring.
            guard.PuppetMaster.muscleSpring = 0f;
            game.Frames(2);
            Assert.Equal(0f, guard.PuppetMaster.muscleSpring);
        }

        [Fact]
        public void WithoutAThreatTheGuardEscortsThePlayer()
        {
            using var game = new TestGame();
            // Starting from Investigate lets the Roam check show that escorting sets the mental
            // state itself.
            game.Patient.Nav.mentalState = BehaviourBaseNav.MentalState.Investigate;
            Guard(game);
            game.Run(0.3f);
            Vector3 dell = game.Player.Chest.position;

            Assert.Equal(dell, game.Patient.Nav.PathTarget);            // 3 m away: walks to him
            Assert.Equal(dell, game.Patient.Nav.homePosition);
            Assert.Equal(BehaviourBaseNav.MentalState.Roam, game.Patient.Nav.mentalState);

            game.Patient.MoveTo(new Vector3(0f, 0f, 2f));
            game.Run(0.3f);
            Assert.Null(game.Patient.Nav.PathTarget);                   // within 2.5 m: stops
        }

        [Fact]
        public void AnNpcAgroedAtThePlayerIsTargetedAndChasedToAPointBetweenThem()
        {
            // Built with start: false so the guard can be moved and the enemy spawned before Guard
            // starts the mod.
            using var game = new TestGame(start: false);
            Npc guard = game.Patient;
            guard.MoveTo(new Vector3(0f, 0f, 4.5f));
            // Set to a shooting mode first, so the later switch to Walking proves the mod rewrites
            // it.
            guard.Legs.engagedMode = BehaviourPowerLegs.EngagedMode.GroundDistanceShoot;
            Npc enemy = Enemy(game, "Enemy", new Vector3(2f, 0f, 3f));
            Guard(game);
            game.Run(0.5f);

            Assert.Equal(enemy.Proxy, guard.Sensors.target);
            Assert.Contains(enemy.Proxy, guard.Sensors.TrpList);
            Assert.Equal(BehaviourBaseNav.MentalState.Agroed, guard.Nav.mentalState);
            Assert.Equal(BehaviourPowerLegs.EngagedMode.Walking, guard.Legs.engagedMode);
            Assert.Equal(0.3f, guard.Legs.desiredDistance);
            // A metre from the enemy toward Dell, so the guard ends up between them.
            Vector3 toDell = game.Player.Chest.position - enemy.Chest.position;
            toDell.y = 0f;
            // The enemy's feet are at (2, 0, 3), and the other tests' distances place the player
            // at the origin. If the chests stand over the feet, the flat offset is (-2, 0, -3)
            // over 3.61, about (-0.55, 0, -0.83), so the target sits near x 1.45, z 2.17 at the
            // enemy's chest height.
            Vector3 expected = enemy.Chest.position + toDell.normalized;
            Assert.True((guard.Nav.PathTarget.Value - expected).magnitude < 0.01f);
        }

        [Fact]
        public void OnlyHarmfulAggressiveNpcsAgroedAtThePlayerOrTheGuardWithin15MetresAreThreats()
        {
            using var game = new TestGame(start: false);
            // Each NPC here breaks one rule in the test name. Calm has the player as target but
            // was never agroed. Timid's aggression is cut to 0.4. The omniwheel with no melee
            // cooldown counts as harmless. Far stands 16 m off. Busy is agroed at Calm rather than
            // at the player or the guard.
            Npc calm = Npc.Spawn("Calm", new Vector3(-2f, 0f, 5f));
            calm.Sensors.target = game.World.PlayerProxy;
            Enemy(game, "Timid", new Vector3(-3f, 0f, 4f)).Health.aggression = 0.4f;
            Npc harmless = Npc.Spawn("Harmless", new Vector3(3f, 0f, 4f), 180f, NpcKind.Omniwheel);
            harmless.Omniwheel.meleeCooldown = 0f;
            harmless.AgroAt(game.World.PlayerProxy);
            Enemy(game, "Far", new Vector3(0f, 0f, -16f));
            Npc busy = Npc.Spawn("Busy", new Vector3(4f, 0f, 2f));
            busy.AgroAt(calm.Proxy);
            Guard(game);
            game.Run(1f);
            Assert.Null(game.Patient.Sensors.target);

            // A rival agroed at the guard itself, engaged, and about 7.2 m from the player (√(16 +
            // 36)) does count.
            Npc rival = Npc.Spawn("Rival", new Vector3(-4f, 0f, 6f), 180f);
            rival.AgroAt(game.Patient.Proxy);
            rival.Nav.mentalState = BehaviourBaseNav.MentalState.Engaged;
            game.Run(0.5f);
            Assert.Equal(rival.Proxy, game.Patient.Sensors.target);
        }

        [Fact]
        public void TheNearestThreatWinsByMoreThanAMetreAndAGoneOneIsForgotten()
        {
            using var game = new TestGame(start: false);
            Npc a = Enemy(game, "A", new Vector3(-3f, 0f, 5.2f));      // 6.0 m from Dell
            Guard(game);
            game.Run(0.5f);
            Assert.Equal(a.Proxy, game.Patient.Sensors.target);

            Npc b = Enemy(game, "B", new Vector3(3f, 0f, 4.6f));       // 5.5 m: not enough nearer
            game.Run(0.5f);
            Assert.Equal(a.Proxy, game.Patient.Sensors.target);
            b.MoveTo(new Vector3(3f, 0f, 3.87f));                      // 4.9 m
            // At 5.5 m, B was only 0.5 m nearer than A and lost. At 4.9 m it is 1.1 m nearer, past
            // the one-metre margin, so it takes over.
            game.Run(0.5f);
            Assert.Equal(b.Proxy, game.Patient.Sensors.target);

            // A downed threat is dropped, and the guard falls back to A, which is still a threat.
            b.Down();
            game.Run(0.5f);
            Assert.Equal(a.Proxy, game.Patient.Sensors.target);
            a.MoveTo(new Vector3(0f, 0f, -31f));                      // beyond 30 m
            game.Run(0.5f);
            Assert.Null(game.Patient.Sensors.target);
            // With no threat left, the guard returns to escorting the player.
            Assert.Equal(game.Player.Chest.position, game.Patient.Nav.PathTarget);
        }

        [Fact]
        public void InReachTheGuardSwingsAndALandedLungePunchDeals12Percent()
        {
            using var game = new TestGame(start: false);
            Npc guard = game.Patient;
            Npc enemy = Enemy(game, "Enemy", new Vector3(1.3f, 0f, 3f));   // 0.7 m past the body allowance
            Guard(game);
            // RunUntil gives the guard up to 1 s to start moving. That first movement must be the
            // lunge, fast along +x toward the enemy, with one attack counted.
            Assert.True(game.World.RunUntil(() => guard.Brain.Velocity != Vector3.zero, 1f));
            Assert.True(guard.Brain.Velocity.x > 2.9f);                   // lunging at the enemy
            Assert.Equal(1, guard.Legs.Attacks);

            // From x 0.45 to the enemy's 1.3 is 0.85 m. Taking off the 0.6 m allowance implied by
            // the spawn comment (1.3 m less 0.7 m, for a guard at x 0) leaves 0.25 m, so from here
            // the guard swings in place.
            guard.MoveTo(new Vector3(0.45f, 0f, 3f));                    // the lunge carries him in
            game.Frames(1);
            // One frame after contact, the enemy's health falls 12 percent from a full 1 to 0.88,
            // checked to three decimals.
            Assert.Equal(0.88f, enemy.Health.cur_hp, 3);

            Vector3 lunge = guard.Brain.Velocity;
            game.Run(2f);                                                // within 0.4 m: plain swings,
            Assert.Equal(2, guard.Legs.Attacks);                         // 1.5 s apart while healed

            // The velocity is still the lunge's, so the plain swings that followed set no new one.
            Assert.Equal(lunge, guard.Brain.Velocity);
        }

        [Fact]
        public void AttackersRememberedFromHitsAreFoughtEvenWhenCalm()
        {
            using var game = new TestGame(start: false);
            Npc far = Enemy(game, "Far Ford", new Vector3(0f, 0f, -20f));
            Npc biter = Enemy(game, "Biter", new Vector3(-3f, 0f, -2f));
            Npc bystander = Npc.Spawn("Bystander", new Vector3(3f, 0f, -3f));
            Guard(game);

            // The far NPC hits the player, Biter hits the guard, and the player hits Bystander;
            // each of these three is logged as a threat with its reason.
            game.Player.ChestReceiver.ReceiveAttack(new Attack { damage = 1f, proxy = far.Proxy });
            biter.Hit(5f, far.Proxy);                                   // NPC on NPC: not Dell's business
            game.Patient.Hit(5f, biter.Proxy);
            bystander.Hit(5f, game.World.PlayerProxy);
            Assert.Contains("[PelvaBex] [threat] Far Ford - hit Dell", game.Log);
            Assert.Contains("[PelvaBex] [threat] Biter - hit Dell's guard", game.Log);
            Assert.Contains("[PelvaBex] [threat] Bystander - Dell hit it", game.Log);
            Assert.DoesNotContain(game.Log, l => l.Contains("[threat] Far Ford - hit Biter"));

            // Calm and 20 m off, the remembered attacker is still fought once the nearer ones are down.
            far.Nav.mentalState = BehaviourBaseNav.MentalState.Roam;
            biter.Down();
            bystander.Down();
            game.Run(0.5f);
            // Roaming at 20 m puts it outside the 15 m scan, so only the remembered hit makes it
            // the target.
            Assert.Equal(far.Proxy, game.Patient.Sensors.target);

            // The guard's own hit on its threat is no threat: it makes the victim turn on the guard.
            far.Hit(5f, game.Patient.Proxy);
            Assert.Equal(game.Patient.Proxy, far.Sensors.target);
            // The guard's hit also writes no threat line whose attacker name is Null Body.
            Assert.DoesNotContain(game.Log, l => l.Contains("Null Body - "));
        }

        [Fact]
        public void ARememberedAttackerIsForgottenAfter30Seconds()
        {
            using var game = new TestGame(start: false);
            Npc far = Enemy(game, "Far Ford", new Vector3(0f, 0f, -20f));
            game.Start();
            game.Run(0.6f);
            // The hit is remembered from here, and the 30 s run below carries it past the memory
            // limit before any guard is made.
            game.Player.ChestReceiver.ReceiveAttack(new Attack { damage = 1f, proxy = far.Proxy });
            far.Nav.mentalState = BehaviourBaseNav.MentalState.Roam;

            game.Run(30f);
            Guard(game);
            game.Run(0.5f);

            // Calm, 20 m away and forgotten, the far NPC is no threat at all.
            Assert.Null(game.Patient.Sensors.target);
        }

        [Fact]
        public void WhileTheRangeGraceRunsTheGuardStopsFightingAndRegroups()
        {
            using var game = new TestGame(start: false);
            Npc enemy = Enemy(game, "Enemy", new Vector3(2f, 0f, 5f));
            Guard(game);
            game.Run(0.5f);
            Assert.Equal(enemy.Proxy, game.Patient.Sensors.target);

            game.Patient.MoveTo(new Vector3(0f, 0f, 6f));               // out of the beam's range
            game.Run(0.35f);
            // 0.35 s after leaving range, the guard has dropped its target and heads back to the
            // player.
            Assert.Null(game.Patient.Sensors.target);
            Assert.Equal(game.Player.Chest.position, game.Patient.Nav.PathTarget);
            game.Run(0.65f);
            game.Patient.MoveTo(new Vector3(0f, 0f, 1.5f));             // back within 2 m
            game.Run(3.8f);
            Assert.Null(game.Patient.Sensors.target);                   // 4.8 s into the regroup
            // At 0.35 + 0.65 + 3.8 = 4.8 s the guard is still regrouping. By 5.2 s the regroup is
            // over and the enemy is targeted again, even though the guard came back within 2 m
            // long before.
            game.Run(0.4f);
            Assert.Equal(enemy.Proxy, game.Patient.Sensors.target);
        }

        [Fact]
        public void AReleasedNpcKeepsThePlayerOutOfItsTargetsWhileItsOverhealLasts()
        {
            using var game = new TestGame();
            Guard(game);
            game.Player.Right.TriggerDown = false;
            // Released with no threat, so there is no afterglow fight and only the overheal
            // remains.
            game.Frames(2);

            game.Run(1f);
            // About 1 s after release, while the overheal lasts, agro at the player is undone
            // within a frame and the player is kept out of the target list.
            game.Patient.AgroAt(game.World.PlayerProxy);
            game.Frames(1);
            Assert.Null(game.Patient.Sensors.target);
            Assert.DoesNotContain(game.World.PlayerProxy, game.Patient.Sensors.TrpList);

            game.Run(3f);                                               // past the 3.5 s of overheal
            // The runs since release add up to about 4 s (1 + 3 plus a few frames), so this time
            // the agro is kept.
            game.Patient.AgroAt(game.World.PlayerProxy);
            game.Frames(2);
            Assert.Equal(game.World.PlayerProxy, game.Patient.Sensors.target);
        }

        [Fact]
        public void ReleasedWithAThreatTheGuardFightsOnUpTo30SecondsOr30Metres()
        {
            using var game = new TestGame(start: false);
            Npc enemy = Enemy(game, "Enemy", new Vector3(2f, 0f, 5f));
            Guard(game);
            game.Run(0.5f);
            // Released while the enemy is targeted, so the guard fights on in afterglow with its
            // boosted values.
            game.Player.Right.TriggerDown = false;

            // After 29 s of afterglow the boost still holds (agroedSpeed 4). 1.5 s more reaches
            // 30.5 s, past the 30 s limit, and its own 2 is back.
            game.Run(29f);
            Assert.Equal(enemy.Proxy, game.Patient.Sensors.target);
            Assert.Equal(4f, game.Patient.Nav.agroedSpeed);
            game.Run(1.5f);
            Assert.Equal(2f, game.Patient.Nav.agroedSpeed);

            // Again, and this time the enemy goes beyond 30 m.
            game.Player.Right.TriggerDown = true;
            game.Run(0.5f);
            game.Player.Right.TriggerDown = false;
            game.Run(1f);
            Assert.Equal(4f, game.Patient.Nav.agroedSpeed);
            // 40 m is past the 30 m limit, so the afterglow ends within two frames, and
            // knockOutDistance also returns to its own 1.
            enemy.MoveTo(new Vector3(0f, 0f, 40f));
            game.Frames(2);
            Assert.Equal(2f, game.Patient.Nav.agroedSpeed);
            Assert.Equal(1f, game.Patient.Puppet.knockOutDistance);
        }

        [Fact]
        public void AnOmniwheelGuardWithAGunHoldsItsDistanceFromTheThreat()
        {
            // patient: false leaves out the usual patient, so the omniwheel at 2.5 m is the NPC
            // the beam converts.
            using var game = new TestGame(start: false, patient: false);
            Npc omni = Npc.Spawn("Omni", new Vector3(0f, 0f, 2.5f), 180f, NpcKind.Omniwheel);
            omni.Omniwheel.gun = omni.Root.AddComponent<Il2CppSLZ.Marrow.Gun>();
            Npc enemy = Enemy(game, "Enemy", new Vector3(2f, 0f, 5f));
            Guard(game);
            game.Run(0.5f);

            // Chest to chest the gap is about 3.2 m (√(4 + 6.25)) if both chests are at one
            // height. The guard adopts whatever gap it has as both its gun and follow distance and
            // sets no path, so it holds its position.
            float gap = Vector3.Distance(omni.Chest.position, enemy.Chest.position);
            Assert.Equal(Il2CppSLZ.Bonelab.BehaviourOmniwheel.EngagedMode.GroundDistanceShoot, omni.Omniwheel.engagedMode);
            Assert.Equal(gap, omni.Nav.desiredGunDistance, 3);
            Assert.Equal(gap, omni.Omniwheel.followDistance, 3);
            Assert.Null(omni.Nav.PathTarget);

            omni.MoveTo(new Vector3(0f, 0f, 4.3f));              // more than 3 m from Dell: back first
            game.Run(0.5f);
            Assert.Equal(game.Player.Chest.position, omni.Nav.PathTarget);
        }

        [Fact]
        public void UnequippingRestoresEveryGuardAndEmptiesTheThreatBook()
        {
            using var game = new TestGame(start: false);
            Npc enemy = Enemy(game, "Enemy", new Vector3(2f, 0f, 5f));
            Npc second = Npc.Spawn("Second", new Vector3(-1.5f, 0f, 3f), 180f);
            Guard(game);
            game.Run(0.5f);
            // The enemy hits the player so that the threat book holds it before unequipping.
            game.Player.ChestReceiver.ReceiveAttack(new Attack { damage = 1f, proxy = enemy.Proxy });
            game.Player.Right.TriggerDown = false;                      // the patient fights on in afterglow
            game.Frames(2);
            game.Player.Face(second.Chest.position);
            game.Player.Right.TriggerDown = true;                        // the second is the guard now
            game.Run(0.5f);
            Assert.Equal(4f, game.Patient.Nav.agroedSpeed);
            Assert.Equal(4f, second.Nav.agroedSpeed);
            // ModCall reaches the mod's ThreatBook by name, and Contains returning true confirms
            // the hit was recorded.
            Assert.True((bool)game.ModCall("ThreatBook", "Contains", enemy.Proxy));

            // Deactivating the player's avatar is how this test unequips; 0.6 s is then allowed
            // for the mod to restore everything.
            game.Player.Avatar.SetActive(false);
            game.Run(0.6f);

            Assert.Equal(2f, game.Patient.Nav.agroedSpeed);
            Assert.Equal(2f, second.Nav.agroedSpeed);
            // Both guards get their own values back, the one fighting in afterglow and the one
            // under the beam, and the threat book is emptied.
            Assert.Equal(1f, second.Puppet.knockOutDistance);
            Assert.False((bool)game.ModCall("ThreatBook", "Contains", enemy.Proxy));
        }
    }
}
