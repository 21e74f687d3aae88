// The local player as the game builds him, wearing the Dell avatar as its pallet would build it:
// the rig with its proxy, controllers, hands, health and body parts, and under it the avatar object
// with the Medi-Gun's muzzle, gun mesh animator, beam anchor, patient effect and sounds.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace PelvaBex.Example
{
    /// <summary>
    /// Exposes each object that Build and Wear create as a property. The rig-side ones are set once
    /// by Build, and the avatar-side ones, from Avatar down to Sounds, are replaced on every Wear.
    /// </summary>
    public sealed class DellRig
    {
        public const string OwnerBarcode = "QuaneVio.AlneVan.Avatar.Dell";
        /// <summary>
        /// These are the three states Wear registers on Gun. BPress moves Idle to Deploying and
        /// Deploying to Retracting, and only RetractDone brings Retracting back to Idle.
        /// </summary>
        public const string IdleState = "Idle", DeployingState = "Medi-Gun_Deploying", RetractingState = "Medi-Gun_Retracting";
        /// <summary>
        /// Clip lengths are in seconds, and the Animator divides the time spent in a state by them:
        /// 0.75 s into Deploying reads as normalizedTime 0.5.
        /// </summary>
        public const float DeployClip = 1.5f, RetractClip = 0.8f;

        /// <summary>
        /// Wear makes one AudioSource per name under MediGunSFX and keys Sounds with the same
        /// string, so Sound accepts only these names.
        /// </summary>
        public static readonly string[] SoundNames = { "SFX_BeamStart", "SFX_BeamStop", "SFX_NoTarget", "SFX_Deploy", "SFX_Retract" };

        public RigManager Rig { get; private set; }
        public TriggerRefProxy Proxy { get; private set; }
        public Player_Health Health { get; private set; }
        public PhysicsRig Physics { get; private set; }
        public Transform Chest { get; private set; }
        public PlayerDamageReceiver ChestReceiver { get; private set; }
        public OpenController Right { get; private set; }
        public OpenController Left { get; private set; }
        public Hand RightHand { get; private set; }
        public Hand LeftHand { get; private set; }
        public ConstraintTracker Constraint { get; private set; }

        // The worn avatar; replaced by Wear.
        public GameObject Avatar { get; private set; }
        public Transform Muzzle { get; private set; }
        public ParticleSystem Beam { get; private set; }
        public Animator BeamAnimator { get; private set; }
        public ParticleSystem Glow { get; private set; }
        public Animator Gun { get; private set; }
        public Transform Anchor { get; private set; }
        public Transform PatientFx { get; private set; }
        public Dictionary<string, AudioSource> Sounds { get; } = new Dictionary<string, AudioSource>();

        /// <summary>
        /// The rig at the origin facing +z, wearing the named avatar; BoneLib's player is set to it.
        /// Without leftController the rig has no ControllerLf.
        /// </summary>
        public static DellRig Build(string avatarName = "Dell BLU", bool gunMesh = true, bool leftController = true,
            string barcode = OwnerBarcode)
        {
            var d = new DellRig();
            var root = new GameObject("RigManager (Dell)");
            d.Rig = root.AddComponent<RigManager>();
            d.Proxy = root.AddComponent<TriggerRefProxy>();
            d.Proxy.triggerType = TriggerRefProxy.TriggerType.PLAYER;
            // The crate reference carries the barcode, which is OwnerBarcode unless the caller
            // passes another.
            d.Rig.AvatarCrate = new AvatarCrateReference(barcode);

            // Controllers sit under VRControllerRig/TrackingSpace, and the hands sit under
            // PhysicsRig at the same local points, right at x 0.25 and left mirrored to -0.25;
            // without leftController, Left stays null.
            Transform tracking = Child(Child(root.transform, "VRControllerRig", Vector3.zero), "TrackingSpace", Vector3.zero);
            d.Right = Child(tracking, "ControllerRt", new Vector3(0.25f, 1.2f, 0.3f)).gameObject.AddComponent<OpenController>();
            if (leftController)
                d.Left = Child(tracking, "ControllerLf", new Vector3(-0.25f, 1.2f, 0.3f)).gameObject.AddComponent<OpenController>();

            Transform physics = Child(root.transform, "PhysicsRig", Vector3.zero);
            d.Physics = physics.gameObject.AddComponent<PhysicsRig>();
            d.Rig.physicsRig = d.Physics;
            d.RightHand = Child(physics, "Hand (right)", new Vector3(0.25f, 1.2f, 0.3f)).gameObject.AddComponent<Hand>();
            d.LeftHand = Child(physics, "Hand (left)", new Vector3(-0.25f, 1.2f, 0.3f)).gameObject.AddComponent<Hand>();
            d.Chest = Child(physics, "Chest", new Vector3(0f, 1.3f, 0f));
            // The chest takes 0.6 of the damage on a 0.2 m sphere, and the head takes the full
            // amount on 0.12 m; only the chest receiver is kept as a property.
            d.ChestReceiver = Receiver(d.Chest, PlayerDamageReceiver.BodyPart.Chest, 0.6f, 0.2f);
            Transform head = Child(physics, "Head", new Vector3(0f, 1.65f, 0f));
            Receiver(head, PlayerDamageReceiver.BodyPart.Head, 1f, 0.12f);
            d.Constraint = Child(physics, "Constraint", Vector3.zero).gameObject.AddComponent<ConstraintTracker>();
            // The proxy points at the same chest and head transforms that carry the damage
            // receivers.
            d.Proxy.chestTran = d.Chest;
            d.Proxy.targetHead = head;

            d.Health = Child(root.transform, "Health", Vector3.zero).gameObject.AddComponent<Player_Health>();
            d.Rig.health = d.Health;

            // BoneLib's static player is pointed at this rig before the avatar goes on, and each
            // later Build replaces it, so the last rig built is the one it holds.
            BoneLib.Player.RigManager = d.Rig;
            BoneLib.Player.RightHand = d.RightHand;
            BoneLib.Player.LeftHand = d.LeftHand;
            d.Wear(avatarName, gunMesh);
            return d;
        }

        /// <summary>
        /// Puts on a new instance of the avatar, taking the old one off (destroyed). Without
        /// gunMesh the avatar has no Body.Mech.001.
        /// </summary>
        public void Wear(string avatarName, bool gunMesh = true)
        {
            // The old avatar goes first, and Sounds is emptied because its entries point at the
            // old avatar's children.
            if (Avatar != null) Object.Destroy(Avatar);
            Sounds.Clear();
            // The avatar is a child of the rig root at its origin, so every local position below
            // is in rig space; the avatar takes avatarName as its name.
            Avatar = Child(Rig.transform, avatarName, Vector3.zero).gameObject;
            Transform avatar = Avatar.transform;

            Muzzle = Child(avatar, "MediGunMuzzle", new Vector3(0.25f, 1.3f, 0.45f));
            Beam = Muzzle.gameObject.AddComponent<ParticleSystem>();
            BeamAnimator = Muzzle.gameObject.AddComponent<Animator>();

            // With gunMesh false, Gun is set to null rather than left holding the previous
            // avatar's destroyed animator.
            if (gunMesh)
            {
                Gun = Child(avatar, "Body.Mech.001", new Vector3(0.25f, 1.2f, 0.3f)).gameObject.AddComponent<Animator>();
                // Idle is added first because the first state added becomes the entry state; only
                // the retract clip gets a name of its own, Medi-Gun_Retract.
                Gun.AddState(IdleState, 1f);
                Gun.AddState(DeployingState, DeployClip);
                Gun.AddState(RetractingState, RetractClip, "Medi-Gun_Retract");
                Gun.AddTransition(IdleState, "BPress", DeployingState);
                Gun.AddTransition(DeployingState, "BPress", RetractingState);
                Gun.AddTransition(RetractingState, "RetractDone", IdleState);
            }
            else Gun = null;

            // The anchor sits 1 m ahead of the rig origin, and PatientFx and Glow are its
            // children, so they move with it.
            Anchor = Child(avatar, "MediGunBeamAnchor", new Vector3(0.25f, 1.3f, 1f));
            PatientFx = Child(Anchor, "MediGunPatientFX", Vector3.zero);
            PatientFx.gameObject.layer = World.PlayerLayer;
            // PatientFx is on the player layer with a 0.3 m sphere, as Receiver does for body
            // parts.
            PatientFx.gameObject.AddComponent<SphereCollider>().radius = 0.3f;
            Child(PatientFx, "PatientView", Vector3.zero);
            Glow = Child(Anchor, "TF2_HealingGlow", Vector3.zero).gameObject.AddComponent<ParticleSystem>();

            Transform sfx = Child(avatar, "MediGunSFX", Vector3.zero);
            foreach (string name in SoundNames)
                Sounds[name] = Child(sfx, name, Vector3.zero).gameObject.AddComponent<AudioSource>();
        }

        /// <summary>Turns the rig about y so that it faces the point.</summary>
        public void Face(Vector3 point)
        {
            // Height is dropped so the turn is only about y: from the origin, the point (3, 5, 0)
            // gives flat (3, 0, 0), and the rig faces +x. A point within 1 mm horizontally
            // (squared length up to 1e-6) leaves the rotation as it was.
            Vector3 flat = point - Rig.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 1e-6f) Rig.transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
        }

        /// <summary>
        /// A name outside SoundNames makes the dictionary throw KeyNotFoundException.
        /// </summary>
        public AudioSource Sound(string name) => Sounds[name];

        /// <summary>
        /// Puts the part on World.PlayerLayer with a sphere collider of the given radius and a
        /// PlayerDamageReceiver that scales damage by multiplier.
        /// </summary>
        internal static PlayerDamageReceiver Receiver(Transform part, PlayerDamageReceiver.BodyPart bodyPart, float multiplier, float radius)
        {
            part.gameObject.layer = World.PlayerLayer;
            part.gameObject.AddComponent<SphereCollider>().radius = radius;
            var r = part.gameObject.AddComponent<PlayerDamageReceiver>();
            r.bodyPart = bodyPart;
            r.damageMultiplier = multiplier;
            return r;
        }

        /// <summary>A new child at a local position.</summary>
        internal static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            // With worldPositionStays false, the local position set next is kept as given rather
            // than converted from world space.
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }
    }
}
