/*
 * Counts heal ticks against elapsed time since a start point. Refresh restarts the count, Drain
 * returns how many ticks became due since the last call, and Complete becomes true once all
 * TickCount ticks are handed out.
 */
namespace BlastoiseSurvivor;

/// <summary>Five seconds at half-second intervals.</summary>
internal sealed class RainDanceClock
{
    internal const int TickCount = 10;
    internal const double Interval = .5;
    private double started;
    private int delivered;

    internal bool Active { get; private set; }
    internal bool Complete => Active && delivered == TickCount;

    internal void Refresh(double now)
    {
        started = now; delivered = 0; Active = true;
    }

    internal int Drain(double now)
    {
        int due = 0;
        // Tick k (counting from 1) is due k × 0.5 s after start. For example, a Drain 1.2 s after
        // Refresh with nothing yet delivered returns 2, and tick 3 waits until 1.5 s. Several
        // ticks can be caught up in one call.
        while (Active && delivered < TickCount && now - started >= (delivered + 1) * Interval)
        {
            delivered++; due++;
        }
        return due;
    }

    internal void Stop()
    {
        Active = false; delivered = 0;
    }
}
