/*
 * IsEmpty for strings and collections, in the root namespace so that every part of the agent sees
 * it without a using.
 */
using System.Collections;

namespace BelneVan.Adem.Agents;

public static class EmptinessExtensions
{
    public static bool IsEmpty(this string value) => value.Length == 0;

    public static bool IsEmpty(this ICollection collection) => collection.Count == 0;
}
