/*
 * One label and its display text for a two-column list.
 */
namespace MiteZo.UI.ViewModels;

public sealed record KeyValueRow(string Key, string Value);
