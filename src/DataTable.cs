using System;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction;

/// <summary>
/// Detail data about a prefab that the game does not carry on the prefab itself: what kind of
/// object it is for a blast, what it is made of, how it breaks.
/// </summary>
internal sealed class PrefabInfo
{
    public string Name;

    /// <summary>How the piece is treated while a blast's window is open.</summary>
    public BlastKind Kind;
    /// <summary>
    /// Never and Keepsake are kept as read from the data table.
    /// </summary>
    public string Never;
    public string Keepsake;
    public bool HasPiece;
    public bool HoldsItems;
    public RockShape Rock;
    public int RockPieces;
    public float RockPieceHealth;
    public float BaseHealth;
    public int Material;

    /// <summary>What a prefab not listed in the data table reads as.</summary>
    public static readonly PrefabInfo Unlisted = new PrefabInfo { Name = "?", };
}

/// <summary>
/// Every setting the damage systems read, loaded once when the blast begins.
/// </summary>
internal struct BlastSettings
{
    public float ObjectDamage;
    public float CreatureDamage;
    public float BudgetMs;
    public float EffectsPerSecond;
    public StructureRule Structures;
    public DropsRule Drops;
    public bool SpareTamed;
    public bool KeepSpecial;
    /// <summary>How far from the impact the ground is cleared (BlastRules.ClearRadius).</summary>
    public float Clear;

    /// <summary>
    /// A blast's own numbers: the shared settings, with the ground clear measured once for this
    /// blast's radius. A probe that fails clears nothing extra.
    /// </summary>
    public static BlastSettings Read(float blastRadius)
    {
        BlastSettings settings = Read();
        float reach = 0f;
        // Damage at or below zero skips the ground probe, and a probe that throws counts as zero
        // reach.
        try { reach = settings.ObjectDamage > 0f ? Crater.GroundReach(blastRadius) : 0f; }
        catch (Exception) { reach = 0f; }
        settings.Clear = BlastRules.ClearRadius(blastRadius, reach);
        return settings;
    }

    /// <summary>
    /// The plain read leaves Clear at 0; only the radius overload sets it.
    /// </summary>
    public static BlastSettings Read() => new BlastSettings
    {
        KeepSpecial = Protection.SpareSpecial(),
        ObjectDamage = Number(Settings.ObjectDamage),
        CreatureDamage = Number(Settings.CreatureDamage),
        BudgetMs = Number(Settings.BlastBudgetMs),
        EffectsPerSecond = Number(Settings.BlastEffectsPerSecond),
        Structures = Protection.Rule((StructureDamageMode)(Settings.StructureDamage != null ? (int)Settings.StructureDamage.Value : 0)),
        Drops = Protection.Rule((DropsMode)(Settings.Drops != null ? (int)Settings.Drops.Value : 0)),
        SpareTamed = Settings.SpareTamed == null || Settings.SpareTamed.Value,
    };

    private static float Number(BepInEx.Configuration.ConfigEntry<float> entry)
    {
        float value = entry != null ? entry.Value : 0f;
        // Negative, zero, NaN and infinite values all read as 0, because the comparison is false
        // for NaN.
        return value > 0f && !float.IsInfinity(value) ? value : 0f;
    }
}
