/*
 * Collects the readings of every library into one list, which is built on the first request and
 * reused afterward.
 */
using System;
using System.Collections.Generic;

namespace WesternAstroPro.Text.Library;

public sealed record PremiumReadingEntry(string Category, string Key, string Title, string Body);

public static class PremiumReadingLibrary
{
    public static bool Enabled { get; set; }

    /// <summary>
    /// The default Lazy mode runs BuildAllEntries at most once, even when first calls happen at the
    /// same time, and every caller gets the same list.
    /// </summary>
    public static IEnumerable<PremiumReadingEntry> AllEntries() => AllEntriesLazy.Value;

    private static readonly Lazy<IReadOnlyList<PremiumReadingEntry>> AllEntriesLazy =
        new(BuildAllEntries);

    private static IReadOnlyList<PremiumReadingEntry> BuildAllEntries()
    {
        var list = new List<PremiumReadingEntry>();
        // The order of these calls fixes the order of the combined list. Entries are appended as
        // they are, with no deduplication.
        list.AddRange(PlanetSignLibrary.Entries);
        list.AddRange(TransitCycleLibrary.Entries);
        list.AddRange(MoonPhaseReturnLibrary.Entries);
        list.AddRange(PlanetHouseLibrary.Entries);
        list.AddRange(AspectLibrary.Entries);
        list.AddRange(SensitivePointLibrary.Entries);
        list.AddRange(SynastryLibrary.Entries);
        return list;
    }
}
