/*
 * Mirrors Medi-Gun state into global shader floats each frame while the gun is equipped: deployed
 * and healing flags as 0 or 1 and, while the beam is active, the beam anchor's position in
 * muzzle-local space.
 */
using UnityEngine;

namespace PelvaBex;

/// <summary>
/// Publishes the Medi-Gun state as global shader floats.
/// </summary>
public static class MirrorBus
{
    private const string KDeployed = "_DellMG_Deployed";
    private const string KHealing  = "_DellMG_Healing";
    private const string KX = "_DellMG_BeamX";
    private const string KY = "_DellMG_BeamY";
    private const string KZ = "_DellMG_BeamZ";

    public static void Tick()
    {
        if (!DellHandMount.IsEquipped) return;

        Set(KDeployed, MediGunCore.State == GunState.Deployed, ref _deployed);

        bool beam = BeamController.IsActive;
        Set(KHealing, beam, ref _healing);
        if (!beam) return;

        try
        {
            Transform muzzle = DellHandMount.Muzzle;
            Transform anchor = BeamController.Anchor;
            if (muzzle == null || anchor == null) return;

            // Expressed relative to the muzzle, so shaders get the anchor position in the gun's
            // own space.
            Vector3 r = muzzle.InverseTransformPoint(anchor.position);
            Shader.SetGlobalFloat(KX, r.x);
            Shader.SetGlobalFloat(KY, r.y);
            Shader.SetGlobalFloat(KZ, r.z);
        }
        catch { /* Unity object released */ }
    }

    public static void Reset()
    {
        try
        {
            Shader.SetGlobalFloat(KDeployed, 0f);
            Shader.SetGlobalFloat(KHealing, 0f);
        }
        catch { }
        _deployed = _healing = -1;
    }

    /// <summary>
    /// Writes only when the value changes; the -1 start and reset value forces the next write.
    /// </summary>
    private static void Set(string key, bool value, ref int last)
    {
        int v = value ? 1 : 0;
        if (v == last) return;
        last = v;
        try { Shader.SetGlobalFloat(key, v); } catch { }
    }

    private static int _deployed = -1;
    private static int _healing  = -1;
}
