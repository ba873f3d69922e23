// Stands in for .NET 6's System.TimeOnly (absent on net48): MinValue and the ticks DateOnly.ToDateTime adds.
namespace System;

internal readonly struct TimeOnly
{
    private TimeOnly(long ticks) => Ticks = ticks;

    public static TimeOnly MinValue => new(0);

    /// <summary>Time of day in 100-nanosecond ticks since midnight.</summary>
    public long Ticks { get; }
}
