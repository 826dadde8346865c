namespace ValdeNo.Dsp;

public enum PcmSampleEncoding
{
    LinearPcm,
    IeeeFloat32
}

public enum CalibrationMode
{
    Uncalibrated,
    DeviceAutomatic,
    Reference
}

/// <summary>
/// Health values combine, so one block can be both Silent and ClippingDetected.
/// </summary>
[Flags]
public enum AudioHealth
{
    None = 0,
    NoSamples = 1 << 0,
    Silent = 1 << 1,
    ClippingDetected = 1 << 2,
    NonFiniteSamples = 1 << 3,

    // Names the event recorder uses for the flag above.
    Ok = None
}
