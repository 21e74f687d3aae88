/*
 * Holds fixed healing parameters for each Medi-Gun mode as immutable instances, picks one by
 * avatar name and exposes a mutable Current selection that defaults to Standard.
 */
namespace PelvaBex;

/// <summary>Healing tuning for one Medi-Gun mode.</summary>
public sealed class MediGunProfile
{
    public readonly bool InstantRevive;

    public static readonly MediGunProfile Standard = new("Standard",
        heal: 0.48f, ceiling: 5.0f, grace: 3.0f, decay: 0.50f, playerCeiling: 2.5f);

    private MediGunProfile(string name, float heal, float ceiling,
                           float grace, float decay, float playerCeiling, bool instantRevive = false)
    {
        Name = name;
        InstantRevive = instantRevive;
        HealFraction = heal;
        Ceiling = ceiling;
        GraceSeconds = grace;
        DecaySeconds = decay;
        PlayerCeiling = playerCeiling;
    }

    /// <summary>
    /// Rate at which a ceiling above 1 falls back to 1 over DecaySeconds, or 0 with no headroom or
    /// no decay time. Standard: (5 − 1) / 0.5 = 8 per second; QuickFix: 0.25 / 15 ≈ 0.0167.
    /// </summary>
    public float DecayPerSecond => (Ceiling <= 1f || DecaySeconds <= 0f) ? 0f
                                                                         : (Ceiling - 1f) / DecaySeconds;

    public readonly float HealFraction;
    public readonly float Ceiling;
    public readonly float GraceSeconds;
    public readonly float DecaySeconds;
    public readonly float PlayerCeiling;
    public readonly string Name;

    /// <summary>Avatars whose name contains "Quick Fix" get QuickFix. Everything else → Standard.</summary>
    public static MediGunProfile ForAvatar(string avatarName)
    {
        // Case-insensitive substring match; null or empty names get Standard, and OP is never
        // returned here.
        if (!string.IsNullOrEmpty(avatarName)
            && avatarName.IndexOf("Quick Fix", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return QuickFix;
        return Standard;
    }

    public static readonly MediGunProfile QuickFix = new("Quick Fix",
        heal: 0.40f, ceiling: 1.25f, grace: 5.0f, decay: 15f, playerCeiling: 1.25f);

    /// <summary>
    /// The only profile with InstantRevive set.
    /// </summary>
    public static readonly MediGunProfile OP = new("OP",
        heal: 100f,
        ceiling: 5f, grace: 3f, decay: 0.5f, playerCeiling: 2.5f,
        instantRevive: true);

    /// <summary>Active profile.</summary>
    public static MediGunProfile Current = Standard;
}
