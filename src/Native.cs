/*
 * Answers performance-counter queries with Stopwatch ticks and frequency, always succeeding;
 * GetAsyncKeyState returns 0 for every key.
 */
using System.Diagnostics;

namespace Torrara;

internal static class Native
{
    public static bool QueryPerformanceFrequency(out long value)
    {
        value = Stopwatch.Frequency;
        return true;
    }

    public static bool QueryPerformanceCounter(out long value)
    {
        value = Stopwatch.GetTimestamp();
        return true;
    }

    public static short GetAsyncKeyState(int virtualKey) => 0;
}
