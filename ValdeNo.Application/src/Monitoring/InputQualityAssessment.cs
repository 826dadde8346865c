/*
 * Immutable grading result for captured input: grade, summary, observed duration, silent and
 * clipped fractions, plus optional unavailability, invalid-sample and diagnostic details.
 */
using ValdeNo.Core.Levels;

namespace ValdeNo.Application.Monitoring;

public sealed record InputQualityAssessment(
    InputQualityGrade Grade,
    string Summary,
    TimeSpan ObservedDuration,
    double SilentFraction,
    double ClippedFraction,
    InputUnavailableReason? UnavailableReason = null,
    bool HasInvalidSamples = false,
    InputQualityDiagnostics? Diagnostics = null);
