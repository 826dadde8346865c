/*
 * Holds one validated classification result: a required label and model version, a finite
 * confidence between 0 and 1 inclusive, and an unknown marker.
 */
using System;
using ValdeNo.Core.Primitives;

namespace ValdeNo.Core.Monitoring;

/// <summary>Optional sound classification label with its confidence and model version.</summary>
public sealed record SoundClassification
{
    public SoundClassification(string label, double confidence, string modelVersion, bool isUnknown)
    {
        DomainGuard.Finite(confidence, nameof(confidence));
        // The finite check runs first, so NaN or infinity throws there; after it, values such as
        // 1.2 or -0.1 throw, while 0 and 1 are accepted.
        if (confidence is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(confidence), confidence, "Confidence must be between zero and one.");
        }

        Label = DomainGuard.Required(label, nameof(label));
        ModelVersion = DomainGuard.Required(modelVersion, nameof(modelVersion));
        Confidence = confidence;
        IsUnknown = isUnknown;
    }

    public string Label { get; }

    public double Confidence { get; }

    public string ModelVersion { get; }

    public bool IsUnknown { get; }
}
