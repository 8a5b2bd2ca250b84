/*
 * Recognises raw ore prefabs by exact, case-sensitive name and reports how much whole fuel still
 * fits.
 */
using System;
using System.Collections.Generic;

namespace GearAndStorage.Core;

public static class FurnacePolicy
{
    private static readonly HashSet<string> Ores = new(StringComparer.Ordinal)
    {
        "CopperOre","TinOre","IronScrap","SilverOre","BlackMetalScrap","CopperScrap",
        "FlametalOre","FlametalOreNew"
    };

    public static bool IsRawOre(string? prefab) => prefab != null && Ores.Contains(prefab);

    /// <summary>
    /// Example: current 3.4 and maximum 10 give floor(6.6) = 6; an overfilled furnace gives 0.
    /// </summary>
    public static int FuelSpace(float current, int maximum) => Math.Max(0, (int)Math.Floor(maximum - current));
}
