using RenriMex.NativeKit;

namespace AshMining;

/// <summary>
/// The two levers surfaced in the loader's settings window.
///
/// <para>Both take effect on the <b>next</b> map that is generated. The ore on a colony you have
/// already started was seeded when that map was made, so the descriptions say so.</para>
/// </summary>
internal static class MiningSettings
{
    /// <summary>
    /// Held so the change callbacks can read the setting's current value.
    /// </summary>
    private static ISetting _abundance;
    private static ISetting _guaranteeRich;

    internal static void Install(IModHost host)
    {
        // Range 0.25 to 3.0, default 1.0; the callback mirrors the value and refreshes the biome
        // weights.
        _abundance = host.AddSlider("ore_abundance", "Ore abundance", 0.25, 3.0, 1.0, false,
            "How much ore the world generator seeds into rocky terrain. 1.0 is the intended balance. " +
            "Applies to NEWLY GENERATED maps only — the rocks on a colony you have already started " +
            "were placed when that map was made.",
            () =>
            {
                MiningTunables.Abundance = _abundance.Number;
                // Reapplies biome ore weights with the new multiplier; maps already generated keep
                // their ore.
                OreWorldgen.EnsureVeinsInBiomes();
                MiningMod.Log($"[settings] ore abundance → {MiningTunables.Abundance:0.##}× (new maps only).");
            });

        _guaranteeRich = host.AddToggle("guarantee_rich", "Always include a rich seam", true,
            "Rich seams are rare enough that most maps roll none at all, so a colony can go its whole " +
            "life without one. With this on, a map that rolled no rich seam gets one promoted from a " +
            "seam it did roll. Turn it off if you would rather take the map as the dice gave it.",
            () =>
            {
                // Read by the generator only when a map is made, so the running colony is
                // unaffected.
                MiningTunables.GuaranteeRich = _guaranteeRich.Bool;
                MiningMod.Log("[settings] guaranteed rich seam → " +
                    (MiningTunables.GuaranteeRich ? "on" : "off") + " (new maps only).");
            });

        // Seed the static mirrors from the loader's saved values before anything reads them.
        MiningTunables.Abundance = _abundance.Number;
        MiningTunables.GuaranteeRich = _guaranteeRich.Bool;

        MiningMod.Log($"[settings] registered 2 setting(s) — abundance {MiningTunables.Abundance:0.##}×, " +
                      $"guaranteed rich seam {(MiningTunables.GuaranteeRich ? "on" : "off")}.");
    }
}

/// <summary>The values the generator reads. Plain statics so worldgen never needs the host.</summary>
internal static class MiningTunables
{
    /// <summary>Ore abundance multiplier for newly generated maps.</summary>
    internal static double Abundance = 1.0;

    /// <summary>
    /// When true, a map that rolled no rich seam gets one promoted from a seam it did roll; matches
    /// the toggle's default.
    /// </summary>
    internal static bool GuaranteeRich = true;
}
