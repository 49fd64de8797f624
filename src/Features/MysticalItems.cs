using System.Collections.Generic;
using System.Linq;

namespace UltimateAscent.Features
{
    /// <summary>
    /// The mod's own items that count as Mystical without carrying the tag: the Warp Compass, and
    /// the Toxic Drink, which the Custom Run screen lists after it.
    /// </summary>
    internal static class MysticalItems
    {
        /// <summary>The templates of those items, once built.</summary>
        internal static IEnumerable<Item> Templates() =>
            new[] { WarpCompass.Template, ToxicDrink.Template }.Where(item => item != null);

        /// <summary>Compares item IDs, so every spawned copy counts, as does any item with the tag.</summary>
        internal static bool CountsAsMystical(Item item) =>
            (item.itemTags & Item.ItemTags.Mystical) != 0 || Templates().Any(template => template.itemID == item.itemID);
    }
}
