namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>診断用のカウンタ。個人イベントや疑いフレームは含めない。</summary>
public sealed record SoundResponseRuntimeStatistics(long Accepted, long DroppedQueueFull, long RejectedDisarmed, int QueueDepth, bool IsArmed, bool RecoveryUnknown);
