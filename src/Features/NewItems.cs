using UltimateAscent.Core;

namespace UltimateAscent.Features;

/// <summary>
/// When the mod's new items are in play: the host's "New Items" setting in regular runs from
/// ascent 9, and a custom run's own item switches in custom runs.
/// </summary>
internal static class NewItems
{
    /// <summary>A regular run (not a custom one) on ascent 9 or above, with the host's New Items on.</summary>
    internal static bool RegularRun => !RunSettings.IsCustomRun && Rules.InExtraAscent && HostOptions.NewItemsOn;

    /// <summary>
    /// Whether the mod's items may spawn now. In a custom run this stays true, and each item is
    /// left to that run's own switch for it on the Custom Run screen.
    /// </summary>
    internal static bool Available => RegularRun || CustomRunItems.InCustomRun;

    /// <summary>
    /// The wild foods, Stones and Sticks, which are not on the Custom Run screen: as RegularRun in
    /// a regular run, and by the host's New Items in a custom run.
    /// </summary>
    internal static bool WildOn => RegularRun || CustomRunItems.InCustomRun && HostOptions.NewItemsOn;
}
