/*
 * Reads owner-only controller gestures every frame, using unscaled time so the timers keep running
 * when the time scale is slowed. Tick first runs any pending hub load, then re-checks every
 * AvatarCheckInterval whether the local avatar crate's barcode ID equals OwnerAvatarBarcode, and
 * reads six buttons only when it does. Holding all six fires CrashSave once, then latches until
 * every button is released. Otherwise, with left grip and left primary held and the left hand
 * empty, two rising edges of left B within DoubleTapWindow fire Respawn. CrashSave leaves the
 * server and schedules the hub load, or loads it at once; Respawn frees the body, heals it and
 * teleports it.
 */
using System;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Player;
using LabFusion.Network;
using UnityEngine;

namespace PelvaBex
{
    // Owner-only button gestures: crash save (all six buttons) and respawn
    // (left triggers held, double tap of left B).
    public static class PrivateTools
    {
        public const bool Enabled = true;
        public const bool CrashSaveEnabled = true;
        public const bool RespawnEnabled = true;
        // Avatar barcode the gestures are able to activate. Matching on the
        // crate barcode, not its display name.
        public const string OwnerAvatarBarcode = "QuaneVio.AlneVan.Avatar.Dell";
        /// <summary>
        /// Example: a first press at 10.00 and a second at 10.30 gives 0.30 ≤ 0.4, so Respawn runs.
        /// A second press at 10.50 instead starts a new first tap.
        /// </summary>
        public const float DoubleTapWindow = 0.4f;
        public const float AvatarCheckInterval = 0.5f;
        /// <summary>
        /// Seconds between disconnecting and loading the hub.
        /// </summary>
        public const float HubLoadDelay = 0.5f;

        /// <summary>
        /// Cached result of the barcode check, so it can lag an avatar change by up to
        /// AvatarCheckInterval.
        /// </summary>
        static bool _ownerAvatar;
        static float _nextAvatarCheck;
        static bool _crashLatched;
        /// <summary>
        /// Left B state from the previous frame, used to detect rising edges.
        /// </summary>
        static bool _lastY;
        /// <summary>
        /// Either 0 or 1: whether a first tap is waiting for its partner.
        /// </summary>
        static int _yTaps;

        public static bool IsOwnerAvatar => _ownerAvatar;
        public static void Tick(MelonLogger.Instance log)
        {
            // Deferred hub load after leaving a server.
            if (_loadHubAt > 0f && Time.unscaledTime >= _loadHubAt)
            {
                // Set to -1 before loading, so the guard (which needs a value > 0) fires only
                // once.
                _loadHubAt = -1f;
                LoadHub(log);
            }
            if (Time.unscaledTime >= _nextAvatarCheck)
            {
                _nextAvatarCheck = Time.unscaledTime + AvatarCheckInterval;
                _ownerAvatar = CheckOwnerAvatar();
            }

            var right = ControllerInput.Right;
            var left = ControllerInput.Left;
            // Clears the tap and edge state so a half-finished gesture cannot complete later.
            // _crashLatched is kept.
            if (!_ownerAvatar || right == null || left == null)
            {
                ResetInput();
                return;
            }

            bool rGrip;
            bool rPrimary;
            bool rMenu;
            bool lGrip;
            bool lPrimary;
            bool lMenu;
            // If any controller read throws, the frame is dropped and the state is cleared.
            try
            {
                rGrip = right.GetSecondaryInteractionButton();
                rPrimary = right.GetPrimaryInteractionButton();
                rMenu = right.GetBButton();
                lGrip = left.GetSecondaryInteractionButton();
                lPrimary = left.GetPrimaryInteractionButton();
                lMenu = left.GetBButton();
            }
            catch
            {
                ResetInput();
                return;
            }

            // Crash save: all six buttons held together, once per hold.
            if (rGrip && rPrimary && rMenu && lGrip && lPrimary && lMenu)
            {
                if (!_crashLatched)
                {
                    _crashLatched = true;
                    // Drops a pending first tap so it cannot pair with a press made after the
                    // chord.
                    ResetTaps();
                    CrashSave(log);
                }
                // Tracking left B here means a B still held from the chord does not count as a new
                // press once the latch clears.
                _lastY = lMenu;
                return;
            }
            // Wait for every button to be released before re-arming.
            if (_crashLatched)
            {
                if (!rGrip && !rPrimary && !rMenu && !lGrip && !lPrimary && !lMenu)
                    _crashLatched = false;
                _lastY = lMenu;
                return;
            }

            // LeftHandHolding returns true on error, which blocks the gesture.
            bool triggersHeld = lGrip && lPrimary && !LeftHandHolding();
            bool yPress = lMenu && !_lastY;
            _lastY = lMenu;

            // Letting go of grip or primary discards a pending first tap.
            if (!triggersHeld)
            {
                ResetTaps();
                return;
            }

            if (yPress)
            {
                float now = Time.unscaledTime;
                if (_yTaps == 1 && now - _lastYTap <= DoubleTapWindow)
                {
                    ResetTaps();
                    Respawn(log);
                    return;
                }
                // A press that is not a valid second tap, including one that came too late, opens
                // a new window.
                _yTaps = 1;
                _lastYTap = now;
            }
        }

        static bool LeftHandHolding()
        {
            try
            {
                var h = global::BoneLib.Player.LeftHand;
                return h != null && h.AttachedReceiver != null;
            }
            catch { return true; }
        }

        static void ResetTaps()
        {
            _yTaps = 0; _lastYTap = -1f;
        }

        static void ResetInput()
        {
            ResetTaps(); _lastY = false;
        }

        /// <summary>
        /// Returns false when the rig, crate or barcode is missing, or when a read throws.
        /// </summary>
        static bool CheckOwnerAvatar()
        {
            try
            {
                var rig = global::BoneLib.Player.RigManager;
                if (rig == null) return false;
                var crate = rig.AvatarCrate;
                if (crate == null || crate.Barcode == null) return false;
                return crate.Barcode.ID == OwnerAvatarBarcode;
            }
            catch { return false; }
        }

        public static void CrashSave(MelonLogger.Instance log)
        {
            log.Msg("[private] Crash Save");
            bool disconnected = false;
            if (FusionDetect.IsPresent)
            {
                // Returns false when there is no server. A thrown exception also leaves
                // disconnected false, so the hub loads at once.
                try { disconnected = PrivateFusion.LeaveServer(); }
                catch (Exception ex) { log.Warning("[private] disconnect failed: " + ex.GetType().Name); }
            }
            // Nothing is in flight off-server, so skip the timer.
            if (disconnected)
            {
                // Tick performs the load once unscaled time passes this mark.
                _loadHubAt = Time.unscaledTime + HubLoadDelay;
                return;
            }
            LoadHub(log);
        }

        static float _lastYTap = -1f;
        /// <summary>
        /// -1 means no hub load is pending.
        /// </summary>
        static float _loadHubAt = -1f;

        static void LoadHub(MelonLogger.Instance log)
        {
            try
            {
                // A failure is logged by exception type name only.
                SceneStreamer.Load(
                    new Barcode("c2534c5a-6b79-40ec-8e98-e58c5363656e"),
                    new Barcode("fa534c5a83ee4ec6bd641fec424c4142.Level.DefaultLoad"));
            }
            catch (Exception ex) { log.Warning("[private] hub load failed: " + ex.GetType().Name); }
        }

        public static void Respawn(MelonLogger.Instance log)
        {
            log.Msg("[private] Respawn");
            RigManager rig = null;
            try { rig = global::BoneLib.Player.RigManager; } catch { }
            if (rig == null) return;

            // Let Fusion release grips and constraints first.
            bool freed = false;
            // freed is true only when Fusion is present, the release steps have run, and a server
            // is active.
            if (FusionDetect.IsPresent)
            {
                try { freed = PrivateFusion.PrepareRespawn(); } catch { }
            }

            // Drop what the hands are holding so nothing follows the player.
            try { if (global::BoneLib.Player.LeftHand != null) global::BoneLib.Player.LeftHand.DetachObject(); }
            catch { }
            try { if (global::BoneLib.Player.RightHand != null) global::BoneLib.Player.RightHand.DetachObject(); }
            catch { }

            // Break constraints before rebuilding the body.
            try
            {
                // Each constraint is deleted on its own, so one failure does not skip the rest.
                var tracks = rig.GetComponentsInChildren<ConstraintTracker>(true);
                for (int i = 0; i < tracks.Length; i++)
                {
                    try { tracks[i].DeleteConstraint(); } catch { }
                }
            }
            catch { }

            // Put the ragdolled body back upright.
            try
            {
                var physics = rig.physicsRig;
                if (physics != null)
                {
                    // The rig is turned on before it is un-ragdolled.
                    physics.TurnOnRig();
                    physics.UnRagdollRig();
                }
            }
            catch { }

            // Full heal before the teleport.
            Health health = null;
            try { health = rig.health; } catch { }
            try
            {
                // The Player_Health path also stops running coroutines and resets the vignette
                // material; a plain Health only gets a full heal.
                var playerHealth = health != null ? health.TryCast<Player_Health>() : null;
                if (playerHealth != null)
                {
                    playerHealth.StopAllCoroutines();
                    playerHealth.SetFullHealth();
                    playerHealth.ResetVigMaterial();
                }
                else if (health != null)
                {
                    health.SetFullHealth();
                }
            }
            catch { }

            // The Fusion teleport is tried only while on a server. If it is not tried, or it
            // throws, the player falls back to Health.TeleportToCheckpoint.
            bool teleported = false;
            if (freed)
            {
                try { teleported = PrivateFusion.TeleportToSpawn(); } catch { }
            }
            if (!teleported)
            {
                try { if (health != null) health.TeleportToCheckpoint(); }
                catch (Exception ex) { log.Warning("[private] teleport failed: " + ex.GetType().Name); }
            }
        }
    }

    // Fusion calls, kept in their own methods so a missing Fusion copy fails
    // only the gated call.
    internal static class PrivateFusion
    {
        /// <summary>
        /// NoInlining keeps the LabFusion references inside these method bodies, so they are
        /// resolved only when the methods are JIT-compiled and called, not when the caller is.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool LeaveServer()
        {
            // With no server, CrashSave loads the hub immediately.
            if (!NetworkInfo.HasServer) return false;
            NetworkHelper.Disconnect("Crash Save");
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool PrepareRespawn()
        {
            // Stop replicating grips and constraints held on the dead body.
            try { LocalPlayer.ReleaseGrips(); } catch { }
            try { LocalPlayer.ClearConstraints(); } catch { }
            // Each step is guarded separately so that later steps still run.
            try { LocalRagdoll.ToggleRagdoll(false); } catch { }
            try { LocalVision.Blind = false; } catch { }
            // The return value is server presence, which decides whether Respawn uses the Fusion
            // teleport.
            return NetworkInfo.HasServer;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool TeleportToSpawn()
        {
            // Always returns true. An exception instead reaches Respawn's catch, which leaves
            // teleported false.
            LocalPlayer.TeleportToCheckpoint();
            return true;
        }
    }
}
