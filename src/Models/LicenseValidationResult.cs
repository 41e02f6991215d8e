/*
 * Init-only license check outcome: validity flag and remaining credit count.
 */
namespace DalbeVik.Windows.Models;

public sealed class LicenseValidationResult
{
    public bool IsValid { get; init; }
    public int CreditsRemaining { get; init; }
}
