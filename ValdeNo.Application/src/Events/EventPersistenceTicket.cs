using ValdeNo.Core.Monitoring;

namespace ValdeNo.Application.Events;

/// <summary>Identifies one admitted event and awaits its committed persistence outcome.</summary>
public sealed class EventPersistenceTicket
{
    /// <summary>
    /// Built only by the worker after the event has been written to the queue.
    /// </summary>
    internal EventPersistenceTicket(NoiseEventId eventId, Task<EventPersistenceResult> completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        EventId = eventId;
        Completion = completion;
    }

    /// <summary>Gets the identifier assigned by the caller before queue admission.</summary>
    public NoiseEventId EventId { get; }

    /// <summary>Gets the durable terminal outcome or failure for exactly this admitted event.</summary>
    public Task<EventPersistenceResult> Completion { get; }
}
