namespace ValdeNo.Dsp;

/// <summary>Decoded analytical PCM accompanied by the indices of frames holding non-finite samples.</summary>
public sealed record PcmDecodeResult(
    float[] MonoSamples,
    int[] NonFiniteFrameIndices)
{
    /// <summary>True when at least one sample in the analyzed window was non-finite.</summary>
    public bool HasNonFiniteSamples => NonFiniteFrameIndices.Length != 0;

    /// <summary>Count of analyzed frames containing at least one non-finite sample.</summary>
    public int NonFiniteSampleCount => NonFiniteFrameIndices.Length;
}
