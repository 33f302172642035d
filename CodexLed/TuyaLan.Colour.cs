/*
 * The paint value of the strip's DP 61 (paint_colour_data): version 0, colour mode, no effect and
 * the segment count, then the action (0 paints all, 1 the listed segments), hue, saturation and
 * value as big-endian 16-bit numbers and, for a list, 0x80 | count followed by 1-based segments.
 */
namespace CodexLed;

public sealed partial class TuyaLan
{
    public static string PaintValue(int hue, int value, IEnumerable<int>? indices, int saturation, int segments)
    {
        var list = indices?.ToArray();
        List<byte> data = [0x00, 0x01, 0x00, (byte)segments, (byte)(list is null ? 0x00 : 0x01),
            (byte)(hue >> 8), (byte)hue, (byte)(saturation >> 8), (byte)saturation, (byte)(value >> 8), (byte)value];
        if (list is not null) { data.Add((byte)(0x80 | list.Length)); data.AddRange(list.Select(i => (byte)i)); }
        return Convert.ToBase64String([.. data]);
    }
}
