/*
 * Contract for a classifier that exposes its identity and asynchronously turns one input window
 * into a frame classification result.
 */
using System.Threading.Channels;
using ValdeNo.Application.Detection;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;
using ValdeNo.Dsp;

namespace ValdeNo.Application.Classification;

public interface IYamNetFrameClassifier
{
    YamNetFrameClassifierIdentity Identity { get; }

    ValueTask<YamNetFrameClassificationResult> ClassifyAsync(
        ValdeNo.Dsp.ClassificationInput.YamNetInputWindow window,
        CancellationToken cancellationToken = default);
}
