// Job 10, with LabFusion: the beam and the gun shown to the other players through the avatar's RPC
// entities - the order of the sends, the throttle, the deploy-state push, the retarget, and what
// happens when entities are missing.
using System.Collections.Generic;
using LabFusion.Marrow.Integration;
using PelvaBex.Example;
using UnityEngine;
using Xunit;

namespace PelvaBex.Tests
{
    /// <summary>
    /// Tests in the Fusion collection share FusionWorld, so they run one at a time with the other
    /// LabFusion tests.
    /// </summary>
    [Collection(Collections.Fusion)]
    public class RpcTests
    {
        /// <summary>Every send of the worn avatar's entities, in order: event names, or "target".</summary>
        private static List<string> Record(DellRig rig)
        {
            // Handlers fill the list as sends happen, so it holds only the sends made after Record
            // is called; a test that records late sees only the later sends.
            var sent = new List<string>();
            foreach (string name in FusionWorld.EventNames)
            {
                RPCEvent e = FusionWorld.Event(rig, name);
                // Events the rig lacks come back null and are skipped, so Record also works on
                // partly equipped avatars; "MediGunBeamStart" is recorded as "BeamStart".
                if (e != null) e.OnInvoked += () => sent.Add(name.Replace("MediGun", ""));
            }
            RPCVector3 target = FusionWorld.Target(rig);
            // Each set of the target vector is recorded as "target", interleaved with the event
            // names in the order they were sent.
            if (target != null) target.OnValueSet += _ => sent.Add("target");
            return sent;
        }

        [Fact]
        public void DeployBeamAndRetractGoOutInOrder()
        {
            using var game = new TestGame(fusion: true);
            List<string> sent = Record(game.Player);
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Run(0.5f);
            game.Player.Right.TriggerDown = false;
            game.Frames(1);
            Session.DoubleTapB(game.World, game.Player.Right);

            // The target point goes out after Deploy and before BeamStart, and the release and the
            // double tap add BeamStop and then Retract.
            Assert.Equal(new[] { "Deploy", "target", "BeamStart", "BeamStop", "Retract" }, sent);
            // The last point sent is the patient's chest.
            Assert.Equal(game.Patient.Chest.position, FusionWorld.Target(game.Player).Value);
        }

        [Fact]
        public void TargetPointsGoOutAtMostFifteenTimesASecondAndOnlyAfterThreeCentimetres()
        {
            using var game = new TestGame(fusion: true);
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(1);
            RPCVector3 target = FusionWorld.Target(game.Player);
            // Sends moves the patient on every frame for 90 frames and returns how many target
            // points went out in that time.
            int Sends(float metresPerFrame)
            {
                int before = target.Sets;
                for (int i = 0; i < 90; i++)
                {
                    game.Patient.MoveTo(game.Patient.Root.transform.position + new Vector3(metresPerFrame, 0f, 0f));
                    game.Frames(1);
                }
                return target.Sets - before;
            }

            // A patient standing still gets no new points after the first.
            Assert.Equal(0, Sends(0f));
            // The comments count 90 frames as one second: 0.02 m a frame is 1.8 m, far above the
            // distance limit, so only the time limit caps the sends at 14 to 15.
            Assert.InRange(Sends(0.02f), 14, 15);      // 1.8 m in a second: the time limit
            // At 0.001 m a frame the patient moves 9 cm, which allows three 3 cm steps, or two
            // when the last send left the point part of a step behind.
            Assert.InRange(Sends(0.001f), 2, 3);       // 9 cm in a second: the distance limit
        }

        [Fact]
        public void TheDeployStateIsPushedEveryThreeSecondsAfterTheFirstInterval()
        {
            using var game = new TestGame(fusion: true);
            RPCEvent state = FusionWorld.Event(game.Player, "MediGunDeployState");
            game.Run(0.6f);
            Session.DoubleTapB(game.World, game.Player.Right);

            // Deploying happens after 0.6 s; 2.8 s later no push has gone out, and by 3.1 s one
            // has.
            game.Run(2.8f);
            Assert.Equal(0, state.Invocations);
            game.Run(0.3f);
            Assert.Equal(1, state.Invocations);
            // Pushes then come every 3 s; after the second double tap retracts, 4 s pass with no
            // further push.
            game.Run(3f);
            Assert.Equal(2, state.Invocations);
            Session.DoubleTapB(game.World, game.Player.Right);
            game.Run(4f);
            Assert.Equal(2, state.Invocations);
        }

        [Fact]
        public void MovingTheBeamToAnotherPlayerSendsStopThePointAndStart()
        {
            // With no patient, the only targets are remote players, and game.World.Remote is the
            // one the player faces first.
            using var game = new TestGame(fusion: true, patient: false);
            RemotePlayer other = RemotePlayer.Spawn(2, new Vector3(-0.5f, 0f, 3f));
            RemotePlayer first = game.World.Remote;
            game.Deploy();
            game.Player.Face(first.Chest.transform.position);
            game.Player.Right.TriggerDown = true;
            game.Frames(2);
            List<string> sent = Record(game.Player);

            first.Rig.transform.position = new Vector3(4f, 0f, 7f);
            // Moving the first player far away sends the beam to the other player; the last three
            // sends stop the old beam, send the new point and start the new beam.
            game.Run(0.5f);

            Assert.Equal(new[] { "BeamStop", "target", "BeamStart" }, sent.GetRange(sent.Count - 3, 3));
            Assert.Equal(other.Chest.transform.position, FusionWorld.Target(game.Player).Value);
            // The patient effect stays active through the switch.
            Assert.True(game.Player.PatientFx.gameObject.activeSelf);
        }

        [Fact]
        public void MissingEntitiesAreWarnedAndTheLocalBeamIsUnaffected()
        {
            using var game = new TestGame(fusion: true, start: false);
            game.Player.Wear("Dell BLU");
            // The avatar has only the BeamStart entity, so the bridge cannot bind.
            FusionWorld.AddSdkEntities(game.Player, false, "MediGunBeamStart");
            game.Start();
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(1);

            Assert.Contains("[PelvaBex] [WARNING] Fusion bridge not bound - other players will not see the beam. Your own beam is unaffected.", game.Log);
            Assert.Contains(game.Log, l => l.StartsWith("[PelvaBex] [WARNING] Deploy RPCs not bound"));
            Assert.True(game.Player.Beam.isPlaying);
            // The local beam plays, yet the BeamStart entity that does exist is never invoked,
            // because the bridge is not bound.
            Assert.Equal(0, FusionWorld.Event(game.Player, "MediGunBeamStart").Invocations);

            game.Player.Right.TriggerDown = false;
            game.Player.Wear("Dell BLU");
            // Wearing the avatar again with four entities but no MediGunDeployState binds the
            // beam; after 0.6 s the missing DeployState is warned about.
            FusionWorld.AddSdkEntities(game.Player, true, "MediGunBeamStart", "MediGunBeamStop", "MediGunDeploy", "MediGunRetract");
            game.Run(0.6f);
            Assert.Contains(game.Log, l => l.StartsWith("[PelvaBex] [WARNING] No MediGunDeployState"));
        }

        [Fact]
        public void TakingTheAvatarOffWhileTheBeamIsOnSendsStop()
        {
            using var game = new TestGame(fusion: true);
            RPCEvent stop = FusionWorld.Event(game.Player, "MediGunBeamStop");
            game.Deploy();
            game.Player.Right.TriggerDown = true;
            game.Frames(2);

            // The test takes the avatar off by deactivating the muzzle while the beam is on;
            // within 0.6 s exactly one BeamStop has gone out.
            game.Player.Muzzle.gameObject.SetActive(false);
            game.Run(0.6f);

            Assert.Equal(1, stop.Invocations);
        }
    }
}
