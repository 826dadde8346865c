using ValdeNo.Application;

namespace ValdeNo.Adapters.Onnx;

/// <summary>Raised when a model asset fails verification, carrying the specific failure.</summary>
public sealed class YamNetModelAssetValidationException : InvalidOperationException
{
    /// <summary>
    /// Failure lets callers branch on the kind of asset problem without parsing the message.
    /// </summary>
    public YamNetModelAssetValidationException(
        YamNetModelAssetFailure failure,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public YamNetModelAssetFailure Failure { get; }
}

/// <summary>Raised when running the model fails.</summary>
public sealed class YamNetInferenceException : InvalidOperationException
{
    /// <summary>
    /// The inner exception preserves the runtime error that caused inference to fail.
    /// </summary>
    public YamNetInferenceException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
