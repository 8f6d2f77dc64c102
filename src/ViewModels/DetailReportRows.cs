/*
 * Immutable sealed records hold report rows as ready-formatted strings, and rows with equal fields
 * compare equal.
 */
using AudioFinish.Models;

namespace AudioFinish.ViewModels;

public sealed record DetailRow(string Label, string Value, string Description);

/// <summary>
/// StatusValue keeps the typed status beside its display text.
/// </summary>
public sealed record RuleRow(
    string Rule,
    string Measured,
    string Target,
    string Tolerance,
    string Status,
    string Message,
    ComplianceStatus StatusValue);

public sealed record ActionRow(string Action, string Before, string After);
