using System.Collections.Generic;
using HarmonyLib;

namespace UltimateAscent.Core
{
    /// <summary>
    /// The game values that the rules change in place, on components and on plain objects such as
    /// afflictions. Each keeps what it held before, so a scene change leaves the game as it was.
    /// </summary>
    internal static class Overrides
    {
        // What each target's field or property held before its first Set, for RestoreAll.
        private static readonly Dictionary<(object target, string member), object> saved = new Dictionary<(object target, string member), object>();

        // What each target and key held the first time Original was asked. The keys are free labels.
        private static readonly Dictionary<(object target, string key), object> originals = new Dictionary<(object target, string key), object>();

        /// <summary>
        /// Writes the named field or property of the target, private ones included. Only the
        /// first Set on a target and member keeps the value it replaces.
        /// </summary>
        internal static void Set(object target, string member, object value)
        {
            Traverse found = Find(target, member);
            saved.TryAdd((target, member), found.GetValue());
            found.SetValue(value);
        }

        /// <summary>
        /// The value current had the first time this target and key were asked, so a rule applied
        /// every frame works from the game's value rather than from its own last result.
        /// </summary>
        internal static T Original<T>(object target, string key, T current)
        {
            originals.TryAdd((target, key), current);
            return (T)originals[(target, key)];
        }

        /// <summary>Writes every kept value back, skipping targets destroyed since, then forgets them all.</summary>
        internal static void RestoreAll()
        {
            foreach (var ((target, member), value) in saved)
            {
                if (target is UnityEngine.Object unity && unity == null) continue;
                Find(target, member).SetValue(value);
            }
            saved.Clear();
            originals.Clear();
        }

        // The field of that name, or else the property, looked for up the target's base types too.
        private static Traverse Find(object target, string member)
        {
            Traverse field = Traverse.Create(target).Field(member);
            return field.FieldExists() ? field : Traverse.Create(target).Property(member);
        }
    }
}
