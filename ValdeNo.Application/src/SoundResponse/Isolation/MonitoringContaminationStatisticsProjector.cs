/*
 * Counts contamination overlays by assessment in a single pass over the sequence and returns the
 * four totals as one snapshot, throwing on a null sequence, a null element or an unlisted
 * assessment value.
 */
using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.SoundResponse.Isolation;

/// <summary>
/// Pure statistics projector from immutable contamination overlays.
/// </summary>
public static class MonitoringContaminationStatisticsProjector
{
    /// <summary>
    /// Projects assessment counts from finite overlay sequence once.
    /// </summary>
    /// <param name="overlays">Overlay sequence.</param>
    /// <exception cref="ArgumentNullException"><paramref name="overlays"/> is null.</exception>
    public static MonitoringStatisticsContaminationSnapshot Project(IEnumerable<MonitoringContaminationOverlay> overlays)
    {
        ArgumentNullException.ThrowIfNull(overlays);

        int clean = 0;
        int manual = 0;
        int inferred = 0;
        int uncontaminated = 0;
        foreach (var overlay in overlays)
        {
            // A null element throws under the sequence's parameter name, and any counts gathered
            // so far are discarded.
            ArgumentNullException.ThrowIfNull(overlay, nameof(overlays));
            switch (overlay.Assessment)
            {
                case MonitoringContaminationAssessment.Clean:
                    clean++;
                    break;
                case MonitoringContaminationAssessment.ManualContaminated:
                    manual++;
                    break;
                case MonitoringContaminationAssessment.InferredContaminated:
                    inferred++;
                    break;
                // NotProcessed overlays are tallied into the uncontaminated count.
                case MonitoringContaminationAssessment.NotProcessed:
                    uncontaminated++;
                    break;
                default:
                    // An assessment outside the four listed values aborts the whole projection.
                    throw new ArgumentOutOfRangeException(nameof(overlays));
            }
        }

        // For example, Clean, Clean, NotProcessed yields (2, 0, 0, 1).
        return new MonitoringStatisticsContaminationSnapshot(clean, manual, inferred, uncontaminated);
    }
}
