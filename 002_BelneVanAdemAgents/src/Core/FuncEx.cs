/*
 * Provides constant predicates for zero to three ignored arguments, usable as Func delegates that
 * always accept (True) or always reject (False) their input.
 */
namespace BelneVan.Adem.Agents.Core;

public static class FuncEx
{
    public static bool True()
    {
        return true;
    }

    public static bool True<T1>(T1 _1)
    {
        return true;
    }

    public static bool True<T1, T2>(T1 _1, T2 _2)
    {
        return true;
    }

    public static bool True<T1, T2, T3>(T1 _1, T2 _2, T3 _3)
    {
        return true;
    }

    /// <summary>
    /// The False overloads mirror the True overloads, with the same arities, and never look at
    /// their arguments.
    /// </summary>
    public static bool False()
    {
        return false;
    }

    public static bool False<T1>(T1 _1)
    {
        return false;
    }

    public static bool False<T1, T2>(T1 _1, T2 _2)
    {
        return false;
    }

    public static bool False<T1, T2, T3>(T1 _1, T2 _2, T3 _3)
    {
        return false;
    }
}
