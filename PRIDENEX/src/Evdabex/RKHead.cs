namespace PRIDENEX.Evdabex;

/// The language-model head of a model that leaves it to the host: the tied int8 embedding rows, each with its scale,
/// turn the card's last hidden row into logits, softcapped as cap * tanh(x / cap) when cap is above zero.
internal sealed unsafe class RKHead(sbyte* rows, float* scales, int vocabulary, int columns, float cap)
{
    public void Logits(float[] state, float[] logits)
    {
        // Rows are independent, so the vocabulary is split across the thread pool.
        Parallel.For(0, vocabulary, row =>
        {
            sbyte* values = rows + (long)row * columns;
            float sum = 0;
            for (int column = 0; column < columns; column++) sum += values[column] * state[column];
            float logit = sum * scales[row];
            logits[row] = cap > 0 ? cap * MathF.Tanh(logit / cap) : logit;
        });
    }
}
