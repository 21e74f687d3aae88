/*
 * Shows and hides a patient effect found under the beam anchor, with all state kept in static
 * fields and Tick expected to run once per frame. Whenever BeamController.Anchor changes to a
 * different object, Tick looks up the effect child, its collider and its view child again, and
 * records the effect's local pose as home. While the beam is active on a player, the effect is
 * restarted the first time the beam lands and again whenever the patient's rig instance id
 * changes. When the beam goes off, the effect is parented back to the anchor, returned to its home
 * pose and deactivated. Reset forces that same detach.
 */
using System;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace PelvaBex
{
    /// <summary>
    /// Drives the patient effect that lives under the beam anchor: restarts it
    /// when the beam lands on a new player and puts it back home when the beam
    /// comes off.
    /// </summary>
    public static class PatientFx
    {
        public const string FxName = "MediGunPatientFX";
        public const bool Verbose = false;
        public const string ViewName = "PatientView";

        /// <summary>
        /// These references belong to the current _anchor and are rebuilt together when the anchor
        /// changes.
        /// </summary>
        static Transform _fx;
        static Transform _view;
        static Collider _col;
        static Transform _anchor;
        static bool _on;
        /// <summary>
        /// Instance id of the rig being treated, or 0 when no one is.
        /// </summary>
        static int _patient;
        static bool _missingLogged;
        /// <summary>
        /// The home pose is the local pose captured at bind time, and Detach restores it.
        /// </summary>
        static Vector3 _homePos;
        static Quaternion _homeRot;

        /// <summary>
        /// Becomes false through Forget, or when the current anchor has no child called FxName.
        /// </summary>
        public static bool IsBound => _fx != null;

        public static void Tick(MelonLogger.Instance log)
        {
            var anchor = BeamController.Anchor;
            // With no anchor, the references are dropped so that the next anchor is treated as new
            // and fully rebound.
            if (anchor == null)
            {
                Forget();
                return;
            }

            // A new anchor means the gun was rebuilt: look the effect up again.
            if (!ReferenceEquals(anchor, _anchor))
            {
                _anchor = anchor;
                // Clearing these makes the first active tick after a rebind restart the effect.
                _on = false;
                _patient = 0;
                _missingLogged = false;
                try { _fx = anchor.Find(FxName); }
                catch { _fx = null; }
                _col = null;
                _view = null;
                if (_fx != null)
                {
                    try { _col = _fx.GetComponent<Collider>(); }
                    catch { _col = null; }
                    try { _view = _fx.Find(ViewName); }
                    catch { _view = null; }
                }
                if (_fx != null)
                {
                    try
                    {
                        // Captured before any beam activity, so this is the pose the effect had
                        // under the fresh anchor.
                        _homePos = _fx.localPosition;
                        _homeRot = _fx.localRotation;
                    }
                    catch
                    {
                        _homePos = Vector3.zero;
                        _homeRot = Quaternion.identity;
                    }
                }
            }

            if (!_missingLogged) _missingLogged = true;
            // When there is nothing to drive, the lookup is retried only after the anchor changes.
            if (_fx == null) return;

            bool active = BeamController.IsActive && BeamTarget.IsPlayer;
            // The key is 0 when inactive. Example: the beam moves from rig id 1234 to rig 5678, so
            // key != _patient, Cycle runs again, and since wasOn is true a retarget is broadcast
            // when Fusion is present.
            int key = active ? PatientKey() : 0;

            if (active && (!_on || key != _patient))
            {
                bool wasOn = _on;
                _on = true;
                _patient = key;
                Cycle(log);
                // Only a switch from one patient to another needs telling the other side.
                if (wasOn && FusionDetect.IsPresent)
                    FusionBridge.BroadcastRetarget();
                return;
            }

            // Runs once per on-to-off transition because _on is cleared here.
            if (!active && _on)
            {
                _on = false;
                _patient = 0;
                Detach(log);
            }
        }

        /// <summary>
        /// Re-enables the collider and homes the view, then toggles the effect off and on. The
        /// toggle makes the effect's components go through disable and enable, so it restarts from
        /// its start state.
        /// </summary>
        static void Cycle(MelonLogger.Instance log)
        {
            try
            {
                if (_col != null) _col.enabled = true;
                HomeView();
                _fx.gameObject.SetActive(false);
                _fx.gameObject.SetActive(true);
            }
            catch (Exception ex)
            {
                if (log is not null) log.Msg("[pfx] cycle threw " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns early if nothing was ever bound. Otherwise the effect is reparented to the
        /// anchor first, so the home pose is applied in anchor space.
        /// </summary>
        static void Detach(MelonLogger.Instance log)
        {
            if (_fx == null || _anchor == null) return;
            try
            {
                _fx.SetParent(_anchor);
                _fx.localPosition = _homePos;
                _fx.localRotation = _homeRot;
                _fx.gameObject.SetActive(false);
                if (_col != null) _col.enabled = true;
                HomeView();
            }
            catch (Exception ex)
            {
                if (log is not null) log.Msg("[pfx] detach threw " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// worldPositionStays false keeps the view's local pose values under _fx. Errors are
        /// swallowed so homing never stops Cycle or Detach.
        /// </summary>
        static void HomeView()
        {
            if (_view == null || _fx == null) return;
            try
            {
                _view.SetParent(_fx, false);
                _view.gameObject.SetActive(false);
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when there is no current rig or the lookup throws.
        /// </summary>
        static int PatientKey()
        {
            try
            {
                RigManager rig = PlayerFinder.Current;
                return rig == null ? 0 : rig.GetInstanceID();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Leaves _anchor set, so the next tick does not rebind. With _on cleared, the next active
        /// tick restarts the effect.
        /// </summary>
        public static void Reset(MelonLogger.Instance log)
        {
            Detach(log);
            _on = false;
            _patient = 0;
        }

        /// <summary>
        /// _col, _view and the home pose are left as they are; the next bind overwrites them.
        /// </summary>
        static void Forget()
        {
            _fx = null;
            _anchor = null;
            _on = false;
            _patient = 0;
        }
    }
}
