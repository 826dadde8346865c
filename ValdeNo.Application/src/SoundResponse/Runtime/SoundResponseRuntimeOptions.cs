using System;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>常駐ランタイムの起動時設定。Validate で値域を検証する。</summary>
public sealed record SoundResponseRuntimeOptions(TimeSpan ConservativeLead, TimeSpan ConservativeTail, int BoundaryPolicyVersion = 1)
{ public void Validate() { ArgumentOutOfRangeException.ThrowIfLessThan(ConservativeLead, TimeSpan.Zero); ArgumentOutOfRangeException.ThrowIfLessThan(ConservativeTail, TimeSpan.Zero); ArgumentOutOfRangeException.ThrowIfLessThan(BoundaryPolicyVersion, 1); } }
