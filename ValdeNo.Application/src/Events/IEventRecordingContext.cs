/*
 * Supplies new event and group ids and converts a monotonic timestamp into an event time point.
 */
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;

namespace ValdeNo.Application.Events;

public interface IEventRecordingContext
{
    NoiseEventId CreateEventId();

    EventGroupId CreateEventGroupId();

    EventTimePoint CaptureTime(MonotonicTimestamp observedAt);
}
