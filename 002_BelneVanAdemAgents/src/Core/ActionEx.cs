/*
 * Provides no-op methods for zero to three ignored arguments, plus Complete, which returns an
 * already finished Task so it can fill a task-returning callback slot.
 */
using System.Threading.Tasks;

namespace BelneVan.Adem.Agents.Core;

public static class ActionEx
{
    public static void Nop()
    {
    }

    public static void Nop<T1>(T1 _1)
    {
    }

    public static void Nop<T1, T2>(T1 _1, T2 _2)
    {
    }

    public static void Nop<T1, T2, T3>(T1 _1, T2 _2, T3 _3)
    {
    }

    public static Task Complete()
    {
        return Task.CompletedTask;
    }

    public static Task Complete<T1>(T1 _1)
    {
        return Task.CompletedTask;
    }
}
