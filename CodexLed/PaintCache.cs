/*
 * Records which colour each of the 20 strip segments is confirmed to show, so that only segments
 * that differ from the desired frame are repainted, grouped by colour. Callers call Plan, send
 * each batch and then call Confirm for it. A new partition signature clears everything.
 */
namespace CodexLed;

public sealed record PaintBatch(Pixel Color, int[] Slots);

/// <summary>Estado nativo confirmado de cada tramo; se invalida cada 30 s o al cambiar la partición.</summary>
public sealed class PaintCache
{
    /// <summary>
    /// The (-1,-1,-1) value marks a segment whose colour is unknown.
    /// </summary>
    private readonly Pixel[] confirmed = Enumerable.Repeat(new Pixel(-1, -1, -1), 20).ToArray();
    private DateTimeOffset refreshed = DateTimeOffset.MinValue;

    private string partition = "";

    public void Invalidate() => Array.Fill(confirmed, new Pixel(-1, -1, -1));

    public void Partition(string signature)
    {
        if (partition == signature) return;
        partition = signature;
        Invalidate();
    }

    public PaintBatch[] Plan(Pixel[] desired, DateTimeOffset now)
    {
        if (desired.Length != 20) throw new ArgumentException("Se requieren 20 tramos");
        if ((now - refreshed).TotalSeconds >= 30) { Invalidate(); refreshed = now; }
        // Slots are 1-based. For example, if segments 0 and 3 want red and segment 1 wants blue,
        // and none of them is confirmed, the plan is red [1,4] and blue [2].
        return Enumerable.Range(0, 20).Where(i => confirmed[i] != desired[i])
            .GroupBy(i => desired[i])
            .Select(g => new PaintBatch(g.Key, g.Select(i => i + 1).ToArray())).ToArray();
    }

    public void Confirm(PaintBatch batch) { foreach (var slot in batch.Slots) confirmed[slot - 1] = batch.Color; }
    public bool IsConfirmed(int slot, Pixel color) => slot >= 1 && slot <= confirmed.Length && confirmed[slot - 1] == color;
}
