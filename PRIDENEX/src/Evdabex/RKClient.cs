using System.Diagnostics;

namespace PRIDENEX.Evdabex;

/// <summary>
/// The card runtime's client over one link: greets the runtime, stamps every message with the context the runtime
/// gave and a sequence number, and pairs each request with the reply that carries its sequence.
/// </summary>
internal sealed class RKClient : IDisposable
{
    const int wait = 10_000;   //a plain request, the runtime answers at once

    public readonly RKInfo Info;

    readonly RKLink link;
    ulong context;
    uint sequence;
    volatile bool lost;

    /// True once the runtime no longer holds this client's state: the transport failed, or the card rang its notice
    /// bell because its runtime started over.
    public bool Lost
    {
        get => lost;
        set => lost = value;
    }

    public RKClient()
    {
        link = new RKLink();
        try
        {
            Info = link.Info;
            link.Notice = (_, _) => lost = true;
            // The runtime answers the greeting with the context every later message carries.
            context = RKWire.Context(Request(RKWire.Hello()));
            Request(RKWire.Version());
        }
        catch
        {
            link.Dispose();
            throw;
        }
    }

    /// Sends a request and returns its reply, valid until the next message; a reply with a failing status throws.
    public ReadOnlySpan<byte> Request(Span<byte> message, int timeout = wait)
    {
        uint expected = sequence;
        Send(message);
        long start = Stopwatch.GetTimestamp();
        while (true)
        {
            int left = timeout - (int)Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            if (left <= 0 || !Poll(left, null, out ReadOnlySpan<byte> reply))
            {
                lost = true;
                throw new RKException("RK1828 does not respond");
            }
            // Messages of another sequence belong to an earlier run and are passed over.
            if (RKWire.Sequence(reply) != expected) continue;
            int status = RKWire.Status(reply);
            if (status != 0) throw new RKException($"RK1828 refused the request {RKWire.Type(message)} with status {status}");
            return reply;
        }
    }

    public void Send(Span<byte> message)
    {
        RKWire.Stamp(message, context, sequence++);
        try { link.Send(message); }
        catch (RKException) { lost = true; throw; }
    }

    /// Waits for any message from the runtime; a failure report throws.
    public bool Poll(int timeout, RKPace? pace, out ReadOnlySpan<byte> message)
    {
        bool received;
        try { received = link.Receive(timeout, out message, pace); }
        catch (RKException) { lost = true; throw; }
        if (!received) return false;
        if (!RKWire.Valid(message)) throw new RKException("RK1828 sent a malformed message");
        if (RKWire.Type(message) == RKType.Failure) throw new RKException(RKWire.Failure(message));
        return true;
    }

    /// A request that frees something on the card; false instead of an exception when it fails.
    public bool Release(Span<byte> message, int timeout)
    {
        try
        {
            Request(message, timeout);
            return true;
        }
        catch (RKException)
        {
            return false;
        }
    }

    public void Dispose() => link.Dispose();
}
