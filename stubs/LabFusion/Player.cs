// Stand-in for LabFusion's local player (LabFusion.Player): small ids, the local controls and
// vision switches, the grip, constraint, teleport and ragdoll helpers working on BoneLib's local
// rig and hands, and the event raised when a remote player hits the local one. Each helper counts
// its calls for the host.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        /// <summary>The local player's small id; the host sets it when it joins a server.</summary>
        public static byte LocalSmallID { get; set; }
    }

    public class PlayerID
    {
        public PlayerID(byte smallId) { SmallID = smallId; }

        public byte SmallID { get; }
        public bool IsMe => SmallID == PlayerIDManager.LocalSmallID;
    }

    public static class LocalControls
    {
        public static bool DisableInteraction { get; set; }
    }

    public static class LocalVision
    {
        public static bool Blind { get; set; }
    }

    public static class LocalPlayer
    {
        public static int GripReleases { get; private set; }
        public static int ConstraintClears { get; private set; }
        public static int CheckpointTeleports { get; private set; }

        /// <summary>Both hands let go of what they hold.</summary>
        public static void ReleaseGrips()
        {
            GripReleases++;
            Hand left = global::BoneLib.Player.LeftHand;
            Hand right = global::BoneLib.Player.RightHand;
            if (left != null) left.DetachObject();
            if (right != null) right.DetachObject();
        }

        /// <summary>Every constraint on the local rig is deleted.</summary>
        public static void ClearConstraints()
        {
            ConstraintClears++;
            RigManager rig = global::BoneLib.Player.RigManager;
            if (rig == null) return;
            foreach (ConstraintTracker tracker in rig.GetComponentsInChildren<ConstraintTracker>(true))
                tracker.DeleteConstraint();
        }

        public static void TeleportToCheckpoint()
        {
            CheckpointTeleports++;
            RigManager rig = global::BoneLib.Player.RigManager;
            if (rig != null && rig.health != null) rig.health.TeleportToCheckpoint();
        }

        internal static void Reset()
        {
            GripReleases = 0;
            ConstraintClears = 0;
            CheckpointTeleports = 0;
        }
    }

    public static class LocalRagdoll
    {
        public static int Toggles { get; private set; }

        public static void ToggleRagdoll(bool ragdolled)
        {
            Toggles++;
            RigManager rig = global::BoneLib.Player.RigManager;
            if (rig != null && rig.physicsRig != null) rig.physicsRig.ragdolled = ragdolled;
        }

        internal static void Reset() { Toggles = 0; }
    }

    public static class LocalHealth
    {
        /// <summary>A remote player hit the local one: the attack, the body part hit and the attacker.</summary>
        public static event Action<Attack, PlayerDamageReceiver.BodyPart, PlayerID> OnAttackedByPlayer;

        /// <summary>The host calls this when a remote player hits the local one.</summary>
        public static void RaiseAttackedByPlayer(Attack attack, PlayerDamageReceiver.BodyPart part, PlayerID attacker)
        {
            OnAttackedByPlayer?.Invoke(attack, part, attacker);
        }

        internal static void Reset() { OnAttackedByPlayer = null; }
    }
}
