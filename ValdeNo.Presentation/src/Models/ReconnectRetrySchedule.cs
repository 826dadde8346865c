namespace ValdeNo.Presentation.Models;

/// <summary>
/// Deterministic retry ladder for a lost microphone source. We retry quickly a few times
/// before settling into a low-churn, ten-second cadence. A valid PCM frame resets this ladder.
/// </summary>
public sealed class ReconnectRetrySchedule
{
    private static readonly TimeSpan[] Delays =
    [
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10)
    ];

    private int _consecutiveFailures;

    public int ConsecutiveFailures => _consecutiveFailures;

    public TimeSpan RegisterFailure()
    {
        // Index is capped at the last entry: failures 1 to 5 wait 0.5, 1, 2, 5, 10 seconds, and
        // every later failure waits 10 seconds.
        var delay = Delays[Math.Min(_consecutiveFailures, Delays.Length - 1)];
        // The counter stops at the ladder length, so ConsecutiveFailures never exceeds 5 and
        // cannot overflow.
        if (_consecutiveFailures < Delays.Length)
        {
            _consecutiveFailures++;
        }

        return delay;
    }

    public void ResetAfterValidPcm()
    {
        Reset();
    }

    public void Reset()
    {
        _consecutiveFailures = 0;
    }
}
