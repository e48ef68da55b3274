namespace PRIDENEX.Gemma;

/// <summary>
/// Row arrangement behind Gemma's beam sampler.
/// </summary>
internal abstract class GemmaRows
{
  public abstract int Position { get; }
  public abstract int Beams { get; }
  /// <summary>
  /// Divergence, Position and Beams read live engine state, so they change after Select, Step and
  /// Rewind.
  /// </summary>
  public abstract int Divergence { get; }

  /// <summary>
  /// Reorder or replicate the next beam rows.
  /// </summary>
  public abstract void Select( IReadOnlyList<int> sources );

  /// <summary>
  /// Takes one token per beam row after Select has arranged the rows.
  /// </summary>
  public abstract Sample[] Step( ReadOnlySpan<int> tokens, SampleSettings settings );

  /// <summary>
  /// Share and Rewind take an absolute position in the sequence, not a step count.
  /// </summary>
  public abstract void Share( int position );
  public abstract void Rewind( int position );

  /// <summary>
  /// After final truncation; does nothing by default.
  /// </summary>
  public virtual void Settle( List<int> tokens )
  {
  }
}

/// <summary>
/// Thin adapter: every member forwards to the engine unchanged, and Settle keeps the base no-op.
/// </summary>
internal sealed class EngineRows : GemmaRows
{
  GemmaEngine engine;
  public EngineRows( GemmaEngine engine ) => this.engine = engine;
  public override int Position => engine.Position;
  public override int Beams => engine.Beams;
  public override int Divergence => engine.Divergence;
  public override void Select( IReadOnlyList<int> sources ) => engine.Select( sources );
  public override Sample[] Step( ReadOnlySpan<int> tokens, SampleSettings settings ) => engine.Step( tokens, settings );
  public override void Share( int position ) => engine.Share( position );
  public override void Rewind( int position ) => engine.Rewind( position );
}
