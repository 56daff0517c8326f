/*
 * Records a UTC-stamped view of running processes: an overall count plus per-process rows of
 * memory, CPU and thread figures.
 */
using System;
using System.Collections.Generic;

namespace MiteZo.Core.Models;

public sealed record ProcessRow(
    int Pid,
    string Name,
    long WorkingSetBytes,
    double CpuPercent,
    int ThreadCount,
    DateTime? StartedAtUtc,
    string? Path);

public sealed class ProcessSnapshot
{
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
    public int TotalProcessCount { get; init; }
    /// <summary>
    /// Set independently of TotalProcessCount, so the two need not agree.
    /// </summary>
    public List<ProcessRow> Top { get; init; } = new();
}
