namespace PRIDENEX.Evdabex;

/// <summary>Safe-removal result returned to a shell.</summary>
/// <param name="Result">Whether the device may be taken away.</param>
/// <param name="Holder">The program named as blocking removal.</param>
public sealed record RKRelease(RKEjection Result, string Holder = "");
/// <summary>Remembers chip faults and turns an open chip off during ejection.</summary>
public static class RKSwitch
{
    private static readonly Lock sync = new();
    private static readonly List<RKLink> links = [];
    private static int fault, generation;
    private static bool requested, waiting;
    [ThreadStatic] private static bool notifying;

    /// <remarks>Raised with the reported reason, or None once rearmed.</remarks>
    public static event Action<RKFault>? Changed;

    /// <summary>Chip failure noted since the last rearm.</summary>
    public static RKFault Fault => (RKFault)Volatile.Read(ref fault);

    /// <summary>Whether a chip can be opened without rearming.</summary>
    public static bool Armed => Volatile.Read(ref fault) == 0;

    internal static int Generation => Volatile.Read(ref generation);
    /// <remarks>Detected on the same system notification thread.</remarks>
    internal static bool Notifying => notifying;

    /// <summary>Notes a chip failure and tells any open chips to stop.</summary>
    public static void Trip(RKFault reason)
    {
        RKLink[] active;
        lock (sync)
        {
            // A fault equal to or below the current one is ignored, so repeat reports neither
            // abandon links again nor raise the event again.
            if (reason <= Fault) return;
            Volatile.Write(ref fault, (int)reason);
            Interlocked.Increment(ref generation);
            // Links are copied under the lock and abandoned outside it, so Abandon can call Detach
            // without deadlocking.
            active = [.. links];
        }
        foreach (RKLink link in active) link.Abandon(reason == RKFault.Removed);
        Raise(reason);
    }

    /// <summary>Allows a new chip connection after the reason is handled.</summary>
    /// <returns>Whether callers may start another chip connection.</returns>
    public static bool Rearm()
    {
        lock (sync)
        {
            if (Armed) return true;
            RKFault current = Fault;
            // Only silent and released faults can be cleared by the caller, and only once every
            // link has detached; a removal is cleared by the device arriving again.
            if (current is not (RKFault.Silent or RKFault.Released) || links.Count > 0)
                return false;
            Reset();
        }
        Raise(RKFault.None);
        return true;
    }

    /// <summary>Power down every open chip and check whether removal is safe.</summary>
    public static RKRelease Eject()
    {
        // Marks the release as user-requested so that a refused-removal notice does not rearm the
        // switch through Resume.
        lock (sync) requested = true;
        Trip(RKFault.Released);
        // Any link still attached after Trip blocks removal, and the driver is not consulted.
        lock (sync) if (links.Count > 0) return new(RKEjection.Refused);
        return RKDriver.Eject();
    }

    internal static string Describe(RKFault reason) => reason switch
    {
        RKFault.Silent => "RK1828 does not respond",
        RKFault.Released => "RK1828 was released for removal",
        _ => "RK1828 was disconnected",
    };

    internal static int Attach(RKLink link)
    {
        lock (sync)
        {
            if (!Armed) throw new RKException(Describe(Fault));
            links.Add(link);
            return Generation;
        }
    }

    internal static void Detach(RKLink link)
    {
        lock (sync)
        {
            links.Remove(link);
            // After a removal with links still open, the last link to detach completes the pending
            // rearm that Arrive deferred.
            if (!waiting || links.Count > 0 || Fault != RKFault.Removed) return;
            Reset();
        }
        Raise(RKFault.None);
    }

    internal static void Arrive()
    {
        lock (sync)
        {
            if (Fault != RKFault.Removed) return;
            // The device came back while links are still open, so the rearm waits for the last
            // Detach.
            waiting = links.Count > 0;
            if (waiting) return;
            Reset();
        }
        Raise(RKFault.None);
    }

    internal static uint Notice(uint action)
    {
        // 2 asks whether the device may leave; 3 reports a refused removal.
        uint answer = 0;
        Guard(() =>
        {
            // 1223 is returned to refuse the removal while a link is dangling; 0 allows it after
            // the chip is released.
            if (action == 2) answer = Query() ? 0u : 1223u;
            else if (action == 3) Resume();
            else if (action is 4 or 5) Trip(RKFault.Removed);
        });
        return answer;
    }

    internal static void Guard(Action work)
    {
        // The previous value is restored, so nested Guard calls keep the outer thread's flag.
        bool previous = notifying;
        notifying = true;
        try { work(); }
        catch (Exception) { } // Windows must never let a host exception cross its callback boundary.
        finally { notifying = previous; }
    }

    private static bool Query()
    {
        lock (sync) if (links.Any(link => link.Dangling)) return false;
        Trip(RKFault.Released);
        return true;
    }

    private static void Resume()
    {
        lock (sync)
        {
            if (Fault != RKFault.Released || requested || links.Count > 0) return;
            Reset();
        }
        Raise(RKFault.None);
    }

    private static void Reset()
    {
        requested = waiting = false;
        // The generation increases on every trip and every reset, so a link can tell that its
        // generation is stale.
        Interlocked.Increment(ref generation);
        Volatile.Write(ref fault, 0);
    }

    private static void Raise(RKFault reason)
    {
        // Handler exceptions are swallowed, since Raise also runs inside Guard and after the state
        // has already changed.
        try { Changed?.Invoke(reason); }
        catch (Exception) { }
    }
}
