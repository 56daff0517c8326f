/*
 * Diagnostic data: each immutable finding carries a category, severity, text and optional advice,
 * and a report collects findings and sums them up by severity.
 */
namespace MiteZo.Core.Models;

public sealed record DiagnosticFinding(
    DiagnosticCategory Category,
    DiagnosticSeverity Severity,
    string Title,
    string Description,
    string? Recommendation = null,
    string? AffiliateAnchor = null);

public sealed class DiagnosticReport
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;
    public SystemSnapshot? Snapshot { get; init; }
    public List<DiagnosticFinding> Findings { get; init; } = new();
    /// <summary>
    /// Walks the list on every call; nothing is cached.
    /// </summary>
    public int CountOf(DiagnosticSeverity s) => Findings.Count(f => f.Severity == s);
    /// <summary>
    /// The severity with the largest enum value wins; an empty list counts as Ok rather than making
    /// Max throw.
    /// </summary>
    public DiagnosticSeverity Overall =>
        Findings.Count == 0 ? DiagnosticSeverity.Ok : Findings.Max(f => f.Severity);
}
