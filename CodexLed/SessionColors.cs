/*
 * Turns a session state into an LED colour from the user's profile. ForState picks the rule for
 * that state, dims and hue-shifts every second working session, and returns either a steady colour
 * or the rule's breathing or blinking effect at the given time. WorkingPreview fills the 20
 * segments with two or three working colours side by side.
 */
namespace CodexLed;

public static class SessionColors
{
    public static Pixel[] WorkingPreview(Profile profile, int count, double brightness)
    {
        if (count is < 2 or > 3) throw new ArgumentOutOfRangeException(nameof(count));
        var result = new Pixel[20];
        for (var start = 0; start < count; start++)
        {
            // Splits the 20 segments as evenly as possible, with earlier blocks taking the
            // remainder. For three sessions the lengths are 7, 7 and 6, starting at 0, 7 and 14.
            var length = 20 / count + (start < 20 % count ? 1 : 0);
            var pixel = ForState(profile, "working", start, count, 0, brightness, solidWorking: true);
            Array.Fill(result, pixel, result.Length / count * start + Math.Min(start, result.Length % count), length);
        }
        return result;
    }
    public static Pixel ForState(Profile profile, string state, int workingIndex, int workingCount,
        double seconds, double brightness, bool solidWorking = false)
    {
        var rule = state switch
        {
            "working" => profile.Working,
            "attention" => profile.Attention,
            "done" => profile.Done,
            "error" => profile.Error,
            _ => profile.Idle
        };
        // El mismo efecto se mantiene; el segundo tono de trabajo solo cambia su brillo y desplaza su tono.
        var alternate = state == "working" && workingCount > 1 && workingIndex % 2 == 1;
        if (alternate) brightness *= profile.WorkingAlternatePercent / 100.0;
        var color = Pixel.FromHex(rule.Color);
        // Adding 360 before the modulo keeps the hue from going negative when the shift is
        // negative.
        if (alternate) color.Hue = (color.Hue + profile.WorkingHueShift + 360) % 360;
        if (state == "working" && (solidWorking || rule.Effect == "Fijo"))
        {
            // A steady working colour scales Value directly and clamps it to 0–1000 instead of
            // going through Modulate.
            color.Value = Math.Clamp((int)Math.Round(color.Value * brightness), 0, 1000);
            return color;
        }
        return Modulate(rule, color, seconds, brightness);
    }
    public static Pixel Effect(EffectRule rule, double seconds, double brightness) => Modulate(rule, Pixel.FromHex(rule.Color), seconds, brightness);
    private static Pixel Modulate(EffectRule rule, Pixel color, double seconds, double brightness) => color.Scale(brightness * rule.Effect switch
    {
        "Respiración" => Engine.Phase(seconds, rule.PeriodSeconds),
        "Parpadeo" => seconds % rule.PeriodSeconds < rule.PeriodSeconds / 2 ? 1.0 : 0.0,
        _ => 1.0
    });
}
