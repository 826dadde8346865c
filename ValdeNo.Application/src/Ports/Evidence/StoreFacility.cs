namespace ValdeNo.Application.Ports.Evidence;

/// <summary>
/// The store an evidence archive walk is made for; carried unchanged onto each join candidate.
/// </summary>
public sealed record StoreFacility(string Id);
