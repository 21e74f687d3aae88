// =============================================================================
// FusionBridge.cs - beam and deploy visibility over LabFusion RPCs.
//
// Shared entities that live under the avatar:
//
//   MediGunBeamStart    RPCEvent     "the beam turned on"
//   MediGunBeamStop     RPCEvent     "the beam turned off"
//   MediGunBeamTarget   RPCVector3   world point the beam is currently aimed at
//   MediGunDeploy       RPCEvent     "the gun came out"
//   MediGunRetract      RPCEvent     "the gun went away"
//   MediGunDeployState  RPCEvent     periodic "still deployed" push for late joiners
//   MediGunReviveTest   RPCEvent     one-shot revive test trigger
//
// FIND BY NAME, never by path. Names are specific enough.
// =============================================================================

using System;
using LabFusion.Marrow.Integration;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Turns the local beam and deploy state into shared RPC entities. Bind once per avatar root,
    /// then call Tick repeatedly; it sends one-shot start and stop edges, throttled aim points and
    /// a periodic deploy-state push.
    /// </summary>
    public static class FusionBridge
    {
        public const string StartName = "MediGunBeamStart";
        public const string StopName = "MediGunBeamStop";
        public const string TargetName = "MediGunBeamTarget";
        public const string DeployName = "MediGunDeploy";
        public const string RetractName = "MediGunRetract";
        public const string DeployStateName = "MediGunDeployState";
        public const float ReassertInterval = 3f;  // deploy-state resend.
        /// <summary>
        /// About 0.067 s, so throttled target sends happen at most about 15 times a second.
        /// </summary>
        public const float SendInterval = 1f / 15f;
        /// <summary>
        /// Compared squared in Send: 0.03 * 0.03 = 0.0009.
        /// </summary>
        public const float MinSendDistance = 0.03f;   // metres of target motion below which a throttled send is skipped
        public const bool Verbose = false;

        private static RPCEvent _start;
        private static RPCEvent _stop;
        private static RPCVector3 _target;
        private static RPCEvent _deploy;
        private static RPCEvent _retract;
        private static RPCEvent _deployState;  // late-joiner state push
        public static bool IsBound { get; private set; }
        public static bool IsDeployBound { get; private set; }
        private static float _nextReassert;

        private static Transform _boundRoot;
        private static bool _wasActive;
        private static float _nextSend;
        private static Vector3 _lastSent;

        // The revive test's one-shot trigger; the patient's world position
        // is sent through the target entity just before it fires.
        public const string ReviveTestName = "MediGunReviveTest";
        private static RPCEvent _reviveTest;
        public static bool IsReviveTestBound { get { return _reviveTest != null; } }

        public static void Bind(Transform avatarRoot, MelonLogger.Instance log)
        {
            if (avatarRoot == null) { Unbind(); return; }
            // The same root that is already bound is a no-op, so edge and timer state survive
            // repeated Bind calls. An unbound root is searched again every time.
            if (IsBound && _boundRoot != null && _boundRoot.GetInstanceID() == avatarRoot.GetInstanceID()) return;

            _boundRoot = avatarRoot;
            Transform a = FindDeep(avatarRoot, StartName);
            Transform b = FindDeep(avatarRoot, StopName);
            Transform t = FindDeep(avatarRoot, TargetName);
            Transform d = FindDeep(avatarRoot, DeployName);
            Transform rt = FindDeep(avatarRoot, RetractName);
            Transform ds = FindDeep(avatarRoot, DeployStateName);
            Transform rv = FindDeep(avatarRoot, ReviveTestName);
            _start = (a != null) ? a.GetComponent<RPCEvent>() : null;
            _stop = (b != null) ? b.GetComponent<RPCEvent>() : null;
            _target = (t != null) ? t.GetComponent<RPCVector3>() : null;
            _deploy = (d != null) ? d.GetComponent<RPCEvent>() : null;
            _retract = (rt != null) ? rt.GetComponent<RPCEvent>() : null;
            _deployState = (ds != null) ? ds.GetComponent<RPCEvent>() : null;
            _reviveTest = (rv != null) ? rv.GetComponent<RPCEvent>() : null;
            // The beam needs all three entities and the deploy pair is checked on its own. The
            // deploy-state and revive-test entities are optional extras.
            IsBound = _start != null && _stop != null && _target != null;
            IsDeployBound = _deploy != null && _retract != null;

            // Spell out exactly WHAT is missing, and leave your OWN beam alone either way.
            if (!IsBound) log.Warning("Fusion bridge not bound - other players will not see the beam. Your own beam is unaffected.");

            if (!IsDeployBound)
                log.Warning("Deploy RPCs not bound - other players will see the beam come out of a NORMAL HAND. Add MediGunDeploy and MediGunRetract to the avatar prefab. See M8.");
            else if (_deployState == null) log.Warning("No MediGunDeployState - deploy works, but anyone who JOINS while the gun is already out will see a normal hand until the next deploy. See M8.");

            // Cleared here, so a beam that is already on is announced again with a forced send and
            // a start on the next Tick.
            _wasActive = false;
            _nextReassert = 0f;
        }

        private static string Describe(Transform t, bool hasComponent)
        {
            if (t == null) return "MISSING (no object with that name)";
            if (!hasComponent) return "object found but NO RPC component on it";
            return "found";
        }

        public static void Unbind()
        {
            // If the beam was up, tell the others it went off before dropping the entities.
            if (_wasActive) SafeInvoke(_stop, "stop-on-unbind");
            _start = null;
            _stop = null;
            _target = null;
            _deploy = null;
            _retract = null;
            _deployState = null;
            _reviveTest = null;
            _nextReassert = 0f;
            _boundRoot = null;
            _wasActive = false;
            IsBound = false;
            IsDeployBound = false;
        }

        public static void BroadcastDeploy() { SafeInvoke(_deploy, "deploy"); }

        public static void BroadcastRetract() { SafeInvoke(_retract, "retract"); }

        // Re-announces the beam around a new target: stop, forced target send, start.
        public static void BroadcastRetarget()
        {
            // Stop goes out before the forced send, so receivers see a fresh start at the new
            // point rather than a jump mid-beam.
            if (!IsBound) return;
            SafeInvoke(_stop, "retarget-stop");
            Send(BeamController.Target, true);
            SafeInvoke(_start, "retarget-start");
        }

        // The revive test's one-shot trigger: the patient's world position goes out first, then the event.
        public static void BroadcastReviveTest(Vector3 patientWorld)
        {
            // Forced past the throttle. It also resets _lastSent and _nextSend, so the next
            // throttled beam send measures its distance from the patient's position. If the target
            // entity is missing, only the event fires.
            Send(patientWorld, true);
            SafeInvoke(_reviveTest, "revive-test");
        }

        private static void ReassertDeploy()
        {
            if (_deployState == null) return;
            // Leaving Deployed disarms the timer, so each new deploy waits a full interval before
            // its first push.
            if (MediGunCore.State != GunState.Deployed) { _nextReassert = 0f; return; }
            if (_nextReassert <= 0f) { _nextReassert = Time.time + ReassertInterval; return; }  // first observed tick arms the timer only.
            if (Time.time < _nextReassert) return;
            // Armed when deploy is first seen at 10 s, the pushes then go out at 13 s, 16 s and so
            // on.
            _nextReassert = Time.time + ReassertInterval;
            SafeInvoke(_deployState, "deploy-state");
        }

        public static void Tick(MelonLogger.Instance log)
        {
            ReassertDeploy();  // re-assert "deployed" state; runs before the beam binding check on purpose.
            // Everything below needs the beam entities; the deploy push above does not.
            if (!IsBound) return;

            if (BeamController.IsActive)
            {
                if (!_wasActive)
                {
                    _wasActive = true;
                    // The aim point goes out before start, so receivers already have a target when
                    // the beam appears.
                    Send(BeamController.Target, true);
                    // One-shot edge: tell the network the beam just came on
                    SafeInvoke(_start, "start");
                    // Returning here keeps the same tick from also making a throttled send.
                    return;
                }
                Send(BeamController.Target, false);
                return;
            }

            if (_wasActive)
            {
                // One-shot edge: tell the network the beam just went off
                _wasActive = false;
                SafeInvoke(_stop, "stop");
            }
        }

        private static void Send(Vector3 world, bool force)
        {
            if (_target == null) return;
            if (!force)
            {
                // Both the time gap and the distance must pass. An aim that stays still sends
                // nothing after the first send.
                if (Time.time < _nextSend) return;
                // A 0.02 m move gives 0.0004, which is below 0.0009, so it is skipped.
                if ((world - _lastSent).sqrMagnitude < MinSendDistance * MinSendDistance) return;
            }

            // Recorded before SetValue, so a send that throws still counts toward the throttle.
            _nextSend = Time.time + SendInterval;
            _lastSent = world;

            try
            {
                _target.SetValue(world);
            }
            catch (Exception e)
            {
                Log.WarnOnce("fbSet", "[fb] SetValue threw: " + e.Message);
            }
        }

        private static void SafeInvoke(RPCEvent ev, string what)
        {
            if (ev == null) return;
            try
            {
                ev.Invoke();
            }
            catch (Exception e)
            {
                // The key includes the action name, so each action gets its own warning key.
                Log.WarnOnce("fb" + what, "[fb] " + what + " invoke threw: " + e.Message);
            }
        }

        /// <summary>
        /// Depth-first, and the first match in child order wins. An inactive object with the right
        /// name is passed over, but its children are still searched.
        /// </summary>
        private static Transform FindDeep(Transform parent, string name)
        {
            // Only match where the object is active in the hierarchy.
            if (parent.name == name && parent.gameObject.activeInHierarchy) return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform found = FindDeep(parent.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
