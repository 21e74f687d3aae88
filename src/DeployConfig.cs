/*
 * Holds the player's deploy hand, deploy shortcut and OP flag as MelonPreferences entries and
 * mirrors them on a BoneMenu page. Init must run once before the getters reflect saved values;
 * until then, or when loading fails, Hand and Shortcut fall back to right hand and double-tap.
 * Menu changes write straight to the entries, save the file, reset ControllerInput's detection
 * state and refresh the label. ApplyProfile picks MediGunProfile.Current from the OP flag or,
 * failing that, from the worn avatar's name. DellHandMount calls it again whenever it adopts a new
 * muzzle.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace PelvaBex
{
    public enum DeployHand { Right, Left }

    public enum DeployShortcut
    {
        DoubleTapMenuButton, // double-tap B (right) / Y (left)
        HoldMenuButton,      // hold B / Y for a beat
        TriggerPlusMenuButton,
        GripPlusMenuButton,
        DoubleClickThumbstick,
        BothMenuButtons      // B + Y together
    }

    // --- Settings: the player's pick of controller shortcut -----------------
    // Persisted through MelonPreferences (UserData/MelonPreferences.cfg) and
    // editable through the BoneMenu page built in Init.
    public static class DeployConfig
    {
        private static MelonPreferences_Category _cat;
        private static MelonPreferences_Entry<int> _hand;   // 0 right, 1 left
        private static MelonPreferences_Entry<int> _shortcut;
        private static MelonPreferences_Entry<bool> _op;
        private static BoneLib.BoneMenu.FunctionElement _label;

        /// <summary>
        /// Out-of-range stored values are clamped: 7 becomes 1 (Left) and -3 becomes 0 (Right).
        /// </summary>
        public static DeployHand Hand =>
            _hand == null ? DeployHand.Right : (DeployHand)Mathf.Clamp(_hand.Value, 0, 1);

        /// <summary>
        /// Unlike Hand, an undefined value such as 9 is not clamped but falls back to
        /// DoubleTapMenuButton.
        /// </summary>
        public static DeployShortcut Shortcut =>
            _shortcut == null || !Enum.IsDefined(typeof(DeployShortcut), _shortcut.Value)
                ? DeployShortcut.DoubleTapMenuButton
                : (DeployShortcut)_shortcut.Value;

        public static void Init(MelonLogger.Instance log)
        {
            try
            {
                _cat = MelonPreferences.CreateCategory("PelvaBex", "PelvaBex");
                _hand = _cat.CreateEntry("DeployHand", 0, "Deploy hand",
                    "0 = right controller, 1 = left controller");
                _shortcut = _cat.CreateEntry("DeployShortcut", (int)DeployShortcut.DoubleTapMenuButton,
                    "Deploy shortcut",
                    "0 double-tap menu button (B/Y), 1 hold menu button, 2 trigger + menu button, 3 grip + menu button, 4 double-click thumbstick, 5 both menu buttons (B+Y)");
                _op = _cat.CreateEntry("OpMediGun", false, "OP Medi-Gun",
                    "true = instant heal + instant revive (OP profile), false = the standard Medi-Gun");
            }
            catch (Exception e)
            {
                log.Warning("Couldn't load the deploy settings (" + e.GetType().Name + ") - using double-tap B");
            }

            // The menu is built after the entries so that its controls start from the loaded
            // values; a failure here leaves the settings usable from the file.
            try { BuildMenu(); }
            catch (Exception e)
            {
                log.Warning("Couldn't build the BoneMenu page (" + e.GetType().Name + ") - settings still load from MelonPreferences.cfg");
            }

            // Runs even if loading failed, so MediGunProfile.Current is always set; without _op it
            // follows the avatar, Standard until one is worn.
            ApplyProfile();
            log.Msg("Deploy shortcut: " + Describe());
            log.Msg("Medi-Gun: " + MediGunProfile.Current.Name);
        }

        private static void BuildMenu()
        {
            BoneLib.BoneMenu.Page page = BoneLib.BoneMenu.Page.Root.CreatePage("Medi-Gun",
                new Color(0.55f, 0.85f, 1f), 0, true);

            // A yellow function element with an empty action serves as a read-only label, and Set
            // rewrites its text.
            _label = page.CreateFunction(LabelText(), Color.yellow, () => { });
            page.CreateEnum("Hand", Color.white, Hand, (Enum v) =>
            {
                // BoneMenu passes the chosen value as Enum, so it is unboxed to its own enum type
                // before the int cast.
                Set(_hand, (int)(DeployHand)v);
            });
            page.CreateEnum("Shortcut", Color.white, Shortcut, (Enum v) =>
            {
                Set(_shortcut, (int)(DeployShortcut)v);
            });
            page.CreateBool("OP Medi-Gun", new Color(1f, 0.45f, 0.45f),
                _op != null && _op.Value, (bool v) =>
                {
                    // Without a loaded entry the toggle changes nothing, so the profile stays on
                    // the avatar's choice.
                    if (_op == null) return;
                    _op.Value = v;
                    try { _cat.SaveToFile(false); } catch { }
                    ApplyProfile();
                    MelonLogger.Msg("Medi-Gun changed: " + MediGunProfile.Current.Name);
                });
        }

        /// <summary>
        /// OP overrides the avatar. Otherwise the avatar root's name, or null when none is worn,
        /// goes to ForAvatar.
        /// </summary>
        internal static void ApplyProfile() =>
            MediGunProfile.Current = _op != null && _op.Value
                ? MediGunProfile.OP
                : MediGunProfile.ForAvatar(DellHandMount.AvatarRoot != null ? DellHandMount.AvatarRoot.name : null);

        private static void Set(MelonPreferences_Entry<int> entry, int value)
        {
            if (entry == null)
                return;
            entry.Value = value;
            // Save failures are ignored, and the new value still applies for this run.
            try { _cat.SaveToFile(false); } catch { }
            // Clears the double-tap, hold and combo state, so timing left over from the old
            // shortcut cannot fire the new one.
            ControllerInput.ResetDeployDetection();
            if (_label != null)
            {
                try { _label.ElementName = LabelText(); } catch { }
            }
            MelonLogger.Msg("Deploy shortcut changed: " + Describe());
        }

        private static string LabelText() => "Deploy: " + Describe();

        public static string Describe()
        {
            // The menu button letter follows the hand: B on the right controller, Y on the left.
            bool right = Hand == DeployHand.Right;
            string letter = right ? "B" : "Y";
            string handWord = right ? "right" : "left";
            switch (Shortcut)
            {
                case DeployShortcut.HoldMenuButton:
                    return "Hold " + letter + " (" + handWord + " hand)";
                case DeployShortcut.TriggerPlusMenuButton:
                    return (right ? "Right" : "Left") + " trigger + " + letter;
                case DeployShortcut.GripPlusMenuButton:
                    return (right ? "Right" : "Left") + " grip + " + letter;
                case DeployShortcut.DoubleClickThumbstick:
                    return "Double-click " + handWord + " thumbstick";
                case DeployShortcut.BothMenuButtons:
                    // Independent of the hand: this shortcut always uses both controllers.
                    return "B + Y together";
                default:
                    return "Double-tap " + letter + " (" + handWord + " hand)";
            }
        }
    }
}
