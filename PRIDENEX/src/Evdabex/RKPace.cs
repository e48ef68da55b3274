namespace PRIDENEX.Evdabex;

/// How long one graph keeps the card busy, learned from its replies. The link rests that long after a feed before it
/// polls, so the host does not spin through the whole computation.
internal sealed class RKPace
{
    double rest;

    /// Milliseconds to rest before polling for the reply.
    public double Rest => rest;

    /// Notes how long a reply took. Eased means it was already waiting when the rest ended, so the rest may have run past
    /// it and shrinks; otherwise the rest moves a tenth of the way towards three quarters of the reply's time, which
    /// keeps it short of the reply.
    public void Note(double milliseconds, bool eased)
    {
        rest = eased ? rest * 0.9 : rest + (milliseconds * 0.75 - rest) * 0.1;
    }
}
