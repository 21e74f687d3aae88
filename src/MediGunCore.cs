/*
 * Tracks the Medi-Gun's deploy state from layer 0 of the gun animator, turns deploy presses into
 * animator triggers and decides whether the beam may fire. Tick runs once per frame: with no gun
 * equipped it resets everything; otherwise it handles a deploy press, times any retraction and
 * fires RetractDone when it ends, then maps the animator state to GunState. State changes play
 * deploy or retract sounds and, with Fusion present, broadcast them. IsFiring needs a charged
 * deployed clip and a held trigger.
 */
using MelonLoader;
using UnityEngine;

namespace PelvaBex;

/// <summary>Where the gun is. Unknown until an equipped avatar's animator has been read.</summary>
public enum GunState { Unknown, Stowed, Deployed }

/// <summary>Deploy/retract state and the fire gate.</summary>
public static class MediGunCore
{
    public const string IdleStateName = "Idle";
    public const string DeployedStateName = "Medi-Gun_Deploying"; // the "deployed" state is named Deploying
    public const string RetractStateName = "Medi-Gun_Retracting";
    public const string DeployTriggerName = "BPress";
    public const string RetractDoneTrigger = "RetractDone";
    public const float ReadySeconds = 1f;

    /// <summary>"Charged" = the deploy animation has played for ReadySeconds.</summary>
    public static bool IsReady { get; private set; }

    public const float RetractSpeed = 1f;        // animator playback speed

    /// <summary>True while the gun is charged AND the trigger is held. BeamController owns the beam.</summary>
    public static bool IsFiring { get; private set; }

    public static GunState State { get; private set; } = GunState.Unknown;

    public const float RetractDuration = 0.0f;

    /// <summary>Used when no retract clip length can be found.</summary>
    public const float RetractFallback = 0.35f;

    public const bool Diagnostics = false;

    public static void Tick(MelonLogger.Instance log)
    {
        // Going to Unknown means the next equip moves Unknown to Stowed, which plays no retract
        // sound.
        if (!DellHandMount.IsEquipped || DellHandMount.GunAnimator == null)
        {
            SetState(GunState.Unknown, log);
            IsFiring = IsReady = false;
            _retracting = false;
            _retractEndsAt = -1f;
            return;
        }

        Animator anim = DellHandMount.GunAnimator;
        AnimatorStateInfo info = anim.GetCurrentAnimatorStateInfo(0);

        bool inIdle = info.IsName(IdleStateName);
        bool inDeployed = info.IsName(DeployedStateName);

        if (ControllerInput.DeployPressed)
            HandleDoubleTap(anim, info, inIdle, inDeployed, log);

        // Once the animator is actually in the retract state, the clip length replaces the
        // estimate, once per retraction. E.g. started at t=10, clip 0.8 s at speed 1 gives an end
        // at 10.8.
        if (_retractEndsAt > 0f && !_retractMeasured
            && info.IsName(RetractStateName) && info.length > 0.01f)
        {
            _retractMeasured = true;
            _retractEndsAt = _retractStartedAt + info.length / RetractSpeed;   // wall-time = animation ÷ speed
        }

        // When the timer lapses, RetractDone lets the animator leave the retract state; -1 marks
        // no retraction pending.
        if (_retractEndsAt > 0f && Time.time >= _retractEndsAt)
        {
            _retractEndsAt = -1f;
            _retracting = false;
            anim.SetTrigger(RetractDoneTrigger);
        }

        if (inIdle) _retracting = false;            // Idle entered — no longer retracting

        // Every state other than the deploying one, including retract and transitions, reports
        // Stowed.
        SetState(inDeployed ? GunState.Deployed : GunState.Stowed, log);

        bool ready = false;
        // Ready after ReadySeconds of play, or after one full pass for shorter clips. E.g. a 2 s
        // clip at normalizedTime 0.5 has played 1 s and is ready; a 0.6 s clip is ready at
        // normalizedTime 1.
        if (inDeployed && !_retracting)
            ready = info.normalizedTime * info.length >= ReadySeconds
                 || info.normalizedTime >= 1f;

        if (ready != IsReady)
        {
            IsReady = ready;
            if (Diagnostics) LogDiagnostics(anim, info, inIdle, inDeployed, log);
        }

        bool firing = IsReady && ControllerInput.TriggerHeld;
        if (firing != IsFiring) IsFiring = firing;
    }

    private static void HandleDoubleTap(Animator anim, AnimatorStateInfo info,
                                        bool inIdle, bool inDeployed, MelonLogger.Instance log)
    {
        // A press while deployed starts a retraction with the same BPress trigger. The timer is at
        // least 0.5 s, so the 0.35 s fallback becomes 0.5 s.
        if (inDeployed)
        {
            float rl = RetractClipLength(anim);
            if (rl <= 0f) rl = RetractFallback;
            _retractStartedAt = Time.time;
            _retractEndsAt = Time.time + Mathf.Max(rl, 0.5f);
            _retractMeasured = false;
            _retracting = true;
            anim.SetTrigger(DeployTriggerName);
            return;
        }

        if (!inIdle) return;                        // mid-clip — ignore
        if (RightHand.IsHolding) return;            // right palm on the gun — no deploy

        anim.SetTrigger(DeployTriggerName);
    }

    /// <summary>
    /// Longest retract clip in wall-time seconds, or -1 when none is found.
    /// </summary>
    private static float RetractClipLength(Animator anim)
    {
        // Keeps the longest clip whose name contains "retract" in any case; an interop exception
        // returns the best found so far.
        float best = -1f;
        try
        {
            RuntimeAnimatorController rac = anim.runtimeAnimatorController;
            if (rac == null) return -1f;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AnimationClip> clips = rac.animationClips;
            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip c = clips[i];
                if (c == null || !c.name.ToLowerInvariant().Contains("retract")) continue;
                if (c.length / RetractSpeed > best) best = c.length / RetractSpeed;
            }
        }
        catch { /* return fallback */ }
        return best;
    }

    /// <summary>Gated by Diagnostics.</summary>
    private static void LogDiagnostics(Animator anim, AnimatorStateInfo info,
                                       bool inIdle, bool inDeployed, MelonLogger.Instance log)
    {
        _nextDiagLog = Time.time + 0.5f;
        if (!inIdle && !inDeployed && info.IsName(RetractStateName)) { /* mid-retraction */ }
    }

    private static void SetState(GunState next, MelonLogger.Instance log)
    {
        // Only transitions act, so sounds and broadcasts fire once per change, not every frame.
        if (next == State) return;

        GunState prev = State;
        State = next;

        if (next == GunState.Deployed)
        {
            MediGunSfx.Deploy();
        }
        else if (next == GunState.Stowed && prev == GunState.Deployed)
        {
            MediGunSfx.Retract();
        }

        if (!FusionDetect.IsPresent) return;
        if (next == GunState.Deployed) FusionBridge.BroadcastDeploy();
        else if (next == GunState.Stowed && prev == GunState.Deployed) FusionBridge.BroadcastRetract();
    }

    /// <summary>
    /// A value above 0 means a retraction timer is armed.
    /// </summary>
    private static float _retractEndsAt = -1f;   // -1 = no retraction in progress
    private static float _retractStartedAt = -1f;

    private static float _nextDiagLog;

    private static bool _retractMeasured;

    /// <summary>
    /// True from a retract press until Idle or the timer ends; it blocks readiness so a retracting
    /// gun cannot fire.
    /// </summary>
    private static bool _retracting;
}
