/*
 * Places notification blocks in a reserved zone of the LED strip and keeps the queue of pending
 * alerts that feeds them. NotificationLayout turns preferences into the zone, the start pixel of
 * each block and the 1-based segments left for chat. NoticeQueue groups incoming ids by app, and
 * Sync, Dismiss and Reconfigure drop entries. Overlay paints the top entries into a pixel frame
 * and keeps each one's motion keyed by arrival order, so it needs to run every frame with an
 * advancing clock for slides to move.
 */
using System.Runtime.InteropServices;

namespace CodexLed;

public static class NotificationLayout
{
    /// <summary>
    /// A reserve of zero or less takes the whole strip. Example: length 20, reserve 6, "Centro"
    /// gives offset 7 and width 6.
    /// </summary>
    public static (int Offset, int Length) Zone(Preferences prefs, int length = 20)
    {
        var width = prefs.NotificationReserve > 0 ? Math.Min(prefs.NotificationReserve, length) : length;
        var offset = prefs.NotificationPosition switch
        {
            "Izquierda" => 0,
            "Centro" => (length - width) / 2,
            _ => length - width
        };
        return (offset, width);
    }

    /// <summary>
    /// Integer division drops a partial block, so a 6-pixel zone with 4-pixel blocks holds one.
    /// </summary>
    public static int Capacity(Preferences prefs, int length = 20) => Zone(prefs, length).Length / prefs.BlockSize;

    /// <summary>
    /// "Izquierda" fills from the zone's left edge, "Centro" centres all count blocks, and any
    /// other value stacks blocks leftward from the right edge. Example: zone (14, 6), block 2,
    /// index 0 on the right gives 18.
    /// </summary>
    public static int Target(Preferences prefs, int index, int count, int length = 20)
    {
        var zone = Zone(prefs, length);
        return prefs.NotificationPosition switch
        {
            "Izquierda" => zone.Offset + index * prefs.BlockSize,
            "Centro" => zone.Offset + (zone.Length - count * prefs.BlockSize) / 2 + index * prefs.BlockSize,
            _ => zone.Offset + zone.Length - (index + 1) * prefs.BlockSize
        };
    }

    public static int[] ChatSegments(Preferences prefs, int length = 20)
    {
        var zone = Zone(prefs, length);
        // Only a zero reserve leaves every segment to chat, even though the zone then spans the
        // whole strip.
        var reserved = prefs.NotificationReserve != 0;
        return Enumerable.Range(0, length)
            .Where(i => !reserved || i < zone.Offset || i >= zone.Offset + zone.Length)
            .Select(i => i + 1)
            .ToArray();
    }

    /// <summary>
    /// Collapses sorted unique slots into runs, so {3, 1, 2, 5} becomes "1–3, 5". Empty input gives
    /// an empty string.
    /// </summary>
    public static string Range(IEnumerable<int> slots)
    {
        var ordered = slots.Order().Distinct().ToArray();
        var parts = new List<string>();
        for (var i = 0; i < ordered.Length; i++)
        {
            var start = ordered[i];
            while (i + 1 < ordered.Length && ordered[i + 1] == ordered[i] + 1) i++;
            parts.Add(start == ordered[i] ? start.ToString() : $"{start}–{ordered[i]}");
        }
        return string.Join(", ", parts);
    }
}

public sealed class NoticeQueue
{
    public List<PendingNotice> Items { get; } = [];
    private readonly Dictionary<long, (double Position, int From, DateTimeOffset Since)> positions = [];
    private string geometry = "";
    private long order;

    /// <summary>
    /// Ids from the same app and source share one entry. Order and Arrived are set only when the
    /// entry is first created.
    /// </summary>
    public void Add(string appId, string app, uint id, AppRule rule, DateTimeOffset now, bool simulated = false)
    {
        var item = Items.FirstOrDefault(n => n.AppId == appId && n.Simulated == simulated);
        if (item is null)
        {
            item = new PendingNotice { App = app, AppId = appId, Rule = rule, Order = ++order, Arrived = now, Simulated = simulated };
            Items.Add(item);
        }
        item.Ids.Add(id);
    }

    public void Sync(HashSet<uint> existing, DateTimeOffset now)
    {
        foreach (var item in Items.ToArray())
        {
            // The entry is removed once none of its ids remain, or once ExpireSeconds have passed
            // since Arrived when the removal rule is time-based.
            if (!item.Simulated && item.Rule.Removal == "Al desaparecer de Windows") item.Ids.IntersectWith(existing);
            if (item.Ids.Count == 0 || item.Rule.Removal == "Después de un tiempo" && (now - item.Arrived).TotalSeconds >= item.Rule.ExpireSeconds)
                Items.Remove(item);
        }
    }

    public void Dismiss(string appId) => Items.RemoveAll(n => n.AppId == appId);

    public void Reconfigure(IReadOnlyList<AppRule> rules, bool realEnabled = true)
    {
        foreach (var item in Items.ToArray())
        {
            var rule = rules.FirstOrDefault(r =>
                r.Enabled && (r.App.Equals(item.App, StringComparison.OrdinalIgnoreCase) ||
                              r.App.Equals(item.AppId, StringComparison.OrdinalIgnoreCase)));
            // The first enabled rule whose App matches the name or id case-insensitively wins.
            // Real entries are also dropped when real notices are off.
            if (rule is null || !realEnabled && !item.Simulated) Items.Remove(item);
            else item.Rule = rule;
        }
    }

    public void Overlay(Pixel[] pixels, Preferences prefs, DateTimeOffset now)
    {
        var capacity = NotificationLayout.Capacity(prefs, pixels.Length);
        var zone = NotificationLayout.Zone(prefs, pixels.Length);
        var geom = $"{pixels.Length}:{prefs.NotificationPosition}:{prefs.BlockSize}:{prefs.NotificationReserve}";
        // A change in length, position, block size or reserve discards every motion, so blocks
        // restart at their new places.
        if (geometry != geom) { positions.Clear(); geometry = geom; }
        var visible = Items.OrderByDescending(n => n.Rule.Priority).ThenBy(n => n.Order).Take(capacity).ToArray();
        foreach (var key in positions.Keys.Where(k => !visible.Any(n => n.Order == k)).ToArray()) positions.Remove(key);
        // Moves linearly from Position toward From over TravelSeconds. Example: 18 toward 14 with
        // one second of travel gives 16 after half a second.
        double Displayed((double Position, int From, DateTimeOffset Since) m) => m.Position + (m.From - m.Position) * Math.Clamp((now - m.Since).TotalSeconds / prefs.TravelSeconds, 0, 1);

        for (var i = 0; i < visible.Length; i++)
        {
            var item = visible[i];
            var elapsed = (now - item.Arrived).TotalSeconds;
            var target = NotificationLayout.Target(prefs, i, visible.Length, pixels.Length);
            var entry = prefs.NotificationPosition == "Izquierda" || prefs.NotificationPosition == "Centro" && target + prefs.BlockSize / 2.0 > zone.Offset + zone.Length / 2.0
                ? zone.Offset + zone.Length - prefs.BlockSize : zone.Offset;
            // New entries start at the entry edge only for "Recorrido", timed from arrival.
            if (!positions.TryGetValue(item.Order, out var motion)) motion = (item.Rule.Arrival == "Recorrido" ? entry : target, target, item.Arrived);
            // When the target shifts because an entry ahead leaves, the slide restarts from the
            // current spot.
            if (motion.From != target) motion = (Displayed(motion), target, now);
            positions[item.Order] = motion;
            var position = (int)Math.Round(Displayed(motion));
            var color = Pixel.FromHex(item.Rule.Color).Scale(prefs.Current.Brightness / 100.0);
            // Blocks are hidden during odd 0.3-second steps for Flashes × 0.6 seconds. Their
            // motion is still stored, so the slide keeps advancing.
            if (item.Rule.Arrival == "Destellos" && elapsed < item.Rule.Flashes * .6 && (int)(elapsed / .3) % 2 == 1) continue;
            // Clipping keeps a sliding block from painting chat segments.
            for (var p = 0; p < prefs.BlockSize; p++)
                if (position + p >= zone.Offset && position + p < zone.Offset + zone.Length) pixels[position + p] = color;
        }
    }
}
