/*
 * Immutable record describing one autostart item: its command, source and enabled state.
 */
namespace MiteZo.Core.Models;

public sealed record AutostartEntry(string Name, string Command, AutostartSource Source, bool Enabled);
