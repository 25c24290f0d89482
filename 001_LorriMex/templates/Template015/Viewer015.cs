using System;
using System.Collections.Generic;

namespace AetherialInjected
{
    /// <summary>
    /// Copied into the enchantments viewer by Repairs015.Viewer (TemplateInjector015: static
    /// members only, no nested types, overloads, generic methods or constants).
    /// </summary>
    public static class Viewer015
    {
        /// <summary>
        /// Takes the place of effect.Status.StatusName. A random status effect, whose Status is
        /// empty, gives the names of the statuses it picks from; an effect with no status gives "".
        /// </summary>
        public static string StatusName(AddStatusEffect effect)
        {
            if (effect == null) return "";
            var random = effect as AddStatusEffectRandom;
            if (random != null && random.Statuses != null)
            {
                var names = new List<string>();
                foreach (var status in random.Statuses)
                    if (status) names.Add(status.StatusName);
                return string.Join(" / ", names.ToArray());
            }
            return effect.Status ? effect.Status.StatusName : "";
        }

        /// <summary>
        /// Takes the place of error.Message in ItemEnchantmentInformationHelper.BuildDescriptions,
        /// with its arguments 1 and 0: the exception's type and message, and what was being
        /// described.
        /// </summary>
        public static string Error(Exception error, object detail, object subject)
        {
            return error.GetType().Name + ": " + error.Message + " (" + subject + ", " + detail + ")";
        }
    }
}
