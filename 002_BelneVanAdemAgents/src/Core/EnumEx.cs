/*
 * Picks enum members uniformly at random from Enum.GetValues, optionally retrying until a
 * predicate accepts one, using either a given Random or Random.Shared.
 */
using System;

namespace BelneVan.Adem.Agents.Core;

public static class EnumEx
{
    public static TEnum RandomNext<TEnum>(Random random) where TEnum : struct, Enum
    {
        var values = Enum.GetValues<TEnum>();
        // Next(n) returns 0 to n-1; an enum with no members gives an empty array, and indexing it
        // throws.
        return values[random.Next(values.Length)];
    }

    public static TEnum RandomNext<TEnum>() where TEnum : struct, Enum =>
        RandomNext<TEnum>(Random.Shared);

    public static TEnum RandomNext<TEnum>(Random random, Func<TEnum, bool> predicate) where TEnum : struct, Enum
    {
        TEnum item;
        // Keeps drawing until the predicate accepts; a predicate that accepts no value never
        // returns.
        do
        {
            item = RandomNext<TEnum>(random);
        }
        while (!predicate(item));
        return item;
    }

    public static TEnum RandomNext<TEnum>(Func<TEnum, bool> predicate) where TEnum : struct, Enum =>
        RandomNext(Random.Shared, predicate);
}
