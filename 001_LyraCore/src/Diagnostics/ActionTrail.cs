/*
 * Collects timestamped action strings in one process-wide concurrent queue, trims it to the newest
 * forty on each add, and hands out array snapshots.
 */
using System.Collections.Concurrent;

namespace Lyra.Core.Diagnostics;

/// <summary>
/// The last forty things the user did, handed to the crash reporter.
/// Global, because the things that fail are often the plumbing, not the editor.
/// </summary>
public static class ActionTrail
{
    private static readonly ConcurrentQueue<string> Items = new();

    public static void Add(string action)
    {
        Items.Enqueue($"{DateTime.Now:HH:mm:ss} {action}");
        // The oldest entries leave first, so a forty-first entry pushes out the earliest one.
        while (Items.Count > 40 && Items.TryDequeue(out _))
        {
        }
    }

    public static IReadOnlyList<string> Recent => Items.ToArray();
}
