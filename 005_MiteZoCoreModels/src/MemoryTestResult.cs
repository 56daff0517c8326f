/*
 * Positional record summarizing one memory test's coverage, passes, errors, duration and outcome.
 */
using System;

namespace MiteZo.Core.Models
{
    public sealed record MemoryTestResult(
        long BytesTested,
        int Passes,
        bool Passed,
        int ErrorCount,
        TimeSpan Duration,
        string? Notes = null);
}
