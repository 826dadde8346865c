/*
 * Bundles the armed and recovery flags with the current and last operation statuses into an
 * immutable snapshot, which the event args carry to status-change handlers.
 */
using System;
using System.Collections.Generic;

namespace ValdeNo.Application.SoundResponse.Runtime;

/// <summary>個別の操作状態は UI 表示用であり、安全判定には使わない。</summary>
public sealed record SoundResponseRuntimeStatusSnapshot(bool IsArmed, bool RecoveryUnknown, IReadOnlyList<SoundResponseRuntimeOperationStatus> CurrentOperations, SoundResponseRuntimeOperationStatus LastOperation);
/// <summary>
/// A null snapshot throws at construction, so handlers can read Snapshot without checking for null.
/// </summary>
public sealed class SoundResponseRuntimeStatusChangedEventArgs(SoundResponseRuntimeStatusSnapshot snapshot) : EventArgs
{ public SoundResponseRuntimeStatusSnapshot Snapshot { get; } = snapshot ?? throw new ArgumentNullException(nameof(snapshot)); }
