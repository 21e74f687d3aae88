/*
 * Drives the mod from MelonLoader's per-frame update. Each frame it ticks input, gun state, target
 * search, healing, and then beam, sound and effect output in that order, grouped into profiler
 * sections 0–6. Every half second it polls the hand mount and, while the gun is equipped, binds
 * input, beam, sound and the Fusion bridge to the avatar. When the muzzle instance changes or the
 * gun is gone, it tears the avatar bindings down. Fusion-dependent parts run only when Fusion is
 * detected.
 */
using HarmonyLib;
using MelonLoader;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;

[assembly: MelonInfo(typeof(PelvaBex.Main), "PelvaBex", "1.0.0", "PelvaBex")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace PelvaBex;

public class Main : MelonMod
{
    private const float CheckInterval = 0.5f;
    private float _nextCheck;
    private int _boundMuzzleId;            // Muzzle proxy instance the bind was made for; 0 = unbound

    public override void OnInitializeMelon()
    {
        LoggerInstance.Msg("PelvaBex loaded");
        ThreatBook.SetLog(LoggerInstance);
        DeployConfig.Init(LoggerInstance);
    }

    public override void OnUpdate()
    {
        Prof.Begin(0);
        ControllerInput.Tick();
        Prof.End(0);

        PrivateTools.Tick(LoggerInstance);

        Prof.Begin(1);
        MediGunCore.Tick(LoggerInstance);
        Prof.End(1);

        Prof.Begin(2);
        HandLockout.Tick(LoggerInstance);
        Prof.End(2);

        Prof.Begin(3);
        TargetFinder.Tick(LoggerInstance);
        PlayerFinder.Tick(LoggerInstance);
        BeamTarget.Tick(LoggerInstance);
        Prof.End(3);

        if (FusionDetect.IsPresent) NpcOwnership.Tick(LoggerInstance);

        Prof.Begin(4);
        Healer.Tick(LoggerInstance);
        PlayerHealer.Tick(LoggerInstance);
        if (FusionDetect.IsPresent) FusionThreats.EnsureHooked();
        MeleeBoost.Tick();
        Bodyguard.Tick(LoggerInstance);
        Prof.End(4);

        Prof.Begin(5);
        BeamRenderer.Tick(LoggerInstance);
        BeamController.Tick(LoggerInstance);
        MediGunSfx.Tick();
        if (FusionDetect.IsPresent) FusionBridge.Tick(LoggerInstance);
        PatientFx.Tick(LoggerInstance);
        MirrorBus.Tick();
        Prof.End(5);

        Prof.Begin(6);
        if (Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + CheckInterval;
            DellHandMount.Poll(LoggerInstance);
            RightHand.Poll(LoggerInstance);

            // Binds are reissued on every poll while equipped; MediGunSfx.Bind, for one, returns
            // early when the root is unchanged.
            if (DellHandMount.IsEquipped && DellHandMount.Muzzle != null)
            {
                int id = DellHandMount.Muzzle.GetInstanceID();
                // A different muzzle instance tears down the old bindings before the ID is
                // replaced; coming from 0, there is nothing to tear down.
                if (id != _boundMuzzleId)
                {
                    if (_boundMuzzleId != 0) UnbindAvatar();
                    _boundMuzzleId = id;
                }

                // Prefers the mount's avatar root and falls back to the muzzle's scene root when
                // it is null; ControllerInput is always bound to the muzzle root.
                Transform root = DellHandMount.AvatarRoot != null ? DellHandMount.AvatarRoot
                                 : DellHandMount.Muzzle.root;
                ControllerInput.Bind(DellHandMount.Muzzle.root, LoggerInstance);
                BeamController.Bind(root, DellHandMount.Muzzle, LoggerInstance);
                MediGunSfx.Bind(root, LoggerInstance);
                if (FusionDetect.IsPresent) FusionBridge.Bind(root, LoggerInstance);
            }
            else
            {
                // Clearing the ID makes the next equip count as a new muzzle; while unequipped,
                // UnbindAvatar runs on every poll.
                _boundMuzzleId = 0;
                UnbindAvatar();
            }
        }
        Prof.End(6);
        Prof.Frame(LoggerInstance);
    }

    private void UnbindAvatar()
    {
        ControllerInput.Unbind();
        BeamController.Unbind();
        MediGunSfx.Unbind();
        BeamTarget.Clear();
        Bodyguard.Reset();
        MeleeBoost.Reset();
        SdkRevive.Reset();
        MirrorBus.Reset();
        PatientFx.Reset(LoggerInstance);
        if (FusionDetect.IsPresent) FusionBridge.Unbind();
    }

    /// <summary>
    /// NpcOwnership and FusionThreats are released only here, not in UnbindAvatar.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        HandLockout.ForceRestore(LoggerInstance);
        BeamRenderer.Cleanup();
        PatientFx.Reset(LoggerInstance);
        BeamController.Unbind();
        MediGunSfx.Unbind();
        Bodyguard.Reset();
        MeleeBoost.Reset();
        MirrorBus.Reset();
        if (FusionDetect.IsPresent)
        {
            FusionBridge.Unbind();
            NpcOwnership.Unbind();
            FusionThreats.Unhook();
        }
    }
}
