using System.Collections.Concurrent;

namespace PRIDENEX;

/// <summary>Profiler der Software: Zeitmarken jedes Dispatches eines KernelGraphen landen hier und
/// lassen sich nach dem Lauf auswerten und ausgeben.</summary>
public static class Profiler
{
    /// <summary>
    /// The key is the kernel name. The value holds the number of dispatches and their summed
    /// milliseconds.
    /// </summary>
    static readonly ConcurrentDictionary<string, (int Count, double Milliseconds)> records = new();

    /// <summary>
    /// The first record for a name starts at (1, ms). Each later one adds 1 to the count and its
    /// time to the sum.
    /// </summary>
    internal static void Record(string name, double milliseconds) =>
        records.AddOrUpdate(name, (1, milliseconds),
            (_, r) => (r.Count + 1, r.Milliseconds + milliseconds));

    /// <summary>Verwirft alle bisher gesammelten Messwerte.</summary>
    public static void Clear() => records.Clear();

    /// <summary>Aggregierte Messwerte: Anzahl und Gesamtzeit je Kernel.</summary>
    public static IReadOnlyDictionary<string, (int Count, double Milliseconds)> Results() =>
        records.ToDictionary(r => r.Key, r => (r.Value.Count, r.Value.Milliseconds));

    /// <summary>Schreibt die Session nach Kernel zusammengefasst auf die Konsole, absteigend nach Gesamtzeit.</summary>
    public static void Print(int top = 40)
    {
        // Only the top rows are printed, but the total sums all kernels. The printed shares can
        // therefore add up to less than 100%.
        var rows = records.OrderByDescending(r => r.Value.Milliseconds).Take(top).ToArray();
        double total = records.Values.Sum(r => r.Milliseconds);
        // The name column is at least 26 characters wide, or as wide as the longest printed name.
        int width = Math.Max(26, rows.Select(r => r.Key.Length).DefaultIfEmpty(0).Max());
        Console.WriteLine(FormattableString.Invariant($"{"Kernel".PadRight(width)} {"Count",8} {"Average",12} {"Total",12} {"Share",7}"));
        foreach ((string name, (int count, double ms)) in rows)
            Console.WriteLine(FormattableString.Invariant($"{name.PadRight(width)} {count,8} {ms / count,10:F3}ms {ms,10:F2}ms {ms / total,7:P1}"));
        Console.WriteLine(FormattableString.Invariant($"{"Total".PadRight(width)} {"",8} {"",12} {total,10:F2}ms"));
    }
}
