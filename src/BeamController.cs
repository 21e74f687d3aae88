using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    // The beam: the particle system under the held gun plays while the player fires at a held target.
    //
    //   Target        : the held entity's aim point, taken from BeamTarget once per frame.
    //   SmoothAnchor(): drives the anchor object found under the bound avatar toward that point.
    //
    //   The anchor is smoothed with a FRAME-RATE-INDEPENDENT lerp. When the target has a chest
    //   transform, the smoothed position is kept as an offset from that chest, so the anchor
    //   travels with the target and only the offset itself lags, capped at MaxLag.
    public static class BeamController
    {
        /// <summary>
        /// FindDeep matches this name exactly and only on an active object. The first match in
        /// depth-first order is used.
        /// </summary>
        public const string AnchorName = "MediGunBeamAnchor";

        // The Animator bool on the particle's prefab, and the optional glow child under the anchor.
        // If the glow child is absent, no anchor glow is driven.
        public const string HealingParam = "Healing";
        public const string AnchorGlowName = "TF2_HealingGlow";

        // Frame-rate-independent smoothing: Lerp(a,b,1 - exp(-rate * dT)).
        public const float AnchorLerp = 25f;

        // The anchor's furthest allowed lag behind the aim point, in metres. See SmoothAnchor.
        public const float MaxLag = 0.05f;

        public const bool Verbose = false;

        private static ParticleSystem _ps;
        private static Transform _anchor;        // the movable origin found under the avatar
        private static Transform _boundRoot;     // which avatar we bound to, to detect changes
        private static Animator _beamAnim;       // the Healing param lives on the particle
        private static ParticleSystem _glow;     // optional anchor child; usually absent
        private static Vector3 _smoothed;        // the current smoothed anchor position
        private static Transform _frame;         // the transform the offset is measured from
        private static Vector3 _offset;          // smoothed offset of the anchor from _frame

        public static bool IsActive { get; private set; }
        public static bool IsBound { get; private set; } = false;
        public static Vector3 Target { get; private set; }

        // The anchor itself. What we point muzzles at.
        public static Transform Anchor => _anchor;

        // Snap the anchor to a world point with no smoothing.
        public static void ForceAnchorTo(Vector3 world)
        {
            // With nothing bound there is no anchor to move, and the smoothing state is left as it
            // is.
            if (_anchor == null)
            {
                return;
            }

            // Reset the spring as well as the transform, and drop the frame so the next smoothing
            // step recaptures its offset from here.
            _smoothed = world;
            _anchor.position = world;
            _frame = null;
        }

        // Attach to the pallet gun. The ParticleSystem and Animator are found under the muzzle,
        // the anchor by name under the avatar.
        public static void Bind(Transform avatarRoot, Transform muzzle, MelonLogger.Instance log)
        {
            // A missing avatar or muzzle unbinds, so no stale references from an earlier avatar
            // stay in use.
            if (avatarRoot == null || muzzle == null)
            {
                Unbind();
                return;
            }

            // Rebinding the same avatar keeps the existing references. IsBound is false when the
            // particle or the anchor was missing, so a repeat Bind retries the search.
            if (IsBound && _boundRoot != null && _boundRoot.GetInstanceID() == avatarRoot.GetInstanceID())
            {
                return;
            }

            // A beam still playing on the old avatar is stopped, with its glow and sound, before
            // its references are replaced.
            Unbind();
            _boundRoot = avatarRoot;
            _ps = muzzle.GetComponentInChildren<ParticleSystem>(true);
            try
            {
                // The Animator is optional. On any failure it stays null and SetHealing skips it.
                _beamAnim = muzzle.GetComponentInChildren<Animator>(true);
            }
            catch
            {
                _beamAnim = null;
            }

            // The origin: an active object of the anchor's name anywhere under the avatar.
            _anchor = FindDeep(avatarRoot, AnchorName);

            // The optional glow under the anchor. Absent on most prefabs - then this stays null.
            _glow = null;
            if (_anchor != null)
            {
                try
                {
                    Transform glowT = _anchor.Find(AnchorGlowName);
                    if (glowT != null)
                    {
                        _glow = glowT.GetComponent<ParticleSystem>();
                    }
                }
                catch
                {
                    _glow = null;
                }
            }

            // Tick does nothing unless both the particle and the anchor were found. Only a missing
            // particle is logged.
            IsBound = _ps != null && _anchor != null;
            if (_ps == null)
            {
                log.Warning($"No ParticleSystem under {muzzle.name} - the beam cannot play. Check the pallet.");
            }

            // A fresh bind starts idle, so the next firing tick goes through the activation path
            // and snaps the anchor.
            IsActive = false;
            if (_ps != null)
            {
                _ps.Stop();
            }

            // Start from the idle state.
            SetHealing(false, log);
        }

        private static void SetHealing(bool on, MelonLogger.Instance log)
        {
            // Exceptions are swallowed, so a missing Healing parameter or a destroyed Animator
            // cannot break the tick.
            try
            {
                if (_beamAnim != null)
                {
                    _beamAnim.SetBool(HealingParam, on);
                }
            }
            catch { }

            // Play or stop the anchor-child glow when it exists.
            if (_glow != null)
            {
                try
                {
                    if (on)
                    {
                        _glow.Play();
                    }
                    else
                    {
                        _glow.Stop();
                    }
                }
                catch { }
            }
        }

        // Stops the beam and drops every reference, so a later Bind starts from a clean state.
        public static void Unbind()
        {
            if (IsActive)
            {
                SafeStop();
                // SetHealing never reads its log argument, so passing null is harmless here.
                SetHealing(false, null);
                MediGunSfx.BeamOff();
            }

            // The smoothing state (_smoothed, _frame, _offset) is kept. Going active resets it
            // before it is read.
            _ps = null;
            _beamAnim = null;
            _glow = null;
            _anchor = null;
            _boundRoot = null;
            IsActive = false;
            IsBound = false;
        }

        public static void Tick(MelonLogger.Instance log)
        {
            if (!IsBound)
            {
                return;
            }

            // Unity's own missing-object test: a destroyed object compares equal to null.
            if (_ps == null || _anchor == null)
            {
                Unbind();
                return;
            }

            // The beam wants to play only when all three hold. Losing any one of them turns it
            // off.
            bool want = MediGunCore.IsFiring && BeamTarget.HasTarget && DellHandMount.IsEquipped;

            if (want)
            {
                // Target is refreshed only while wanted. When idle it keeps its last value, which
                // SmoothAnchor ignores.
                Target = BeamTarget.AimPoint;

                if (!IsActive)
                {
                    IsActive = true;
                    // On activation the anchor starts at the target, not at a stale position.
                    // Clearing _frame forces the chest offset to be recaptured.
                    _smoothed = Target;
                    _anchor.position = _smoothed;
                    _frame = null;

                    _ps.Play();
                    SetHealing(true, log);
                    MediGunSfx.BeamOn();
                }
            }
            else
            {
                if (IsActive)
                {
                    IsActive = false;
                    SafeStop();
                    SetHealing(false, log);
                    MediGunSfx.BeamOff();
                }
            }

            // This must run after Target is assigned above, so the anchor chases this frame's aim
            // point.
            SmoothAnchor();
        }

        private static void SafeStop()
        {
            if (_ps == null)
            {
                return;
            }

            try
            {
                _ps.Stop();
            }
            catch
            {
                // the particle's Unity object may already be gone
            }
        }

        // Moves the anchor toward the aim point.
        //
        // Without a chest to follow, the anchor position itself is lerped toward the target.
        // With one, the offset from the chest is lerped instead, and its lag behind the live offset
        // is clamped to MaxLag, so the anchor never trails the aim point by more than that.
        private static void SmoothAnchor()
        {
            if (_anchor == null || !IsActive)
            {
                return;
            }

            Transform chest = FollowFrame();

            if (chest == null)
            {
                // Dropping the frame means a chest that reappears starts from the live offset
                // instead of an old one.
                _frame = null;
                // For example, at 90 fps dt is 1/90, so a ≈ 1 - e^-0.278 ≈ 0.24 of the gap each
                // frame. At 45 fps a ≈ 0.43, which matches two 90 fps steps. This branch has no
                // MaxLag clamp.
                float a0 = 1f - Mathf.Exp(-AnchorLerp * Time.deltaTime);
                _smoothed = Vector3.Lerp(_smoothed, Target, a0);
                _anchor.position = _smoothed;
                return;
            }

            // The aim point expressed relative to the chest.
            Vector3 rel = Target - chest.position;

            // First use, or a different chest: nothing to smooth from, so start at the live offset.
            if (chest != _frame)
            {
                _frame = chest;
                _offset = rel;
            }

            float a = 1f - Mathf.Exp(-AnchorLerp * Time.deltaTime);
            _offset = Vector3.Lerp(_offset, rel, a);

            // Clamp the lag of the smoothed offset behind the live one to MaxLag.
            Vector3 lag = _offset - rel;
            float lagLength = lag.magnitude;
            // For example, a lag of 0.2 m scales by 0.05 / 0.2 = 0.25, leaving 0.05 m in the same
            // direction. lagLength is above MaxLag here, so it is never zero.
            if (lagLength > MaxLag)
            {
                _offset = rel + lag * (MaxLag / lagLength);
            }

            // Chest motion is added without lag. Only the offset from the chest trails.
            _smoothed = chest.position + _offset;
            _anchor.position = _smoothed;
        }

        // What the smoothed anchor should follow this frame - the held target's chest, or null
        // to smooth toward the aim point directly.
        private static Transform FollowFrame()
        {
            // Any exception from the finders falls back to direct smoothing toward the aim point.
            try
            {
                if (BeamTarget.IsPlayer)
                {
                    return PlayerFinder.Chest != null ? PlayerFinder.Chest.transform : null;
                }
                if (BeamTarget.IsNpc)
                {
                    // ChestFinder.Of may also return null, which selects the direct smoothing
                    // branch as well.
                    return TargetFinder.Current != null ? ChestFinder.Of(TargetFinder.Current) : null;
                }
            }
            catch
            {
                // no chest -> fall back to smoothing toward the target point
            }
            return null;
        }

        /// <summary>
        /// Depth-first pre-order in sibling order. An inactive match is skipped, but its children
        /// are still searched. parent must not be null.
        /// </summary>
        private static Transform FindDeep(Transform parent, string name)
        {
            if (parent.name == name && parent.gameObject.activeInHierarchy)
            {
                return parent;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform found = FindDeep(parent.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
