/*
 * Groups prescriptions with their UTC creation time and counts them by urgency.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiteZo.Core.Models;

public sealed class PrescriptionBundle
{
    public List<Prescription> Items { get; init; } = new();
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Scans every item on each call; an empty list gives zero.
    /// </summary>
    public int CountOf(PrescriptionUrgency u) => Items.Count(p => p.Urgency == u);
}
