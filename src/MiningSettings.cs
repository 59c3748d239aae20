/*
 * Registers five settings with the host and mirrors their values into MiningTunables. Each Add
 * call returns a handle, which is kept in a static field. That field is read both by the setting's
 * change callback and by the one-time copy done after registration. Each callback stores the new
 * value and logs it. The abundance and iron callbacks also call into worldgen or smelting. The
 * initial copy sets MiningTunables from whatever values the host already holds, so the tunables
 * match the stored settings even when no callback fires at startup.
 */
using RenriMex.NativeKit;

namespace AshMining
{
    /// <summary>
    /// Deep Veins' settings. Every definition carries its purpose, and the
    /// worldgen knobs say that they apply to new maps only — the rocks on
    /// a colony already running were placed when that map was made.
    /// </summary>
    internal static class MiningSettings
    {
        /// <summary>
        /// Handles returned by the host; the callbacks read them, so they must stay assigned for as
        /// long as changes can arrive.
        /// </summary>
        private static ISetting _abundance, _guaranteeRich, _everyOre, _survey, _ironSteel;

        internal static void Install(IModHost host)
        {
            // Sets the ore multiplier; the help text names 1.0 as the intended balance.
            _abundance = host.AddSlider("ore_abundance", "Ore abundance", 0.25,
                3.0, 1.0, false,
                "How much ore the world generator seeds into rocky terrain. 1.0 is the intended balance. "
                + "Applies to NEWLY GENERATED maps only — the rocks on a colony you have already started were placed when that map was made.",
                () =>
                {
                    // The new value is stored before EnsureVeinsInBiomes runs, so that call sees
                    // the updated Abundance.
                    MiningTunables.Abundance = _abundance.Number;
                    OreWorldgen.EnsureVeinsInBiomes();
                    MiningMod.Log("[settings] ore abundance → " + MiningTunables.Abundance.ToString("0.##")
                        + "× (new maps only).");
                });
            // This callback and the two after it only store the new flag and log it; they re-run
            // nothing, which fits their new-maps-only help text.
            _guaranteeRich = host.AddToggle("guarantee_rich", "Always include a rich seam", true,
                "Rich seams are rare enough that most maps roll none at all, so a colony can go its whole life without one. "
                + "With this on, a map that rolled no rich seam gets one promoted from a seam it did roll. "
                + "Turn it off if you would rather take the map as the dice gave it.",
                () => { MiningTunables.GuaranteeRich = _guaranteeRich.Bool;
                    MiningMod.Log("[settings] guaranteed rich seam → " + (MiningTunables.GuaranteeRich ? "on" : "off") + " (new maps only)."); });
            _everyOre = host.AddToggle("every_ore", "Every ore at least once", true,
                "Without tin a colony can't make Components, and nothing would tell you why. "
                + "With this on, every new map has at least one common or rich seam of each ore, enough titanium for the RenriMex included: a seam is grown, borrowed from a plentiful ore, or made from a map rock. "
                + "Ashsteel is the exception: it is rare on purpose. New maps only.",
                () => { MiningTunables.EveryOre = _everyOre.Bool;
                    MiningMod.Log("[settings] every ore at least once → " + (MiningTunables.EveryOre ? "on" : "off") + " (new maps only)."); });
            // The survey flag is logged without a new-maps note, since its help text says it acts
            // on an existing colony's first load.
            _survey = host.AddToggle("survey", "Survey this colony for new ores", true,
                "A colony started before Deep Veins 2.0 has only iron. With this on, the first time it loads under 2.0 a few of its natural rocks grow into seams of the new ores, enough titanium for the RenriMex where the rocks allow. "
                + "Seams grow only over rocks that are already there, never onto open ground. It runs once per colony and tells you when it has.",
                () => { MiningTunables.Survey = _survey.Bool;
                    MiningMod.Log("[settings] survey old colonies → " + (MiningTunables.Survey ? "on" : "off") + "."); });
            // This is the only callback that calls Smelting.ApplyIronYield straight away, which
            // matches its help text that the change reaches old veins too.
            _ironSteel = host.AddToggle("iron_gives_steel", "Iron veins give Steel directly", false,
                "Deep Veins 1 style: iron seams give Steel straight away, with no furnace. "
                + "Off, they give iron ore to smelt. Takes effect at once for every iron vein, new and old.",
                () => { MiningTunables.IronGivesSteel = _ironSteel.Bool; Smelting.ApplyIronYield(); });
            // The startup copy does not call OreWorldgen.EnsureVeinsInBiomes or
            // Smelting.ApplyIronYield; only the change callbacks do.
            MiningTunables.Abundance = _abundance.Number;
            MiningTunables.GuaranteeRich = _guaranteeRich.Bool;
            MiningTunables.EveryOre = _everyOre.Bool;
            MiningTunables.Survey = _survey.Bool;
            MiningTunables.IronGivesSteel = _ironSteel.Bool;
            // The count of five matches the five Add calls above.
            MiningMod.Log("[settings] registered 5 setting(s) — abundance "
                + MiningTunables.Abundance.ToString("0.##") + "×, "
                + "guaranteed rich seam " + (MiningTunables.GuaranteeRich ? "on" : "off") + ", "
                + "every ore " + (MiningTunables.EveryOre ? "on" : "off") + ", "
                + "survey " + (MiningTunables.Survey ? "on" : "off") + ", "
                + "iron gives Steel " + (MiningTunables.IronGivesSteel ? "on" : "off") + ".");
        }
    }
}
