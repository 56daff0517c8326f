/*
 * Holds one installed hotfix row with its id, description and install date as text.
 */
namespace MiteZo.UI.ViewModels;

public sealed record UpdateRow(
    string HotfixId,
    string Description,
    string InstalledOn);
