/*
 * Holds the persisted settings, the colour model and the session bookkeeping behind the strip.
 * Preferences carries the profiles and app rules. Validate clamps numbers into range and throws
 * ArgumentException for bad names, choices or colours. SessionStore.Update merges each monitor
 * snapshot into Entries, keeping arrival order and dismissals. Layout turns Entries into the
 * visible sessions with their segment numbers. Pixel converts #RRGGBB strings to hue in degrees
 * with saturation and value on a 0–1000 scale, and back.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace CodexLed;
/// <summary>
/// Validate accepts only Fijo, Respiración or Parpadeo as Effect here and clamps PeriodSeconds to
/// 0.8–120.
/// </summary>
public sealed class EffectRule
{
    public string Color { get; set; } = "#2385FF";
    public string Effect { get; set; } = "Fijo";
    public double PeriodSeconds { get; set; } = 5;
}

/// <summary>
/// Validate requires Arrival and Removal to be one of its fixed choices, clamps Flashes and
/// Priority to 0–10 and ExpireSeconds to 1–86400.
/// </summary>
public sealed class AppRule
{
    public string App { get; set; } = "";
    public string Color { get; set; } = "#22CC77";
    public bool Enabled { get; set; } = true;
    public int Flashes { get; set; } = 2;
    public string Arrival { get; set; } = "Recorrido";
    public string Removal { get; set; } = "Al desaparecer de Windows";
    public int ExpireSeconds { get; set; } = 300;
    public int Priority { get; set; } = 1;
}

public sealed class Profile
{
    public string Name { get; set; } = "Trabajo";
    public bool CodexEnabled { get; set; } = true;
    public int Brightness { get; set; } = 35;
    public int WorkingAlternatePercent { get; set; } = 60;
    public int WorkingHueShift { get; set; }
    public double IdleSeconds { get; set; } = 120;
    public double DoneSeconds { get; set; } = 5;
    public string AmbientColor { get; set; } = "#883CFF";
    /// <summary>The effect shown when sessions are off in the profile, at AmbientPeriod.</summary>
    public string AmbientEffect { get; set; } = "Fijo";
    public int NativeMode { get; set; } = 3;
    public int NativeSpeed { get; set; } = 30;
    public double AmbientPeriod { get; set; } = 5;
    public EffectRule Working { get; set; } = new();
    public EffectRule Attention { get; set; } = new() { Color = "#FFCE00", Effect = "Parpadeo", PeriodSeconds = 1.6 };
    public EffectRule Done { get; set; } = new() { Color = "#22D977", Effect = "Fijo" };
    public EffectRule Error { get; set; } = new() { Color = "#FF3030", Effect = "Fijo" };
    public EffectRule Idle { get; set; } = new() { Color = "#000000", Effect = "Fijo" };
}

public sealed class Preferences
{
    public bool Powered { get; set; }
    public bool Paused { get; set; }
    public bool StartWithWindows { get; set; }
    public bool StartInTray { get; set; } = true;
    public bool WebEnabled { get; set; }
    public int WebPort { get; set; }
    public bool NotificationsEnabled { get; set; }
    public int BlockSize { get; set; } = 1;
    public string NotificationPosition { get; set; } = "Derecha";
    public int NotificationReserve { get; set; }
    public double TravelSeconds { get; set; } = 1;
    public bool ProtectAttention { get; set; }
    public string ActiveProfile { get; set; } = "Trabajo";
    public bool QuietEnabled { get; set; }
    public int QuietStartHour { get; set; } = 22;
    public int QuietEndHour { get; set; } = 7;
    public int QuietBrightness { get; set; } = 10;
    public DateTimeOffset MutedUntil { get; set; }
    public List<Profile> Profiles { get; set; } = [new()];
    /// <summary>
    /// Matches ActiveProfile exactly and otherwise falls back to the first profile; indexing throws
    /// on an empty list, which Validate rules out.
    /// </summary>
    [JsonIgnore] public Profile Current => Profiles.FirstOrDefault(p => p.Name == ActiveProfile) ?? Profiles[0];
    public List<AppRule> Apps { get; set; } = new();
    /// <summary>
    /// Works in place: out-of-range numbers are clamped, while an empty or oversized list, a blank
    /// or duplicate profile name, an unknown choice or a malformed colour throws.
    /// </summary>
    public void Validate()
    {
        if (Profiles.Count == 0) throw new ArgumentException("Se requiere al menos un perfil");
        if (Profiles.Count > 30 || Apps.Count > 100) throw new ArgumentException("Demasiados perfiles o reglas");
        if (Profiles.Any(p => string.IsNullOrWhiteSpace(p.Name))) throw new ArgumentException("Cada perfil necesita un nombre");
        // Names must differ ignoring case, although ActiveProfile and Current compare them
        // exactly.
        if (Profiles.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Profiles.Count)
            throw new ArgumentException("Los nombres de perfiles deben ser distintos");
        // A missing active profile falls back to the first one instead of failing.
        if (!Profiles.Any(p => p.Name == ActiveProfile)) ActiveProfile = Profiles[0].Name;
        BlockSize = Math.Clamp(BlockSize, 1, 20);
        NotificationReserve = Math.Clamp(NotificationReserve, 0, 20);
        if (new[] { "Izquierda", "Centro", "Derecha" }.Contains(NotificationPosition) is false)
            throw new ArgumentException("Posición de avisos no válida");
        // A reserve of 0 turns it off; otherwise it must hold at least one whole notice, e.g.
        // BlockSize 4 allows a reserve of 0 or 4–20.
        if (NotificationReserve > 0 && NotificationReserve < BlockSize)
            throw new ArgumentException("La zona reservada debe ser igual o mayor que la longitud de cada aviso");
        TravelSeconds = Math.Clamp(TravelSeconds, 0.3, 10);
        WebPort = Math.Clamp(WebPort, 1024, 65535);
        QuietStartHour = Math.Clamp(QuietStartHour, 0, 23);
        QuietEndHour = Math.Clamp(QuietEndHour, 0, 23);
        QuietBrightness = Math.Clamp(QuietBrightness, 0, 100);
        foreach (var p in Profiles)
        {
            p.Brightness = Math.Clamp(p.Brightness, 1, 100);
            p.IdleSeconds = Math.Clamp(p.IdleSeconds, 0, 86400);
            p.WorkingAlternatePercent = Math.Clamp(p.WorkingAlternatePercent, 20, 100);
            p.WorkingHueShift = Math.Clamp(p.WorkingHueShift, -60, 60);
            p.DoneSeconds = Math.Clamp(p.DoneSeconds, 0, 60);
            p.AmbientPeriod = Math.Clamp(p.AmbientPeriod, 1, 120);
            p.NativeSpeed = Math.Clamp(p.NativeSpeed, 1, 100);
            p.NativeMode = Math.Clamp(p.NativeMode, 1, 16);
            foreach (var rule in new[] { p.Working, p.Attention, p.Done, p.Error, p.Idle })
            {
                // Reject an invalid hexadecimal color.
                Pixel.FromHex(rule.Color);
                rule.PeriodSeconds = Math.Clamp(rule.PeriodSeconds, 0.8, 120);
                if (!new[] { "Fijo", "Respiración", "Parpadeo" }.Contains(rule.Effect))
                    throw new ArgumentException("Efecto de estado no válido");
            }
            // The ambient effect also allows Gradiente and Escena nativa, which the state rules
            // above reject.
            if (!new[] { "Fijo", "Respiración", "Parpadeo", "Gradiente", "Escena nativa" }.Contains(p.AmbientEffect))
                throw new ArgumentException("Efecto ambiental no válido");
            Pixel.FromHex(p.AmbientColor);
        }
        foreach (var a in Apps)
        {
            Pixel.FromHex(a.Color);
            a.ExpireSeconds = Math.Clamp(a.ExpireSeconds, 1, 86400);
            a.Flashes = Math.Clamp(a.Flashes, 0, 10);
            a.Priority = Math.Clamp(a.Priority, 0, 10);
            if (new[] { "Recorrido", "Destellos", "Fijo" }.Contains(a.Arrival) is false ||
                new[] { "Al desaparecer de Windows", "Después de un tiempo", "Manual" }.Contains(a.Removal) is false)
                throw new ArgumentException("Regla de aviso no válida");
        }
    }
    /// <summary>
    /// Equal hours mean quiet all day. A start below the end is a same-day window. Otherwise the
    /// window wraps past midnight, e.g. 22 to 7 is quiet at 23:00 and 06:00 but not at 07:00.
    /// </summary>
    public bool QuietNow(DateTime now) => QuietEnabled && (QuietStartHour == QuietEndHour ? true :
        QuietStartHour < QuietEndHour ? now.Hour >= QuietStartHour && now.Hour < QuietEndHour :
        now.Hour >= QuietStartHour || now.Hour < QuietEndHour);
}
public record struct Pixel(int Hue, int Saturation, int Value)
{
    public static Pixel Black => new(0, 0, 0);
    /// <summary>
    /// Converts a user-selected #RRGGBB color to the strip's HSV ranges
    /// (hue in degrees, S/V 0-1000) without changing its hue. The returned
    /// components are rounded to whole numbers.
    /// </summary>
    public static Pixel FromHex(string value)
    {
        // Only a # followed by exactly six hex digits passes.
        if (value.Length != 7 || value[0] != '#' ||
            !int.TryParse(value.AsSpan(1), NumberStyles.HexNumber, null, out var rgb))
            throw new ArgumentException("Color no válido: usa #RRGGBB");
        var red = (rgb >> 16 & 0xFF) / 255.0;
        var green = (rgb >> 8 & 0xFF) / 255.0;
        var blue = (rgb & 0xFF) / 255.0;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var delta = max - min;
        // Hue comes from the dominant channel; e.g. #FF8000 gives red 1, green about 0.502, blue 0
        // and delta 1, so hue 60 × 0.502 ≈ 30, saturation 1000 and value 1000.
        var hue = delta == 0 ? 0 :
            max == red ? 60 * ((green - blue) / delta % 6) :
            max == green ? 60 * ((blue - red) / delta + 2) :
            60 * ((red - green) / delta + 4);
        // The red branch's remainder is negative when blue exceeds green, so the hue is moved back
        // into 0–360.
        if (hue < 0) hue += 360;
        return new Pixel(
            (int)Math.Round(hue),
            (int)Math.Round(max == 0 ? 0 : delta / max * 1000),
            (int)Math.Round(max * 1000));
    }
    /// <summary>
    /// Only Value changes; e.g. Value 1000 scaled by 0.35 gives 17.5 steps, Math.Round takes the
    /// even 18, so the result is 360.
    /// </summary>
    public Pixel Scale(double value) => this with
    {
        // The strip's master dimming is requested in steps of 20.
        Value = Math.Clamp((int)Math.Round(Value * value / 20) * 20, 0, 1000)
    };
    /// <summary>
    /// Maps each 60° sector back to RGB with channels truncated, not rounded; e.g. Pixel(30, 1000,
    /// 1000) gives c 1, x 0.5 and m 0, so green 127.5 becomes 7F and the result is #FF7F00.
    /// </summary>
    public string Hex()
    {
        var h = Hue / 60.0;
        var s = Saturation / 1000.0;
        var v = Value / 1000.0;
        var c = v * s;
        var x = c * (1 - Math.Abs(h % 2 - 1));
        var m = v - c;
        var (r, g, b) = h switch
        {
            < 1 => (c, x, 0.0),
            < 2 => (x, c, 0.0),
            < 3 => (0.0, c, x),
            < 4 => (0.0, x, c),
            < 5 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        return $"#{(int)((r + m) * 255):X2}{(int)((g + m) * 255):X2}{(int)((b + m) * 255):X2}";
    }
}

/// <summary>One logical session reported by the monitor.</summary>
public sealed class SessionInfo
{
    public string id { get; set; } = "";
    public string project { get; set; } = "";
    public string state { get; set; } = "unknown";
    public string state_at { get; set; } = "";
    public string started_at { get; set; } = "";
    public string activity { get; set; } = "";
    /// <summary>Codex's monotonic turn identifier from its journal, or the historical start time for v1.</summary>
    public string turn_id { get; set; } = "";
    /// <summary>
    /// Falls back to started_at when turn_id is empty, so every row has a turn key for dismissal
    /// and activity tracking.
    /// </summary>
    [JsonIgnore] public string TurnKey => turn_id.Length > 0 ? turn_id : started_at;
    public string source { get; set; } = "monitor";
    /// <summary>
    /// Order and Seen are set by SessionStore.Update, and Segments and EffectiveState by Layout,
    /// not taken from the snapshot.
    /// </summary>
    public long Order { get; set; }
    public DateTimeOffset Seen { get; set; }
    public int[] Segments { get; set; } = Array.Empty<int>();
    public string EffectiveState { get; set; } = "unknown";
}

public sealed class MonitorSnapshot
{
    public int unsupported { get; set; }
    public DateTimeOffset at { get; set; } = DateTimeOffset.MinValue;
    public string status { get; set; } = "";
    public List<SessionInfo> sessions { get; set; } = new();
}

/// <summary>
/// Excluded maps a dismissed session id to the turn key it was dismissed at; sequence is the last
/// order number handed out.
/// </summary>
public sealed class SessionStore
{
    public List<SessionInfo> Entries { get; set; } = new();
    public Dictionary<string, string> Excluded { get; set; } = new();
    private long sequence;
    public void Update(MonitorSnapshot snapshot, DateTimeOffset now)
    {
        // A snapshot flagged unsupported is ignored entirely, leaving entries and dismissals
        // unchanged.
        if (snapshot.unsupported > 0) return;
        // Numbering resumes above any stored Order, so existing entries keep their place ahead of
        // new arrivals.
        sequence = Math.Max(sequence, Entries.Select(e => e.Order).DefaultIfEmpty().Max());
        var incoming = snapshot.sessions.Select(s => s.id).ToHashSet();
        foreach (var current in snapshot.sessions)
        {
            var previous = Entries.FirstOrDefault(e => e.id == current.id);
            // Known ids keep their order and new ids take the next number, e.g. after orders 1–3 a
            // new session gets 4.
            current.Order = previous?.Order ?? ++sequence;
            current.Seen = now;
            // A transition into a running turn belongs to the dismissed attention.
            if (Excluded.TryGetValue(current.id, out var before) && previous is not null &&
                before == previous.started_at && current.started_at == previous.started_at &&
                current.turn_id.Length > 0)
                Excluded[current.id] = current.TurnKey;
            // Only evidence that another turn is present returns a dismissed row.
            if (Excluded.TryGetValue(current.id, out var dismissedTurn) && current.TurnKey != dismissedTurn)
            {
                // A different turn clears the dismissal and gives the row a fresh order, placing
                // it after the current sessions.
                Excluded.Remove(current.id);
                current.Order = ++sequence;
            }
            if (previous is not null) Entries.Remove(previous);
            Entries.Add(current);
        }
        // Rows absent from the snapshot are kept until more than 1.5 seconds have passed since
        // they were last seen; removing one also drops its dismissal.
        foreach (var e in Entries.Where(e => !incoming.Contains(e.id) && (now - e.Seen).TotalSeconds > 1.5).ToArray())
        {
            Entries.Remove(e);
            Excluded.Remove(e.id);
        }
    }
    /// <summary>Hides one session's indicator without hiding the other sessions.</summary>
    public void Dismiss(string id)
    {
        var s = Entries.FirstOrDefault(e => e.id == id);
        // Unknown ids are ignored, and the dismissal lasts only until the session reports another
        // turn key.
        if (s is not null) Excluded[id] = s.TurnKey;
    }
    /// <summary>Compose the active profile and assign its arrival order to segments.</summary>
    public List<SessionInfo> Layout(Profile profile, DateTimeOffset now, int segments)
    {
        return Layout(profile, now, Enumerable.Range(1, segments).ToArray());
    }

    /// <summary>
    /// Allocates only the segments the caller passes as usable and optionally
    /// translates each latched semantic state into the presentation chosen by
    /// the caller.
    /// </summary>
    public List<SessionInfo> Layout(Profile profile, DateTimeOffset now, int[] segments,
        Func<SessionInfo, string>? presentation = null)
    {
        var visible = new List<SessionInfo>();
        foreach (var s in Entries.OrderBy(e => e.Order))
        {
            // Every entry is reset first, so excluded or hidden rows end up with no segments.
            s.Segments = Array.Empty<int>();
            s.EffectiveState = s.state;
            // A done older than DoneSeconds becomes idle, while an unparsable state_at leaves it
            // done.
            if (s.state == "done" && DateTimeOffset.TryParse(s.state_at, out var stored) && (now - stored).TotalSeconds > profile.DoneSeconds)
                s.EffectiveState = "idle";
            if (Excluded.ContainsKey(s.id)) continue;
            // A caller-supplied presentation may replace the latched state.
            if (presentation is not null) s.EffectiveState = presentation(s);
            // Idle rows are hidden once older than IdleSeconds, and 0 keeps them visible.
            if (s.EffectiveState == "idle" && profile.IdleSeconds > 0 && DateTimeOffset.TryParse(s.state_at, out var changed) && (now - changed).TotalSeconds > profile.IdleSeconds) continue;
            visible.Add(s);
        }
        // At most one session per segment; later arrivals beyond that get none.
        visible = visible.Take(segments.Length).ToList();
        // Keep all available segments lit by spreading excess sessions evenly.
        for (int index = 0, cursor = 0; index < visible.Count; index++)
        {
            // Sizes differ by at most one, with the larger ones first; e.g. 10 segments over 3
            // sessions give 4, 3 and 3, that is 1–4, 5–7 and 8–10. With no visible session the
            // loop never runs, so it never divides by zero.
            int size = segments.Length / visible.Count + (index < segments.Length % visible.Count ? 1 : 0);
            visible[index].Segments = segments.Skip(cursor).Take(size).ToArray();
            cursor += size;
        }
        return visible;
    }
}

public sealed class PendingNotice
{
    public string App { get; set; } = "";
    public string AppId { get; set; } = "";
    public HashSet<uint> Ids { get; set; } = new();
    public DateTimeOffset Arrived { get; set; }
    public long Order { get; set; }
    public AppRule Rule { get; set; } = new();
    public bool Simulated { get; set; }
}
