using System;
using BepInEx.Configuration;

namespace WeaponsOfMassDestruction
{
  // prefab name -> what the blast does with it
  internal sealed class PrefabInfo
  {
    public string Name;
    public BlastKind Kind;
    public string Never;                                 // why it is never the thing hit, or null
    public string Keepsake;
    public bool HasPiece;                                // it has a piece with health
    public bool HoldsItems;                              // it has a container
    public RockShape Rock;
    public int RockPieces;                               // the pieces a hit splits it into
    public float RockPieceHealth;                        // what each of those pieces has on its own
    public float BaseHealth;
    public int Material;

    /// <summary>
    /// One instance shared by every prefab not in the list, so changing its fields changes them for
    /// all of those prefabs.
    /// </summary>
    public static readonly PrefabInfo Unlisted = new PrefabInfo { Name = "?" };
  }

  // everything the settings say, read once per detonation
  internal struct BlastSettings
  {
    public float ObjectDamage;    // 0 = not at all
    public float CreatureDamage;
    public float BudgetMs;
    public float EffectsPerSecond;
    public StructureRule Structures;
    public DropsRule Drops;
    public bool SpareTamed;
    public bool KeepSpecial;
    public float Clear;           // no destruction at or inside this

    public static BlastSettings Read(float blastRadius)
    {
      // Without a crater kind given, the bowl is used.
      return Read(blastRadius, CraterKind.Bowl);
    }

    public static BlastSettings Read(float blastRadius, CraterKind kind)
    {
      BlastSettings settings = Read();
      float reach = 0f;
      // Without object damage there is no ground reach. A reach that throws counts as none, so the
      // clear radius depends on the blast radius alone.
      try { reach = settings.ObjectDamage > 0 ? Crater.GroundReach(blastRadius, kind) : 0f; }
      catch (Exception) { reach = 0f; }
      settings.Clear = BlastRules.ClearRadius(blastRadius, reach);
      return settings;
    }

    public static BlastSettings Read()
    {
      return new BlastSettings
      {
        KeepSpecial = Protection.SpareSpecial(),
        ObjectDamage = Number(Settings.ObjectDamage),
        CreatureDamage = Number(Settings.CreatureDamage),
        BudgetMs = Number(Settings.BlastBudgetMs),
        EffectsPerSecond = Number(Settings.BlastEffectsPerSecond),
        Structures = Protection.Rule((StructureDamageMode)(Settings.StructureDamage != null ? (int)Settings.StructureDamage.Value : 0)),
        Drops = Protection.Rule((DropsMode)(Settings.Drops != null ? (int)Settings.Drops.Value : 0)),
        SpareTamed = Settings.SpareTamed == null || Settings.SpareTamed.Value
      };
    }

    // an empty, negative or NaN number reads as turned off, which is what every one of these numbers
    // does when they are 0
    private static float Number(ConfigEntry<float> entry)
    {
      float value = entry != null ? entry.Value : 0f;
      // Infinity is turned off too. NaN fails the comparison and so reads as 0.
      return value > 0f && !float.IsInfinity(value) ? value : 0f;
    }
  }
}
