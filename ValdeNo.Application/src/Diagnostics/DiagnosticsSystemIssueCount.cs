/*
 * Pairs a diagnostics issue category with the number of issues counted.
 */
namespace ValdeNo.Application.Diagnostics;

public sealed record DiagnosticsSystemIssueCount(
    DiagnosticsSystemIssueCategory Category,
    int Count);
