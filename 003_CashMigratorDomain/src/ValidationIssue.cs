/*
 * One validation finding with severity, module, code and message, optionally tied to a source key.
 */
namespace CashMigrator.Domain;

public sealed class ValidationIssue
{
    public ValidationSeverity Severity { get; set; }
    public string Module { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? SourceKey { get; set; }
}
