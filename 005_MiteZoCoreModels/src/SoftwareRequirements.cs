/*
 * Positional records pairing a game title's minimum and recommended specs with a compatibility
 * verdict, its reasons and a headline.
 */
namespace MiteZo.Core.Models
{
    public sealed record GameTitle(
        string Name,
        string Publisher,
        string Genre,
        GameRequirementSpec Minimum,
        GameRequirementSpec Recommended);

    public sealed record GameCompatibilityResult(
        GameTitle Title,
        CompatibilityVerdict Verdict,
        string[] Reasons,
        string Headline);
}
