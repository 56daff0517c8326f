namespace MiteZo.Core.Models;

/// <summary>Result of resolving a hostname against one DNS server.</summary>
public sealed record DnsResult(
    string Server,
    string DisplayName,
    string Hostname,
    bool Success,
    double ElapsedMs,
    string[] Addresses,
    string? Error = null);
