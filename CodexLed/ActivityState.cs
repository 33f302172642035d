/*
 * Decides which frame each session shows on the strip. A finished turn stays on solid working
 * until a confirmed working paint is at least Minimum old. It then shows done for the profile's
 * done period and idle afterwards. Callers Reset with a baseline, pass each snapshot row through
 * Resolve, report successful paints through ConfirmBlue and Prune ids that disappear. All
 * per-session state lives in one dictionary keyed by session id and is replaced whenever the turn
 * key changes.
 */
namespace CodexLed;
/// <summary>
/// The complete visual frame for a logical session: the state it shows and whether
/// working is drawn solid while MinimumActivity holds it; ordinary sessions carry
/// the defaulted false.
/// </summary>
public readonly record struct ActivityFrame(string State, bool SolidWorking = false);

/// <summary>
/// Gives a solid blue request its fixed minimum duration while leaving the
/// journal itself untouched.
///
/// The monitor's working carry can briefly report another state after a
/// successful blue paint. Each forward transition and terminal state supplies
/// the evidence needed to complete the active request safely; an obsolete
/// recovery timer supplies none, and this display-only state expires quietly.
/// </summary>
public sealed class MinimumActivity
{
    public static readonly TimeSpan Minimum = TimeSpan.FromMilliseconds(500);
    private sealed class Turn
    {
        public bool Eligible, Suppressed;
        public string Key = "";
        public DateTimeOffset? BlueConfirmed, GreenStarted;
    }
    private readonly Dictionary<string, Turn> turns = new();

    public void Reset(IEnumerable<SessionInfo> baseline)
    {
        turns.Clear();
        // Rows that are not working at baseline are suppressed; only sessions
        // already working may still complete into a green turn.
        foreach (var session in baseline)
            turns[session.id] = new Turn
            {
                Key = session.TurnKey,
                Suppressed = session.state != "working"
            };
    }

    public void Prune(IEnumerable<SessionInfo> live)
    {
        var ids = live.Select(s => s.id).ToHashSet();
        foreach (var id in turns.Keys.Where(id => !ids.Contains(id)).ToArray())
            turns.Remove(id);
    }

    public ActivityFrame Resolve(SessionInfo session, DateTimeOffset now, double doneSeconds)
    {
        // A changed turn key starts a fresh record, so confirmation, suppression and green timing
        // never carry over from one turn to the next.
        if (!turns.TryGetValue(session.id, out var turn) || turn.Key != session.TurnKey)
        {
            turn = new Turn { Key = session.TurnKey };
            turns[session.id] = turn;
        }
        // Pending while no paint is confirmed or less than 500 ms have passed since it; e.g.
        // confirmed at 10.0 s, it is still pending at 10.3 s and clear at 10.5 s.
        bool WorkPending() => turn.BlueConfirmed is not { } confirmed ||
                              now - confirmed < Minimum;
        if (session.state is "attention" or "error" or "interrupted")
        {
            // Attention leaves the turn able to finish green later, while error and interrupted
            // suppress it until working is seen again.
            if (session.state != "attention") turn.Suppressed = true;
            return new ActivityFrame(session.EffectiveState);
        }
        if (session.state == "working")
        {
            turn.Eligible = true;
            turn.Suppressed = false;
            turn.GreenStarted = null;
            return new ActivityFrame("working", WorkPending());
        }
        // A done snapshot whose working state was never observed still counts
        // when its state change happened within the last five seconds.
        if (session.state == "done" && !turn.Suppressed && doneSeconds > 0)
        {
            if (!turn.Eligible && DateTimeOffset.TryParse(session.state_at, out var changed) &&
                changed <= now && now - changed <= TimeSpan.FromSeconds(5))
                turn.Eligible = true;
            if (turn.Eligible)
            {
                if (WorkPending()) return new ActivityFrame("working", true);
                // The terminal clock starts only after the daemon confirms the blue paint.
                turn.GreenStarted ??= now;
                // GreenStarted is set only once, so with doneSeconds 5 and the first clear check
                // at 12.0 s the frame is done until 17.0 s and idle afterwards.
                return new ActivityFrame((now - turn.GreenStarted.Value).TotalSeconds < doneSeconds ? "done" : "idle");
            }
        }
        return new ActivityFrame(session.EffectiveState);
    }

    public void ConfirmBlue(string id, string turnKey, DateTimeOffset now)
    {
        // Only the first confirmation is kept, and one for a different turn key or an ineligible
        // turn is ignored.
        if (turns.TryGetValue(id, out var turn) && turn.Key == turnKey && turn.Eligible)
            turn.BlueConfirmed ??= now;
    }
}
