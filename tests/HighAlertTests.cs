// Job 14, with HighAlert: the traits hooked at the first guard tick - loyalty, the gunslinger, the
// weapon search, the look at Dell - and the kin called for backup.
using HighAlert;
using HighAlert.AI;
using HighAlert.Behavior;
using HighAlert.Combat;
using HighAlert.Data;
using HighAlert.MonoBehaviours;
using Il2CppPuppetMasta;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// Tests in the HighAlert collection run apart from the other collections.
    /// </summary>
    [Collection(Collections.HighAlert)]
    public class HighAlertTests
    {
        /// <summary>
        /// A PowerLegs FORD agroed at Dell's proxy: a ready-made threat for the guard.
        /// </summary>
        private static Npc Ford(TestGame game, string name, Vector3 feet)
        {
            Npc enemy = Npc.Spawn(name, feet, 180f, NpcKind.PowerLegs, TriggerRefProxy.NpcType.FORD);
            enemy.AgroAt(game.World.PlayerProxy);
            return enemy;
        }

        /// <summary>
        /// Start is called here, so callers must construct TestGame with start: false. The trigger
        /// is left held, keeping the patient guarding.
        /// </summary>
        private static void Guard(TestGame game, float seconds = 0.5f)
        {
            game.Start();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Run(seconds);
        }

        /// <summary>
        /// Looks up Bodyguard.IsHelper through ModCall with the NPC's nav behaviour and casts the
        /// result to bool.
        /// </summary>
        private static bool IsHelper(TestGame game, Npc npc) => (bool)game.ModCall("Bodyguard", "IsHelper", npc.Nav);

        [Fact]
        public void TheGuardHooksEveryTraitShootsItsThreatAndCallsForBackup()
        {
            using var game = new TestGame(start: false, highAlert: true);
            Npc enemy = Ford(game, "Enemy", new Vector3(2f, 0f, 5f));
            Npc kin = Npc.Spawn("Kin", new Vector3(-3f, 0f, 6f), 180f);
            game.Patient.MoveTo(new Vector3(0f, 0f, 2.5f));
            Gun pistol = HighAlertWorld.GiveGun(game.Patient);
            Guard(game);
            game.Run(1.5f);

            // Exactly one detection line must appear. It lists the hooked traits, and none of them
            // may be reported MISSING.
            string traits = Assert.Single(game.Log, l => l.StartsWith("[PelvaBex] [highalert] HighAlert 2.4.0 detected - "));
            Assert.DoesNotContain("MISSING", traits);
            Assert.True(pistol.ShotsFired > 0);
            // Kin is called for backup: its target becomes the guard's threat and it counts as a
            // helper.
            Assert.Equal(enemy.Proxy, kin.Sensors.target);
            Assert.True(IsHelper(game, kin));
        }

        [Fact]
        public void LoyalGuardsNeverFleeCalmRegroupOrInvestigateAndNeitherDoHelpers()
        {
            using var game = new TestGame(start: false, highAlert: true);
            Npc enemy = Ford(game, "Enemy", new Vector3(2f, 0f, 5f));
            Npc kin = Npc.Spawn("Kin", new Vector3(-3f, 0f, 6f), 180f);
            // The bystander is a FORD spawned facing the other way behind Dell. Nothing ties it to
            // the guard, so it serves as the control.
            Npc bystander = Npc.Spawn("Bystander", new Vector3(4f, 0f, -2f), 0f, NpcKind.PowerLegs, TriggerRefProxy.NpcType.FORD);
            Guard(game);
            VoidMind guard = HighAlertWorld.MindOf(game.Patient), helper = HighAlertWorld.MindOf(kin), other = HighAlertWorld.MindOf(bystander);
            Vector3 noise = new Vector3(10f, 0f, 10f);

            // The guard and the helper both look for no friend to regroup with. Neither an
            // investigate order nor a broadcast moves their path to the noise.
            foreach (VoidMind mind in new[] { guard, helper })
            {
                Assert.False(PuppetMasterHelper.FindClosestFriend(mind.BaseNav, 50f, out _));
                mind.Investigate(noise);
                mind.ReceiveBroadcast(noise);
                Assert.NotEqual(noise, mind.BaseNav.PathTarget);
            }
            // Calming the guard's aggression leaves his target on the enemy, and at 0.1 hit points
            // he does not flee.
            guard.CalmAggression();
            Assert.Equal(enemy.Proxy, game.Patient.Sensors.target);
            game.Patient.Health.cur_hp = 0.1f;
            game.Frames(1);
            Assert.False(guard.Fleeing);

            // Anyone else does all of it.
            Assert.True(PuppetMasterHelper.FindClosestFriend(bystander.Nav, 50f, out _));
            other.ReceiveBroadcast(noise);
            Assert.Equal(noise, bystander.Nav.PathTarget);
            other.CalmAggression();
            Assert.Equal(BehaviourBaseNav.MentalState.Roam, bystander.Nav.mentalState);
            bystander.Health.cur_hp = 0.1f;
            game.Frames(1);
            Assert.True(other.Fleeing);

            // Released with its threat, the patient still never flees.
            game.Player.Right.TriggerDown = false;
            game.Frames(2);
            game.Patient.Health.cur_hp = 0.1f;
            game.Frames(1);
            Assert.False(guard.Fleeing);
        }

        [Fact]
        public void OnlyKinWithin30MetresNotFightingDellAreCalledAndAHelperThatFleesIsNotCalledAgainFor15Seconds()
        {
            using var game = new TestGame(start: false, highAlert: true);
            Npc a = Ford(game, "A", new Vector3(2f, 0f, 6f));
            Npc kin = Npc.Spawn("Kin", new Vector3(-3f, 0f, 6f), 180f);
            // Kin starts in GroundDistanceShoot so the switch to Walking when it is called, and
            // the restore when it is let go, can both be seen.
            kin.Legs.engagedMode = BehaviourPowerLegs.EngagedMode.GroundDistanceShoot;
            Npc stranger = Npc.Spawn("Stranger", new Vector3(-3f, 0f, 7f), 180f, NpcKind.PowerLegs, TriggerRefProxy.NpcType.FORD);
            Npc wheel = Npc.Spawn("Wheel", new Vector3(-4f, 0f, 6f), 180f, NpcKind.Omniwheel);
            Npc far = Npc.Spawn("Far", new Vector3(0f, 0f, 40f), 180f);
            Npc hostile = Npc.Spawn("Hostile", new Vector3(-6f, 0f, 8f), 180f);   // kin, but fighting Dell
            hostile.AgroAt(game.World.PlayerProxy);
            Guard(game);

            Assert.Equal(a.Proxy, kin.Sensors.target);
            Assert.Equal(BehaviourPowerLegs.EngagedMode.Walking, kin.Legs.engagedMode);
            // Each of these is left out: the stranger is a FORD rather than the kin's type, the
            // wheel is an Omniwheel, the far one is 40 m off, past 30, and the hostile one is
            // agroed at Dell.
            foreach (Npc n in new[] { stranger, wheel, far, hostile }) Assert.False(IsHelper(game, n));

            // At 0.1 hit points kin flees and within two frames is no longer a helper, with its
            // engaged mode restored.
            kin.Health.cur_hp = 0.1f;                          // badly hurt: it flees, and is let go
            game.Frames(2);
            Assert.False(IsHelper(game, kin));
            Assert.Equal(BehaviourPowerLegs.EngagedMode.GroundDistanceShoot, kin.Legs.engagedMode);
            kin.Health.cur_hp = 1f;

            // B, at 4 m against A's 6 m, takes the guard's target. Kin is not called, because it
            // fled less than 15 s ago.
            Npc b = Ford(game, "B", new Vector3(2f, 0f, 4f));   // a nearer threat: help is called again
            game.Run(0.5f);
            Assert.Equal(b.Proxy, game.Patient.Sensors.target);
            Assert.False(IsHelper(game, kin));
            game.Run(15f);
            // After 15 s more, A is moved within 2 m and retaken. This new call does bring the kin
            // back as a helper.
            a.MoveTo(new Vector3(1.5f, 0f, 2f));                // 2 m nearer than B, 15 s on
            game.Run(0.5f);
            Assert.Equal(a.Proxy, game.Patient.Sensors.target);
            Assert.True(IsHelper(game, kin));
        }

        [Fact]
        public void WhenTheThreatIsGoneHelpersBackOffAndStayAlliesForTenSecondsUnlessTheyHitDell()
        {
            using var game = new TestGame(start: false, highAlert: true);
            Npc enemy = Ford(game, "Enemy", new Vector3(2f, 0f, 6f));
            Npc kin = Npc.Spawn("Kin", new Vector3(-3f, 0f, 6f), 180f);
            Guard(game);
            Assert.True(IsHelper(game, kin));

            enemy.Down();
            game.Run(0.7f);
            // The away direction is flattened to the ground. Kin's path must end within 0.5 m of a
            // point 15 m from its chest, straight away from the player.
            Vector3 away = kin.Chest.position - game.Player.Chest.position;
            away.y = 0f;
            Assert.True((kin.Nav.PathTarget.Value - (kin.Chest.position + away.normalized * 15f)).magnitude < 0.5f);
            Assert.Null(kin.Sensors.target);
            Assert.True((bool)game.ModCall("Bodyguard", "IsAlly", kin.Proxy));

            // An ally that hits Dell is a traitor: remembered, and the guard turns on it.
            game.Player.ChestReceiver.ReceiveAttack(new Attack { damage = 1f, proxy = kin.Proxy });
            Assert.True(kin.Sensors.target == null);
            kin.AgroAt(game.World.PlayerProxy);
            game.Player.ChestReceiver.ReceiveAttack(new Attack { damage = 1f, proxy = kin.Proxy });
            game.Run(0.5f);
            Assert.False((bool)game.ModCall("Bodyguard", "IsAlly", kin.Proxy));
            Assert.Contains("[PelvaBex] [threat] Kin - hit Dell", game.Log);
            Assert.Equal(kin.Proxy, game.Patient.Sensors.target);
        }

        [Fact]
        public void AHelperTenMetresFromItsThreatFor30SecondsGivesUp()
        {
            using var game = new TestGame(start: false, highAlert: true);
            Ford(game, "Enemy", new Vector3(2f, 0f, 6f));
            // Kin stands about 12.1 m from the enemy: 5 m across and 11 m along. That is more than
            // the 10 m in the test name.
            Npc kin = Npc.Spawn("Kin", new Vector3(-3f, 0f, 17f), 180f);
            Guard(game);
            Assert.True(IsHelper(game, kin));

            // After 29.5 s it is still a helper. At 30.5 s it has given up.
            game.Run(29.5f);
            Assert.True(IsHelper(game, kin));
            game.Run(1f);
            Assert.False(IsHelper(game, kin));
        }

        [Fact]
        public void AnArmedGuardStandsAndShootsWithinTwentyDegreesFiveTimesASecond()
        {
            using var game = new TestGame(start: false, highAlert: true);
            // The enemy stands 2.5 m to the guard's side, so the muzzle has to swing a quarter
            // turn before any shot is allowed.
            Npc enemy = Ford(game, "Enemy", new Vector3(2.5f, 0f, 2.5f));   // square to his right
            game.Patient.MoveTo(new Vector3(0f, 0f, 2.5f));
            Gun pistol = HighAlertWorld.GiveGun(game.Patient);
            BehaviourPowerLegs legs = game.Patient.Legs;
            Guard(game, 0.3f);
            Assert.Equal(0, pistol.ShotsFired);                 // still turning the muzzle round

            game.Run(1f);
            // Within one second the guard fires 3 to 5 shots, leaving room for the turn against
            // the five-a-second rate. His aim ends within 20 degrees of the enemy's chest.
            Assert.InRange(pistol.ShotsFired, 3, 5);
            Assert.True(Vector3.Angle(pistol.firePointTransform.forward, enemy.Chest.position - pistol.firePointTransform.position) < 20f);
            Assert.Equal(BehaviourPowerLegs.EngagedMode.GroundDistanceShoot, legs.engagedMode);
            // Breaking off is pushed out to 999 for both distances, and a melee range of 0 keeps
            // him shooting rather than closing in.
            Assert.Equal(new[] { 999f, 999f, 0f }, new[] { legs.breakEngagedTargetDistance, legs.breakEngagedHomeDistance, legs.meleeRange });
            Assert.Equal(BehaviourBaseNav.MentalState.Engaged, legs.mentalState);
            // The trigger is seen held within 0.3 s and is released on the very next frame.
            Assert.True(game.World.RunUntil(() => pistol.TriggerHeld, 0.3f));
            game.Frames(1);
            Assert.False(pistol.TriggerHeld);                   // released between shots

            // Engaged, not agroed, yet the agro condition counts him as engaged while he shoots.
            var input = new NodeInput(HighAlertWorld.MindOf(game.Patient).BehaviorTree.Blackboard, Time.deltaTime);
            Assert.True(new AgroCondition().EvaluateCondition(input));

            // An empty gun is loaded at most every half second.
            pistol.magazineSize = 1;
            pistol.rounds = 0;
            int shots = pistol.ShotsFired, loads = NPCGunManager.Loads;
            game.Run(2f);
            Assert.InRange(pistol.ShotsFired - shots, 3, 5);
            Assert.InRange(NPCGunManager.Loads - loads, 3, 5);

            // More than 3 m from Dell he walks back first, still shooting.
            game.Patient.MoveTo(new Vector3(0f, 0f, 4.2f));
            game.Run(0.5f);
            Assert.Equal(game.Player.Chest.position, legs.PathTarget);
            Assert.Equal(10f, legs.breakEngagedTargetDistance);
        }

        [Fact]
        public void WithEmptyHandsNearDellTheGuardLooksForAGunThenAMeleeWeaponAndLetsFarGripsGo()
        {
            using var game = new TestGame(start: false, highAlert: true);
            EntityComponents farPistol = HighAlertWorld.Weapon("Far pistol", WeaponType.Gun, new Vector3(0f, 0f, 9f));
            Guard(game);
            var mind = (VoidMindPowerLegs)HighAlertWorld.MindOf(game.Patient);
            Blackboard board = mind.BehaviorTree.Blackboard;

            // The first guard tick runs one gun search. The only gun is 9 m from Dell, so no grip
            // is left wanted.
            Assert.Equal(1, mind.GunSearches);
            Assert.False(board.GetVariable("WantsGrip") is true);   // 9 m from Dell: cancelled at once
            // Searches alternate every 3 s: a melee search at 3 s, then a second gun search at 6
            // s.
            game.Run(3f);
            Assert.Equal(1, mind.MeleeSearches);
            game.Run(3f);
            Assert.Equal(2, mind.GunSearches);

            // Within 5 m of Dell a weapon stays wanted, and searching stops while it is.
            farPistol.transform.position = new Vector3(1f, 0f, 2f);
            game.Run(6f);
            Assert.Equal(3, mind.GunSearches);
            Assert.Equal(farPistol, board.GetVariable("TargetGrip"));
            game.Run(6f);
            Assert.Equal(3, mind.GunSearches);
            Assert.Equal(2, mind.MeleeSearches);
        }

        [Fact]
        public void AHeldMeleeWeaponIgnoresTheGuardsHandUntilLetGo()
        {
            using var game = new TestGame(start: false, highAlert: true);
            HighAlertWorld.GiveMelee(game.Patient);
            Guard(game);
            var hand = HighAlertWorld.Hand(game.Patient, false);
            // While the melee weapon is held the hand ignores two bodies. One frame after it is
            // let go, that list is empty.
            Assert.Equal(2, hand.IgnoredBodies.Count);

            hand.Detach();
            game.Frames(1);
            Assert.Empty(hand.IgnoredBodies);
        }

        [Fact]
        public void EscortingTheGuardLooksAtDellAndHandsTheLookBackWhenFightingOrReleased()
        {
            using var game = new TestGame(start: false, highAlert: true);
            Guard(game);
            MuscleController muscles = HighAlertWorld.MindOf(game.Patient).MuscleController;
            // The expected look aims 0.4 m above the player's chest, normalised from the guard's
            // chest, and must match to 0.001.
            Vector3 toDell = (game.Player.Chest.position + Vector3.up * 0.4f - game.Patient.Chest.position).normalized;
            Assert.True((muscles.TargetLookDirection.Value - toDell).magnitude < 0.001f);

            Ford(game, "Enemy", new Vector3(2f, 0f, 6f));
            game.Run(0.5f);
            // Once a threat appears the guard stops overriding the look and TargetLookDirection is
            // cleared.
            Assert.Null(muscles.TargetLookDirection);

            // Clearing the target and releasing the trigger must not restore a look at Dell.
            game.World.Patient.Sensors.target = null;
            game.Player.Right.TriggerDown = false;
            game.Frames(2);
            Assert.Null(muscles.TargetLookDirection);
        }

        [Fact]
        public void WithLabFusionHelpersAreTakenOverOnceASecond()
        {
            using var game = new TestGame(fusion: true, start: false, highAlert: true);
            Ford(game, "Enemy", new Vector3(2f, 0f, 6f));
            Npc kin = Npc.Spawn("Kin", new Vector3(-3f, 0f, 6f), 180f);
            // Kin is registered as owned by the remote player. The guard's call for backup makes
            // the local side its owner.
            NetworkEntity entity = FusionWorld.Register(kin, 103, FusionWorld.RemoteId);
            Guard(game);
            Assert.True(entity.IsOwner);

            int before = NetworkEntityManager.OwnershipRequests;
            // The remote player takes kin back every frame for 270 frames, three seconds at 90
            // frames a second. Only 3 or 4 ownership requests must result, about one a second.
            for (int i = 0; i < 270; i++)
            {
                entity.OwnerSmallID = FusionWorld.RemoteId;     // the other player keeps taking it back
                game.Frames(1);
            }
            Assert.InRange(NetworkEntityManager.OwnershipRequests - before, 3, 4);
        }
    }
}
