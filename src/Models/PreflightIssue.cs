/*
 * Init-only preflight finding with code, message and recommendation; severity defaults to the
 * string warning.
 */
namespace DalbeVik.Windows.Models;

public sealed class PreflightIssue
{
    public string Code { get; init; } = string.Empty;
    public string Severity { get; init; } = "warning";
    public string Message { get; init; } = string.Empty;
    public string Recommendation { get; init; } = string.Empty;
}
