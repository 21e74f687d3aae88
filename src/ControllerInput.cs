/*
 * Turns raw controller button states into a single deploy signal for the chosen hand and shortcut.
 * Bind locates the right and left OpenController components under the rig root. Tick must then be
 * called once per frame to sample trigger and grip and run the detector picked by DeployConfig,
 * and Unbind drops the controllers and all detector state. DeployPressed is true only for the tick
 * in which a shortcut fired. The double-tap, hold and combo detectors keep their timing in shared
 * static fields, which ResetDeployDetection clears when the shortcut changes.
 */
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;

namespace PelvaBex
{
    // Controller bindings for the deploy shortcuts, read straight off the rig's
    // OpenController components.
    public static class ControllerInput
    {
        // Relative to the rig root (VRControllerRig/TrackingSpace/...).
        public const string RightControllerPath = "VRControllerRig/TrackingSpace/ControllerRt";
        public const string LeftControllerPath = "VRControllerRig/TrackingSpace/ControllerLf";

        public const float DoubleTapWindow = 0.4f; // seconds between two B presses
        public const float HoldSeconds = 0.6f;     // how long B must stay down for the hold shortcut

        private static float _lastPressTime = -99f;
        private static bool _lastButton;
        private static bool _lastCombo;
        private static bool _holdFired;
        private static float _holdSince = -1f;
        private static bool _loggedNoLeft;
        private static bool _leftSearched;

        public static OpenController Right { get; private set; }
        public static OpenController Left { get; private set; }

        public static bool IsBound => Right != null;

        public static bool TriggerHeld { get; private set; }
        public static bool GripHeld { get; private set; }
        public static bool DeployPressed { get; private set; }

        public static bool DoubleTappedB => DeployPressed;

        public static void Bind(Transform rigRoot, MelonLogger.Instance log)
        {
            if (rigRoot == null)
                return;

            if (Right == null)
            {
                // The right controller is looked up again on every Bind call until it is found,
                // and IsBound depends only on it.
                Transform r = rigRoot.Find(RightControllerPath);
                if (r == null)
                    Log.WarnOnce("noRight", "Could not find " + RightControllerPath);
                else
                    Right = r.GetComponent<OpenController>();
            }

            // The left controller is searched once per binding, even if it is not found, until
            // Unbind clears _leftSearched.
            if (Left == null && !_leftSearched)
            {
                _leftSearched = true;
                Transform lf = rigRoot.Find(LeftControllerPath);
                if (lf != null)
                    Left = lf.GetComponent<OpenController>();

                if (Left == null)
                {
                    // Fallback: the first OpenController other than Right whose object name
                    // contains "lf" or "left", case-insensitive, inactive objects included.
                    Il2CppArrayBase<OpenController> all = rigRoot.GetComponentsInChildren<OpenController>(true);
                    for (int i = 0; i < all.Length; i++)
                    {
                        string n = all[i].gameObject.name.ToLowerInvariant();
                        if (all[i] != Right && (n.Contains("lf") || n.Contains("left")))
                        {
                            Left = all[i];
                            break;
                        }
                    }
                }

                // _loggedNoLeft is never reset, so this warning appears at most once per run, even
                // across rebinds.
                if (Left == null && !_loggedNoLeft)
                {
                    _loggedNoLeft = true;
                    log.Warning("Left controller not found - left-hand deploy shortcuts won't work.");
                }
            }
        }

        public static void Unbind()
        {
            Right = null;
            Left = null;
            _leftSearched = false;
            TriggerHeld = false;
            GripHeld = false;
            DeployPressed = false;
            ResetDeployDetection();
        }

        public static void ResetDeployDetection()
        {
            _lastButton = false;
            _lastCombo = false;
            _holdFired = false;
            _lastPressTime = -99f;
            _holdSince = -1f;
        }

        public static void Tick()
        {
            // Cleared first so that a deploy reports true for one tick only, and stays false while
            // unbound.
            DeployPressed = false;
            if (!IsBound)
                return;

            TriggerHeld = Right.GetPrimaryInteractionButton();
            GripHeld = Right.GetSecondaryInteractionButton();

            try { DeployPressed = DetectDeploy(); }
            catch { DeployPressed = false; }
        }

        private static bool DetectDeploy()
        {
            DeployShortcut shortcut = DeployConfig.Shortcut;
            OpenController hand = DeployConfig.Hand == DeployHand.Left ? Left : Right;

            // Needs both controllers: with no left controller the combo is always false. The
            // configured hand is ignored for this shortcut.
            if (shortcut == DeployShortcut.BothMenuButtons)
                return Edge(Right.GetBButton() && Left != null && Left.GetBButton());

            if (hand == null)
                return false;

            switch (shortcut)
            {
                case DeployShortcut.HoldMenuButton:
                    return Hold(hand.GetBButton());

                case DeployShortcut.TriggerPlusMenuButton:
                    return Edge(hand.GetPrimaryInteractionButton() && hand.GetBButton());

                case DeployShortcut.GripPlusMenuButton:
                    return Edge(hand.GetSecondaryInteractionButton() && hand.GetBButton());

                case DeployShortcut.DoubleClickThumbstick:
                    return DoubleTap(hand.GetThumbStick());

                default:
                    return DoubleTap(hand.GetBButton());
            }
        }

        // Rising edge on down: true if a second down-edge lands within DoubleTapWindow
        // of the first.
        private static bool DoubleTap(bool down)
        {
            bool fired = false;
            if (down && !_lastButton)
            {
                // Example: a press at t=10.0 stores 10.0, and a press at 10.3 falls within 0.4 s
                // and fires. Resetting to -99 makes a third press at 10.5 start a new pair instead
                // of firing again.
                if (Time.time - _lastPressTime <= DoubleTapWindow)
                {
                    fired = true;
                    _lastPressTime = -99f;
                }
                else
                {
                    _lastPressTime = Time.time;
                }
            }
            _lastButton = down;
            return fired;
        }

        // Fires once after the button has been held continuously for HoldSeconds.
        private static bool Hold(bool down)
        {
            // Releasing resets the timer and re-arms the shortcut.
            if (!down)
            {
                _holdSince = -1f;
                _holdFired = false;
                return false;
            }

            if (_holdSince < 0f)
                _holdSince = Time.time;

            // Example: with B down from t=5.0, this fires on the first tick at or after 5.6, then
            // stays false until B is released.
            if (!_holdFired && Time.time - _holdSince >= HoldSeconds)
            {
                _holdFired = true;
                return true;
            }
            return false;
        }

        // Rising edge of a combined press (e.g. trigger+B, B+Y).
        private static bool Edge(bool combo)
        {
            // Fires only on the tick where the combo becomes true, so holding the buttons does not
            // repeat the deploy.
            bool fired = combo && !_lastCombo;
            _lastCombo = combo;
            return fired;
        }
    }
}
