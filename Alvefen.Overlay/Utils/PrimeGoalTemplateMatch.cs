/*
 * An immutable value-compared record carrying a template key, its argument list and an optional
 * count.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Utils
{
    public sealed record PrimeGoalTemplateMatch(string Key, IReadOnlyList<object> Args, long? PluralCount = null);
}
