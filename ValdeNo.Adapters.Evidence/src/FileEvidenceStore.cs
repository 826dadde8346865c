/*
 * Stores audio evidence as RIFF/WAVE files under a root directory and checks every path component
 * for reparse points and wrong entry types before and after each filesystem step. WriteAsync
 * writes a randomly named partial file, hashes it from disk and moves it to its final name. The
 * journaled flow instead runs CreatePlan to reserve relative paths, StageAsync to write a
 * deterministic partial whose hash must equal one computed in memory, and PublishAsync to move and
 * re-verify it. VerifyAsync, ProbeAsync, DeleteAsync and CleanPendingEventEvidenceAsync read or
 * remove those files; the cleaner uses the partial paths StageAsync records. The reservation set
 * and the pending-partial map are shared state guarded by one lock.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ValdeNo.Application.Events;
using ValdeNo.Application.Storage;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Ports;

namespace ValdeNo.Adapters.Evidence;

/// <summary>
/// Local filesystem implementation of the evidence cross-adapter contract.
/// An optional legacy root is consulted for legacy-layout paths that are absent under the current root.
/// </summary>
/// <remarks>
/// This store rejects rooted relative paths, paths that leave the root, '.' and '..' segments,
/// and reparse points or unexpected entry types on every existing parent and target component.
/// Every creation, deletion, and evidence-file attribute observation eventually uses a path-based
/// API. Therefore, a same-account writable local process running concurrently can still enter
/// after validation with a Windows junction or Unix symbolic link. Operators must keep the data
/// directory private and single-owner. No OS ACL is applied by this adapter.
/// OpenReadAsync exposes the runtime's ordinary read stream. After a completed file move,
/// verification errors are reported without rolling the completed publish back.
/// </remarks>
public sealed class FileEvidenceStore
	: IEvidenceStore, IJournaledEvidenceStore, IEventEvidenceJournalPlanFactory, IEvidenceRetentionFileStore, IPendingEventEvidenceCleaner
{
	/// <summary>
	/// Canonical 44-byte WAV header: the 12-byte RIFF descriptor, the 24-byte "fmt " chunk with a
	/// 16-byte body, and the 8-byte "data" chunk header.
	/// </summary>
	private const int WaveHeaderLength = 44;
	/// <summary>
	/// The RIFF size field at offset 4 is a uint holding dataLength + 36, so the data may be at
	/// most uint.MaxValue - 36 bytes; at that limit the RIFF size is exactly uint.MaxValue.
	/// </summary>
	private const long MaximumWaveDataLength = uint.MaxValue - 36;
	/// <summary>
	/// Used for root equality and prefix containment, so on Windows "C:\Data" and "c:\data" count
	/// as the same root.
	/// </summary>
	private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
		? StringComparison.OrdinalIgnoreCase
		: StringComparison.Ordinal;
	/// <summary>
	/// Every existence and type check goes through this delegate via GetEntryState; the public
	/// constructors pass File.GetAttributes.
	/// </summary>
	private readonly Func<string, FileAttributes> _getAttributes;
	private readonly string _rootDirectory;
	/// <summary>
	/// Root with a trailing separator, so the prefix test rejects a sibling such as "/data/ev2"
	/// when the root is "/data/ev".
	/// </summary>
	private readonly string _rootPrefix;
	/// <summary>
	/// Null when no legacy root is configured; TryResolveRelativePath and ResolveJournalPathPair
	/// then always use the current root.
	/// </summary>
	private readonly string? _legacyRootDirectory;
	private readonly string? _legacyRootPrefix;
	/// <summary>
	/// One lock covers both the reservation set and the pending-partial map, so plan creation and
	/// staging bookkeeping never interleave.
	/// </summary>
	private readonly object _journalPlanLock = new();
	/// <summary>
	/// Relative paths handed out by CreatePlan, so two plans cannot receive the same path before
	/// either file exists on disk.
	/// </summary>
	private readonly HashSet<string> _reservedCurrentRelativePaths = new(
		OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
	/// <summary>
	/// Partial relative paths passed to StageAsync, grouped by session and event, so
	/// CleanPendingEventEvidenceAsync can delete them even if staging failed midway.
	/// </summary>
	private readonly Dictionary<(MonitoringSessionId SessionId, NoiseEventId EventId), HashSet<string>> _pendingPartialPathsByEvent = [];

	public FileEvidenceStore(string rootDirectory)
		: this(rootDirectory, null, File.GetAttributes)
	{
	}

	public FileEvidenceStore(string rootDirectory, string? legacyRootDirectory)
		: this(rootDirectory, legacyRootDirectory, File.GetAttributes)
	{
	}

	// Internal constructor only for deterministic platform-free traversal proofs.
	internal FileEvidenceStore(string rootDirectory, Func<string, FileAttributes> getAttributes)
		: this(rootDirectory, null, getAttributes)
	{
	}

	/// <summary>
	/// Normalizes both roots to full paths and builds their separator-terminated prefixes. It
	/// rejects a legacy root equal to the current one, and rejects any root whose existing
	/// components include a reparse point or a non-directory. A root that does not exist yet
	/// passes, because the chain check skips missing components.
	/// </summary>
	internal FileEvidenceStore(string rootDirectory, string? legacyRootDirectory, Func<string, FileAttributes> getAttributes)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
		ArgumentNullException.ThrowIfNull(getAttributes);
		_getAttributes = getAttributes;
		_rootDirectory = NormalizeRootDirectory(rootDirectory);
		_rootPrefix = _rootDirectory.EndsWith(Path.DirectorySeparatorChar)
			? _rootDirectory
			: _rootDirectory + Path.DirectorySeparatorChar;
		if (legacyRootDirectory is not null)
		{
			// Null is already excluded by the enclosing check, so this only rejects empty or
			// whitespace-only legacy roots.
			ArgumentException.ThrowIfNullOrWhiteSpace(legacyRootDirectory);
			_legacyRootDirectory = NormalizeRootDirectory(legacyRootDirectory);
			// Compared after normalization with the platform comparison, so a case-only difference
			// counts as equal on Windows.
			if (string.Equals(_rootDirectory, _legacyRootDirectory, PathComparison))
			{
				throw new ArgumentException("Current and legacy evidence roots must be different.", nameof(legacyRootDirectory));
			}
			_legacyRootPrefix = _legacyRootDirectory.EndsWith(Path.DirectorySeparatorChar)
				? _legacyRootDirectory
				: _legacyRootDirectory + Path.DirectorySeparatorChar;
		}
		if (!TryValidateExistingPathChain(_rootDirectory, finalPathMustBeDirectory: true))
		{
			throw new ArgumentException("Evidence root must be an inspectable directory without reparse points.", nameof(rootDirectory));
		}
		if (_legacyRootDirectory is not null && !TryValidateExistingPathChain(_legacyRootDirectory, finalPathMustBeDirectory: true))
		{
			throw new ArgumentException(
				"Legacy evidence root must be an inspectable directory without reparse points.",
				nameof(legacyRootDirectory));
		}
	}

	/// <summary>
	/// Asks the protocol for plans with attempt numbers 1, 2, 3 and so on until every segment path
	/// is neither reserved nor present on disk as a final or partial file, then reserves those
	/// paths. The lock makes the check and the reservation atomic for concurrent callers on this
	/// instance. An unresolvable or unreadable path throws rather than moving to the next attempt.
	/// </summary>
	public EvidenceJournal CreatePlan(MonitoringSessionId sessionId, EventRecordingDraft draft)
	{
		ArgumentNullException.ThrowIfNull(draft);
		lock (_journalPlanLock)
		{
			var attempt = 1;
			while (true)
			{
				var plan = EvidenceJournalProtocol.CreatePlan(sessionId, draft, attempt);
				if (AreCurrentPlanPathsAvailable(plan))
				{
					foreach (var segment in plan.Segments)
					{
						_ = _reservedCurrentRelativePaths.Add(segment.RelativePath);
					}
					return plan;
				}
				// Checked, so an exhausted attempt counter throws OverflowException instead of
				// wrapping to a negative attempt.
				checked
				{
					attempt++;
				}
			}
		}
	}

	/// <summary>
	/// Non-journaled write: validate the blocks, create the directories, write header and samples
	/// to a randomly suffixed partial file, hash it from disk, then move it to the final name
	/// without overwriting. Every failure before the move deletes the partial this call created and
	/// surfaces as an InvalidOperationException; caller cancellation is rethrown as is.
	/// </summary>
	public async ValueTask<EvidenceReference> WriteAsync(
		EvidenceWriteRequest request,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		// Gaps or overlaps between blocks are rejected before any disk work happens.
		ValidateContinuousBlocks(request);
		// Summed as long, so many large blocks cannot overflow int before the RIFF limit check.
		var dataLength = request.Blocks.Sum(static block => (long)block.Samples.Length);
		if (dataLength > MaximumWaveDataLength)
		{
			throw new ArgumentOutOfRangeException(
				nameof(request),
				"A RIFF/WAVE evidence segment cannot exceed the maximum RIFF chunk size.");
		}
		var evidenceId = EvidenceId.New();
		// Session and event GUIDs in "N" format, 32 hex digits without hyphens, form two directory
		// levels.
		var sessionDirectory = Path.Combine(request.SessionId.Value.ToString("N"), request.EventId.Value.ToString("N"));
		var safeName = SanitizeFileName(request.FileNameHint);
		var relativePath = Path.Combine(sessionDirectory, safeName + ".wav");
		var finalPath = ResolveRelativePath(relativePath);
		var directory = Path.GetDirectoryName(finalPath)
			?? throw new InvalidOperationException("Evidence output path has no directory.");
		// A fresh GUID suffix keeps concurrent writes of the same final name from colliding on one
		// partial file, which CreateNew would reject.
		var partialPath = finalPath + $".partial-{Guid.NewGuid():N}";
		// Set only after this call has created the partial, so the catch blocks never delete a
		// partial belonging to another writer.
		var partialCreated = false;

		try
		{
			EnsureDirectoryPathExistsAndIsSafe(directory);
			ThrowIfPathIsUnsafe(finalPath, finalPathMustBeDirectory: false);
			await using var stream = CreateValidatedPartialFile(partialPath);
			partialCreated = true;
			// Checked after creation so a cancellation here still goes through the catch that
			// deletes the partial.
			cancellationToken.ThrowIfCancellationRequested();

			// The cast cannot overflow, because dataLength was already bounded by
			// MaximumWaveDataLength.
			var header = CreateWaveHeader(request.Format, checked((uint)dataLength));
			await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
			foreach (var block in request.Blocks)
			{
				await stream.WriteAsync(block.Samples, cancellationToken).ConfigureAwait(false);
			}
			await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
			await stream.DisposeAsync();

			// Hashing what is on disk rather than what was in memory makes the returned length and
			// hash describe the bytes actually persisted.
			var (sha256, byteLength) = await ComputeSha256Async(partialPath, cancellationToken).ConfigureAwait(false);
			ThrowIfPathIsUnsafe(partialPath, finalPathMustBeDirectory: false);
			ThrowIfPathIsUnsafe(finalPath, finalPathMustBeDirectory: false);
			// With overwrite false, an existing file of the same name throws IOException. For
			// example, two writes with the same hint for one event: the second fails and its
			// partial is deleted.
			File.Move(partialPath, finalPath, overwrite: false);
			// The partial no longer exists under its own name after the move, so the catch blocks
			// must not try to delete it.
			partialCreated = false;
			ThrowIfPathIsUnsafe(finalPath, finalPathMustBeDirectory: false);
			var first = request.Blocks[0];
			var last = request.Blocks[^1];
			// The stored relative path always uses '/' separators, whatever the OS; the time span
			// runs from the first block's start to the last block's end.
			return new EvidenceReference(
				evidenceId,
				relativePath.Replace(Path.DirectorySeparatorChar, '/'),
				request.Format,
				byteLength,
				sha256,
				first.StartedAt,
				last.EndedAt);
		}
		catch (EvidencePathRejectedException)
		{
			if (partialCreated)
			{
				TryDeletePartialFile(partialPath);
			}
			throw CreatePathRejectedException();
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			if (partialCreated)
			{
				TryDeletePartialFile(partialPath);
			}
			throw;
		}
		catch (UnauthorizedAccessException)
		{
			if (partialCreated)
			{
				TryDeletePartialFile(partialPath);
			}
			throw CreateWriteFailedException();
		}
		catch (IOException)
		{
			if (partialCreated)
			{
				TryDeletePartialFile(partialPath);
			}
			throw CreateWriteFailedException();
		}
	}

	/// <summary>
	/// Idempotent staging for the journal. It first computes the expected length and hash in memory
	/// and records the partial path for later cleanup. If the final file already exists, it only
	/// verifies it; if the partial exists, it only verifies that. Otherwise it writes the partial
	/// and requires the bytes on disk to match the expected fingerprint. A partial left by a
	/// failure is not deleted here; CleanPendingEventEvidenceAsync removes it through the tracked
	/// path.
	/// </summary>
	public async ValueTask<PreparedEvidence> StageAsync(
		JournaledEvidenceStageRequest request,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		ValidateContinuousBlocks(request.WriteRequest);
		var expectedEvidence = CreateExpectedJournalEvidenceReference(request);
		var partialRelativePath = request.PartialRelativePath;
		// Tracked before any disk work, so a stage that fails partway still leaves its partial
		// discoverable for cleanup.
		TrackPendingPartialPath(request.WriteRequest.SessionId, request.WriteRequest.EventId, partialRelativePath);
		// Throws unless the partial path is exactly the protocol's partial name for the final
		// path.
		var (finalPath, partialPath) = ResolveJournalPathPair(expectedEvidence.RelativePath, partialRelativePath);
		var directory = Path.GetDirectoryName(finalPath)
			?? throw new InvalidOperationException("Evidence output path has no directory.");

		try
		{
			EnsureDirectoryPathExistsAndIsSafe(directory);
			ThrowIfPathIsUnsafe(finalPath, finalPathMustBeDirectory: false);
			ThrowIfPathIsUnsafe(partialPath, finalPathMustBeDirectory: false);
			// Unavailable, or existing as a reparse point or directory, is rejected; only
			// "missing" or "regular file" continue.
			var finalState = GetEntryState(finalPath, out var finalAttributes);
			if (finalState == FileSystemEntryState.Unavailable
				|| finalState == FileSystemEntryState.Existing && (IsReparsePoint(finalAttributes) || IsDirectory(finalAttributes)))
			{
				throw new EvidencePathRejectedException();
			}
			if (finalState == FileSystemEntryState.Existing)
			{
				// The final file exists, so a publish already happened on an earlier run; it must
				// match exactly or an IOException reports a write failure.
				await EnsureExactEvidenceAsync(expectedEvidence, cancellationToken).ConfigureAwait(false);
				return new PreparedEvidence(expectedEvidence, partialRelativePath);
			}
			// Same length and hash as the expected reference, but aimed at the partial path, so
			// VerifyAsync checks the staged file.
			var partialEvidence = CreateEvidenceReferenceAtPath(expectedEvidence, partialRelativePath);
			var partialState = GetEntryState(partialPath, out var partialAttributes);
			if (partialState == FileSystemEntryState.Unavailable
				|| partialState == FileSystemEntryState.Existing && (IsReparsePoint(partialAttributes) || IsDirectory(partialAttributes)))
			{
				throw new EvidencePathRejectedException();
			}
			if (partialState == FileSystemEntryState.Existing)
			{
				await EnsureExactEvidenceAsync(partialEvidence, cancellationToken).ConfigureAwait(false);
				return new PreparedEvidence(expectedEvidence, partialRelativePath);
			}

			var dataLength = request.WriteRequest.Blocks.Sum(static block => (long)block.Samples.Length);
			// CreateNew throws IOException if a partial appears between the state check above and
			// this call, which surfaces as a write failure.
			await using var stream = CreateValidatedPartialFile(partialPath);
			cancellationToken.ThrowIfCancellationRequested();
			var header = CreateWaveHeader(request.WriteRequest.Format, checked((uint)dataLength));
			await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
			foreach (var block in request.WriteRequest.Blocks)
			{
				await stream.WriteAsync(block.Samples, cancellationToken).ConfigureAwait(false);
			}
			await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
			await stream.DisposeAsync();

			var (sha256, byteLength) = await ComputeSha256Async(partialPath, cancellationToken).ConfigureAwait(false);
			var actual = new EvidenceReference(
				expectedEvidence.Id,
				expectedEvidence.RelativePath,
				expectedEvidence.Format,
				byteLength,
				sha256,
				expectedEvidence.StartedAt,
				expectedEvidence.EndedAt);
			// Differs only in length or hash, because every other field is copied from the
			// expected reference; a difference means the disk does not hold the bytes that were
			// hashed in memory.
			if (actual != expectedEvidence)
			{
				throw new IOException("The staged evidence file does not match its deterministic journal fingerprint.");
			}

			return new PreparedEvidence(actual, partialRelativePath);
		}
		catch (EvidencePathRejectedException)
		{
			throw CreatePathRejectedException();
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (UnauthorizedAccessException)
		{
			throw CreateWriteFailedException();
		}
		catch (IOException)
		{
			throw CreateWriteFailedException();
		}
	}

	/// <summary>
	/// Moves a staged partial to its final name. If the final already exists, it only verifies it
	/// and returns, so a repeated publish succeeds. Otherwise the partial must exist as a regular
	/// file and match exactly, is moved without overwrite, and the final file is verified again.
	/// </summary>
	public async ValueTask PublishAsync(
		PreparedEvidence preparedEvidence,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(preparedEvidence);
		var (finalPath, partialPath) = ResolveJournalPathPair(preparedEvidence.Evidence.RelativePath, preparedEvidence.PartialRelativePath);

		try
		{
			ThrowIfPathIsUnsafe(finalPath, finalPathMustBeDirectory: false);
			ThrowIfPathIsUnsafe(partialPath, finalPathMustBeDirectory: false);
			var finalState = GetEntryState(finalPath, out var finalAttributes);
			if (finalState == FileSystemEntryState.Unavailable
				|| finalState == FileSystemEntryState.Existing && (IsReparsePoint(finalAttributes) || IsDirectory(finalAttributes)))
			{
				throw new EvidencePathRejectedException();
			}
			if (finalState == FileSystemEntryState.Existing)
			{
				await EnsureExactEvidenceAsync(preparedEvidence.Evidence, cancellationToken).ConfigureAwait(false);
				return;
			}
			// A missing partial here, with no final file, means nothing was staged, so it is
			// reported as an IOException and becomes a write failure.
			if (GetEntryState(partialPath, out var partialAttributes) != FileSystemEntryState.Existing
				|| IsReparsePoint(partialAttributes)
				|| IsDirectory(partialAttributes))
			{
				throw new IOException("The deterministic staged evidence file is unavailable for publication.");
			}

			var partialEvidence = CreateEvidenceReferenceAtPath(preparedEvidence.Evidence, preparedEvidence.PartialRelativePath);
			await EnsureExactEvidenceAsync(partialEvidence, cancellationToken).ConfigureAwait(false);
			ThrowIfPathIsUnsafe(partialPath, finalPathMustBeDirectory: false);
			ThrowIfPathIsUnsafe(finalPath, finalPathMustBeDirectory: false);
			// With overwrite false, a final file created between the check and the move throws
			// IOException instead of being replaced.
			File.Move(partialPath, finalPath, overwrite: false);
			await EnsureExactEvidenceAsync(preparedEvidence.Evidence, cancellationToken).ConfigureAwait(false);
		}
		catch (EvidencePathRejectedException)
		{
			throw CreatePathRejectedException();
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (UnauthorizedAccessException)
		{
			throw CreateWriteFailedException();
		}
		catch (IOException)
		{
			throw CreateWriteFailedException();
		}
	}

	/// <summary>
	/// Classifies a journal segment's final file without throwing on filesystem problems. An
	/// unresolvable path maps to Unsafe, absence to Missing, and a reparse point or directory to
	/// Unsafe. Without prepared material, existence alone gives PublishedUnverifiable; otherwise
	/// the VerifyAsync result is mapped. Only caller cancellation escapes as an exception.
	/// </summary>
	public async ValueTask<JournalEvidenceProbe> ProbeAsync(
		EvidenceJournalSegment segment,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(segment);
		cancellationToken.ThrowIfCancellationRequested();
		if (!TryResolveRelativePath(segment.RelativePath, out var finalPath))
		{
			return new JournalEvidenceProbe(JournalEvidenceProbeStatus.Unsafe);
		}

		try
		{
			var finalState = GetEntryState(finalPath, out var attributes);
			if (finalState == FileSystemEntryState.Missing)
			{
				return new JournalEvidenceProbe(JournalEvidenceProbeStatus.Missing);
			}
			if (finalState != FileSystemEntryState.Existing || IsReparsePoint(attributes) || IsDirectory(attributes))
			{
				return new JournalEvidenceProbe(JournalEvidenceProbeStatus.Unsafe);
			}
			// A segment without prepared material has no length or hash to compare, so existence
			// is all that can be reported.
			if (!segment.HasPreparedMaterial)
			{
				return new JournalEvidenceProbe(JournalEvidenceProbeStatus.PublishedUnverifiable);
			}

			var evidence = segment.ToPreparedEvidenceReference();
			var verification = await VerifyAsync(evidence, cancellationToken).ConfigureAwait(false);
			return verification.Failure switch
			{
				EvidenceVerificationFailure.None => new JournalEvidenceProbe(JournalEvidenceProbeStatus.PublishedAndVerified, evidence),
				EvidenceVerificationFailure.FileMissing => new JournalEvidenceProbe(JournalEvidenceProbeStatus.Missing),
				EvidenceVerificationFailure.LengthMismatch or EvidenceVerificationFailure.HashMismatch
					=> new JournalEvidenceProbe(JournalEvidenceProbeStatus.Mismatch),
				EvidenceVerificationFailure.PathOutsideRoot => new JournalEvidenceProbe(JournalEvidenceProbeStatus.Unsafe),
				EvidenceVerificationFailure.ReadFailed => new JournalEvidenceProbe(JournalEvidenceProbeStatus.ReadFailed),
				_ => new JournalEvidenceProbe(JournalEvidenceProbeStatus.ReadFailed)
			};
		}
		catch (EvidencePathRejectedException)
		{
			return new JournalEvidenceProbe(JournalEvidenceProbeStatus.Unsafe);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (UnauthorizedAccessException)
		{
			return new JournalEvidenceProbe(JournalEvidenceProbeStatus.ReadFailed);
		}
		catch (IOException)
		{
			return new JournalEvidenceProbe(JournalEvidenceProbeStatus.ReadFailed);
		}
	}

	/// <summary>
	/// Opens synchronously and wraps the stream in a completed ValueTask. The caller owns the
	/// returned stream and must dispose it. Path resolution runs before the try, so its rejection
	/// is already an InvalidOperationException.
	/// </summary>
	public ValueTask<Stream> OpenReadAsync(
		EvidenceReference evidence,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(evidence);
		cancellationToken.ThrowIfCancellationRequested();
		var filePath = ResolveRelativePath(evidence.RelativePath);
		try
		{
			return ValueTask.FromResult<Stream>(OpenValidatedReadStream(filePath));
		}
		catch (EvidencePathRejectedException)
		{
			throw CreatePathRejectedException();
		}
		catch (UnauthorizedAccessException)
		{
			throw CreateOpenFailedException();
		}
		catch (IOException)
		{
			throw CreateOpenFailedException();
		}
	}

	/// <summary>
	/// Checks the cheap length first and hashes only when it matches. It re-checks the path chain
	/// after reading, then compares the expected hex hash with the computed one in constant time.
	/// Filesystem problems become failure codes rather than exceptions; only caller cancellation is
	/// rethrown.
	/// </summary>
	public async ValueTask<EvidenceVerificationResult> VerifyAsync(
		EvidenceReference evidence,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(evidence);
		cancellationToken.ThrowIfCancellationRequested();
		if (!TryResolveRelativePath(evidence.RelativePath, out var filePath))
		{
			return new EvidenceVerificationResult(EvidenceVerificationFailure.PathOutsideRoot);
		}
		try
		{
			await using var stream = OpenValidatedReadStream(filePath);
			var actualByteLength = stream.Length;
			if (actualByteLength != evidence.ByteLength)
			{
				return new EvidenceVerificationResult(EvidenceVerificationFailure.LengthMismatch, actualByteLength);
			}

			var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
			// A component that became a reparse point while the file was being hashed makes the
			// result PathOutsideRoot even if the bytes matched.
			if (!TryValidateExistingPathChain(filePath, finalPathMustBeDirectory: false))
			{
				return new EvidenceVerificationResult(EvidenceVerificationFailure.PathOutsideRoot);
			}

			var sha256 = Convert.ToHexString(hash);
			var expectedMatches = CryptographicOperations.FixedTimeEquals(
				Convert.FromHexString(evidence.Sha256),
				hash);
			return expectedMatches
				? new EvidenceVerificationResult(EvidenceVerificationFailure.None, actualByteLength, sha256)
				: new EvidenceVerificationResult(EvidenceVerificationFailure.HashMismatch, actualByteLength, sha256);
		}
		catch (EvidencePathRejectedException)
		{
			return new EvidenceVerificationResult(EvidenceVerificationFailure.PathOutsideRoot);
		}
		catch (FileNotFoundException)
		{
			return new EvidenceVerificationResult(EvidenceVerificationFailure.FileMissing);
		}
		catch (DirectoryNotFoundException)
		{
			return new EvidenceVerificationResult(EvidenceVerificationFailure.FileMissing);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (UnauthorizedAccessException)
		{
			return new EvidenceVerificationResult(EvidenceVerificationFailure.ReadFailed);
		}
		catch (IOException)
		{
			return new EvidenceVerificationResult(EvidenceVerificationFailure.ReadFailed);
		}
	}

	/// <summary>
	/// A missing file counts as deleted, because DeleteValidatedEvidenceFile returns quietly for
	/// it; a reparse point or directory at the path is rejected.
	/// </summary>
	public ValueTask DeleteAsync(EvidenceReference evidence, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(evidence);
		cancellationToken.ThrowIfCancellationRequested();
		if (!TryResolveRelativePath(evidence.RelativePath, out var filePath))
		{
			throw CreatePathRejectedException();
		}

		try
		{
			DeleteValidatedEvidenceFile(filePath);
			return ValueTask.CompletedTask;
		}
		catch (EvidencePathRejectedException)
		{
			throw CreatePathRejectedException();
		}
		catch (UnauthorizedAccessException)
		{
			throw CreateDeleteFailedException();
		}
		catch (IOException)
		{
			throw CreateDeleteFailedException();
		}
	}

	/// <summary>
	/// First deletes every partial path StageAsync tracked for this event, then forgets them. It
	/// then deletes any top-level file in the event directory whose name looks like a partial. For
	/// example, "clip.wav.partial" and "clip.wav.partial-3f2a" are removed and "clip.wav" is kept.
	/// A missing event directory ends the cleanup successfully.
	/// </summary>
	public ValueTask CleanPendingEventEvidenceAsync(
		MonitoringSessionId sessionId,
		NoiseEventId eventId,
		CancellationToken cancellationToken = default)
	{
		if (sessionId.Value == Guid.Empty)
		{
			throw new ArgumentException("A pending-evidence cleanup requires a non-empty session ID.", nameof(sessionId));
		}
		if (eventId.Value == Guid.Empty)
		{
			throw new ArgumentException("A pending-evidence cleanup requires a non-empty event ID.", nameof(eventId));
		}
		cancellationToken.ThrowIfCancellationRequested();
		var trackedPartialPaths = GetTrackedPendingPartialPaths(sessionId, eventId);

		try
		{
			foreach (var relativePath in trackedPartialPaths)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (!TryResolveRelativePath(relativePath, out var trackedPartialPath))
				{
					throw new EvidencePathRejectedException();
				}
				DeleteValidatedEvidenceFile(trackedPartialPath);
			}
			// Forgotten only after every tracked delete succeeded, so an exception leaves the
			// entries for a later retry.
			ForgetTrackedPendingPartialPaths(sessionId, eventId);
			var relativeDirectory = Path.Combine(sessionId.Value.ToString("N"), eventId.Value.ToString("N"));
			// Resolved through TryResolveRelativePath, so a legacy-layout event directory may come
			// from the legacy root.
			if (!TryResolveRelativePath(relativeDirectory, out var eventDirectory))
			{
				throw CreatePathRejectedException();
			}
			var state = GetEntryState(eventDirectory, out var attributes);
			if (state == FileSystemEntryState.Missing)
			{
				return ValueTask.CompletedTask;
			}
			if (state != FileSystemEntryState.Existing || IsReparsePoint(attributes) || !IsDirectory(attributes))
			{
				throw new EvidencePathRejectedException();
			}
			ThrowIfPathIsUnsafe(eventDirectory, finalPathMustBeDirectory: true);
			// TopDirectoryOnly: nested directories under the event directory are not searched.
			foreach (var filePath in Directory.EnumerateFiles(eventDirectory, "*", SearchOption.TopDirectoryOnly))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var fileName = Path.GetFileName(filePath);
				if (IsPendingPartialLeaf(fileName))
				{
					DeleteValidatedEvidenceFile(filePath);
				}
			}
			return ValueTask.CompletedTask;
		}
		catch (EvidencePathRejectedException)
		{
			throw CreatePathRejectedException();
		}
		catch (UnauthorizedAccessException)
		{
			throw CreateDeleteFailedException();
		}
		catch (IOException)
		{
			throw CreateDeleteFailedException();
		}
	}

	/// <summary>
	/// Hashes the same header and sample bytes that StageAsync writes, so the expected length and
	/// hash are known before touching disk. Length is 44 + data: two 1000-byte blocks give 2044
	/// bytes. Identity, path, format and times come from the journal segment.
	/// </summary>
	private static EvidenceReference CreateExpectedJournalEvidenceReference(JournaledEvidenceStageRequest request)
	{
		var dataLength = request.WriteRequest.Blocks.Sum(static block => (long)block.Samples.Length);
		if (dataLength > MaximumWaveDataLength)
		{
			throw new ArgumentOutOfRangeException(
				nameof(request),
				"A RIFF/WAVE evidence segment cannot exceed the maximum RIFF chunk size.");
		}
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		hash.AppendData(CreateWaveHeader(request.WriteRequest.Format, checked((uint)dataLength)));
		foreach (var block in request.WriteRequest.Blocks)
		{
			hash.AppendData(block.Samples.Span);
		}
		var segment = request.Segment;
		return new EvidenceReference(
			segment.EvidenceId,
			segment.RelativePath,
			segment.Format,
			checked(WaveHeaderLength + dataLength),
			Convert.ToHexString(hash.GetHashAndReset()),
			segment.StartedAt,
			segment.EndedAt);
	}

	/// <summary>
	/// Copies a reference with another relative path, so verification can target the partial file
	/// with the final file's expected length and hash.
	/// </summary>
	private static EvidenceReference CreateEvidenceReferenceAtPath(EvidenceReference evidence, string relativePath)
		=> new(
			evidence.Id,
			relativePath,
			evidence.Format,
			evidence.ByteLength,
			evidence.Sha256,
			evidence.StartedAt,
			evidence.EndedAt);

	/// <summary>
	/// Turns a verification result into an exception: PathOutsideRoot becomes a path rejection, and
	/// any other failure becomes an IOException, which the journal callers report as a write
	/// failure.
	/// </summary>
	private async ValueTask EnsureExactEvidenceAsync(
		EvidenceReference evidence,
		CancellationToken cancellationToken)
	{
		var verification = await VerifyAsync(evidence, cancellationToken).ConfigureAwait(false);
		if (verification.IsValid)
		{
			return;
		}
		if (verification.Failure == EvidenceVerificationFailure.PathOutsideRoot)
		{
			throw new EvidencePathRejectedException();
		}
		throw new IOException($"Evidence verification failed with {verification.Failure}.");
	}

	/// <summary>
	/// Writes the canonical little-endian WAV header. The format tag is 3 for Float32LittleEndian
	/// and 1 otherwise. For 48000 Hz with BytesPerFrame 4 and BytesPerSample 2, the byte rate is
	/// 192000, block align 4 and bits per sample 16. Checked casts throw when a field does not fit
	/// its 16- or 32-bit slot.
	/// </summary>
	private static byte[] CreateWaveHeader(AudioFormat format, uint dataLength)
	{
		var header = new byte[WaveHeaderLength];
		Encoding.ASCII.GetBytes("RIFF").CopyTo(header, 0);
		// The RIFF size counts everything after its own 8-byte chunk header: 1000 data bytes give
		// 1036.
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), checked(dataLength + 36));
		Encoding.ASCII.GetBytes("WAVE").CopyTo(header, 8);
		Encoding.ASCII.GetBytes("fmt ").CopyTo(header, 12);
		// The fmt chunk body is 16 bytes, the size with no extension block.
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 16);
		BinaryPrimitives.WriteUInt16LittleEndian(
			header.AsSpan(20),
			format.SampleFormat == AudioSampleFormat.Float32LittleEndian ? (ushort)3 : (ushort)1);
		BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), checked((ushort)format.Channels));
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), checked((uint)format.SampleRate));
		BinaryPrimitives.WriteUInt32LittleEndian(
			header.AsSpan(28),
			checked((uint)(format.SampleRate * format.BytesPerFrame)));
		BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), checked((ushort)format.BytesPerFrame));
		BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(34), checked((ushort)(format.BytesPerSample * 8)));
		Encoding.ASCII.GetBytes("data").CopyTo(header, 36);
		BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), dataLength);
		return header;
	}

	/// <summary>
	/// Takes the length from the open stream before hashing, then re-checks the path chain so the
	/// hash is not reported if a component changed while reading.
	/// </summary>
	private async Task<(string Sha256, long ByteLength)> ComputeSha256Async(
		string path,
		CancellationToken cancellationToken)
	{
		await using var stream = OpenValidatedReadStream(path);
		var byteLength = stream.Length;
		var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
		ThrowIfPathIsUnsafe(path, finalPathMustBeDirectory: false);
		return (Convert.ToHexString(hash), byteLength);
	}

	/// <summary>
	/// Checks before opening and again after, because the open itself follows the path. CreateNew
	/// fails if the file exists, FileShare.None keeps other handles out while writing, and
	/// WriteThrough asks the OS not to cache the writes.
	/// </summary>
	private FileStream CreateValidatedPartialFile(string path)
	{
		ThrowIfPathIsUnsafe(path, finalPathMustBeDirectory: false);
		var stream = new FileStream(
			path,
			FileMode.CreateNew,
			FileAccess.Write,
			FileShare.None,
			bufferSize: 65536,
			FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous);
		try
		{
			ThrowIfPathIsUnsafe(path, finalPathMustBeDirectory: false);
			return stream;
		}
		catch (EvidencePathRejectedException)
		{
			stream.Dispose();
			throw;
		}
	}

	/// <summary>
	/// FileShare.Read lets other readers in but blocks writers while the stream is open; the caller
	/// owns and disposes the stream.
	/// </summary>
	private FileStream OpenValidatedReadStream(string path)
	{
		ThrowIfPathIsUnsafe(path, finalPathMustBeDirectory: false);
		var stream = new FileStream(
			path,
			FileMode.Open,
			FileAccess.Read,
			FileShare.Read,
			bufferSize: 65536,
			FileOptions.SequentialScan | FileOptions.Asynchronous);
		try
		{
			ThrowIfPathIsUnsafe(path, finalPathMustBeDirectory: false);
			return stream;
		}
		catch (EvidencePathRejectedException)
		{
			stream.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Missing is a no-op, and a reparse point, directory or unreadable entry is rejected. The
	/// chain is checked again after deletion so a component swapped during the call still reports a
	/// rejection.
	/// </summary>
	private void DeleteValidatedEvidenceFile(string path)
	{
		ThrowIfPathIsUnsafe(path, finalPathMustBeDirectory: false);
		var state = GetEntryState(path, out var attributes);
		if (state == FileSystemEntryState.Unavailable
			|| state == FileSystemEntryState.Existing && (IsReparsePoint(attributes) || IsDirectory(attributes)))
		{
			throw new EvidencePathRejectedException();
		}
		if (state == FileSystemEntryState.Missing)
		{
			return;
		}
		File.Delete(path);
		ThrowIfPathIsUnsafe(path, finalPathMustBeDirectory: false);
	}

	/// <summary>
	/// Walks from the volume root downward. Each existing component must be a real directory; each
	/// missing one is created and then re-inspected. For example, with /data/ev present,
	/// /data/ev/s/e creates s and then e. Any failure becomes a path rejection.
	/// </summary>
	private void EnsureDirectoryPathExistsAndIsSafe(string directoryPath)
	{
		if (!TryGetPathComponents(directoryPath, out var components))
		{
			throw new EvidencePathRejectedException();
		}

		foreach (var component in components)
		{
			var state = GetEntryState(component, out var attributes);
			if (state == FileSystemEntryState.Unavailable)
			{
				throw new EvidencePathRejectedException();
			}
			if (state == FileSystemEntryState.Existing)
			{
				if (IsReparsePoint(attributes) || !IsDirectory(attributes))
				{
					throw new EvidencePathRejectedException();
				}
				continue;
			}

			try
			{
				Directory.CreateDirectory(component);
			}
			catch (ArgumentException)
			{
				throw new EvidencePathRejectedException();
			}
			catch (NotSupportedException)
			{
				throw new EvidencePathRejectedException();
			}
			catch (UnauthorizedAccessException)
			{
				throw new EvidencePathRejectedException();
			}
			catch (IOException)
			{
				throw new EvidencePathRejectedException();
			}
			if (GetEntryState(component, out attributes) != FileSystemEntryState.Existing
				|| IsReparsePoint(attributes)
				|| !IsDirectory(attributes))
			{
				throw new EvidencePathRejectedException();
			}
		}
	}

	private void ThrowIfPathIsUnsafe(string path, bool finalPathMustBeDirectory)
	{
		if (!TryValidateExistingPathChain(path, finalPathMustBeDirectory))
		{
			throw new EvidencePathRejectedException();
		}
	}

	/// <summary>
	/// Missing components are skipped, so a path whose tail does not exist yet passes. Every
	/// existing component must not be a reparse point, and all but the last must be directories.
	/// For example, /data/ev/a.wav fails if /data/ev is a link, or if a.wav is a directory while
	/// the flag is set.
	/// </summary>
	private bool TryValidateExistingPathChain(string fullPath, bool finalPathMustBeDirectory)
	{
		if (!TryGetPathComponents(fullPath, out var components))
		{
			return false;
		}

		for (var index = 0; index < components.Count; index++)
		{
			var state = GetEntryState(components[index], out var attributes);
			if (state == FileSystemEntryState.Unavailable)
			{
				return false;
			}
			if (state == FileSystemEntryState.Missing)
			{
				continue;
			}
			if (IsReparsePoint(attributes))
			{
				return false;
			}
			if ((index < components.Count - 1 || finalPathMustBeDirectory) && !IsDirectory(attributes))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Three-way result: not-found exceptions mean Missing; any other attribute failure means
	/// Unavailable, which callers treat as a rejection rather than as absence.
	/// </summary>
	private FileSystemEntryState GetEntryState(string path, out FileAttributes attributes)
	{
		try
		{
			attributes = _getAttributes(path);
			return FileSystemEntryState.Existing;
		}
		catch (FileNotFoundException)
		{
			attributes = default;
			return FileSystemEntryState.Missing;
		}
		catch (DirectoryNotFoundException)
		{
			attributes = default;
			return FileSystemEntryState.Missing;
		}
		catch (ArgumentException)
		{
			attributes = default;
			return FileSystemEntryState.Unavailable;
		}
		catch (NotSupportedException)
		{
			attributes = default;
			return FileSystemEntryState.Unavailable;
		}
		catch (UnauthorizedAccessException)
		{
			attributes = default;
			return FileSystemEntryState.Unavailable;
		}
		catch (IOException)
		{
			attributes = default;
			return FileSystemEntryState.Unavailable;
		}
	}

	/// <summary>
	/// Builds the cumulative prefixes from the volume root, so "/data/ev/a.wav" gives "/", "/data",
	/// "/data/ev" and "/data/ev/a.wav". A path with no root, a "." or ".." segment, or an invalid
	/// or too long path gives false.
	/// </summary>
	private static bool TryGetPathComponents(
		string fullPath,
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IReadOnlyList<string>? components)
	{
		components = null;
		try
		{
			var rootDirectory = Path.GetPathRoot(fullPath);
			if (string.IsNullOrEmpty(rootDirectory))
			{
				return false;
			}

			var relativePath = Path.GetRelativePath(rootDirectory, fullPath);
			List<string> list = [rootDirectory];
			// The path is the volume root itself, so the list holds only that root.
			if (string.Equals(relativePath, ".", StringComparison.Ordinal))
			{
				components = list;
				return true;
			}

			var current = rootDirectory;
			foreach (var segment in relativePath.Split(
				[Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
				StringSplitOptions.RemoveEmptyEntries))
			{
				if (segment is "." or "..")
				{
					return false;
				}
				current = Path.Combine(current, segment);
				list.Add(current);
			}
			components = list;
			return true;
		}
		catch (ArgumentException)
		{
			return false;
		}
		catch (NotSupportedException)
		{
			return false;
		}
		catch (PathTooLongException)
		{
			return false;
		}
	}

	private static bool IsReparsePoint(FileAttributes attributes)
		=> (attributes & FileAttributes.ReparsePoint) != 0;

	private static bool IsDirectory(FileAttributes attributes)
		=> (attributes & FileAttributes.Directory) != 0;

	/// <summary>
	/// GetFullPath resolves a relative root against the process's current directory, so the store's
	/// root is fixed at construction.
	/// </summary>
	private static string NormalizeRootDirectory(string rootDirectory)
	{
		try
		{
			return Path.GetFullPath(rootDirectory);
		}
		catch (ArgumentException)
		{
			throw new ArgumentException("Evidence root is invalid.", nameof(rootDirectory));
		}
		catch (NotSupportedException)
		{
			throw new ArgumentException("Evidence root is invalid.", nameof(rootDirectory));
		}
		catch (PathTooLongException)
		{
			throw new ArgumentException("Evidence root is invalid.", nameof(rootDirectory));
		}
	}

	/// <summary>
	/// Each block must start exactly where the previous one ended; an empty or single-block request
	/// passes.
	/// </summary>
	private static void ValidateContinuousBlocks(EvidenceWriteRequest request)
	{
		AudioBlock? previous = null;
		foreach (var block in request.Blocks)
		{
			if (previous is not null && block.StartedAt != previous.EndedAt)
			{
				throw new ArgumentException(
					"Evidence blocks must be exactly continuous; input gaps require a new evidence segment.",
					nameof(request));
			}
			previous = block;
		}
	}

	/// <summary>
	/// Keeps only the last path segment, drops the extension, replaces invalid characters with '_',
	/// removes control characters and keeps 64 characters. "  ../clips/Door Slam?.mp3 " becomes
	/// "Door Slam_". ".hidden" keeps its leading dot until the final trim gives "hidden". An empty
	/// result becomes "event".
	/// </summary>
	private static string SanitizeFileName(string value)
	{
		var trimmed = value.Trim().Replace('\\', '/');
		var lastSeparator = trimmed.LastIndexOf('/');
		if (lastSeparator >= 0)
		{
			trimmed = trimmed[(lastSeparator + 1)..];
		}

		var extensionStart = trimmed.LastIndexOf('.');
		if (extensionStart > 0)
		{
			trimmed = trimmed[..extensionStart];
		}

		var invalidCharacters = Path.GetInvalidFileNameChars();
		var safe = new string(
			trimmed
				.Select(character => IsUnsafeFileNameCharacter(character, invalidCharacters) ? '_' : character)
				.Where(static character => !char.IsControl(character))
				.Take(64)
				.ToArray());

		// Leading and trailing spaces and dots are trimmed after truncation, so the name cannot
		// end with a dot or a space.
		safe = safe.Trim(' ', '.');
		return string.IsNullOrWhiteSpace(safe) ? "event" : safe;
	}

	private string ResolveRelativePath(string relativePath)
	{
		if (!TryResolveRelativePath(relativePath, out var fullPath))
		{
			throw CreatePathRejectedException();
		}
		return fullPath;
	}

	/// <summary>
	/// Always validates the path under the current root first. The legacy root is consulted only
	/// when it is configured and the path is in legacy session/event layout but not current layout.
	/// In that case the existing current file wins, then an existing legacy file, and if both are
	/// missing the current path is returned so new files land under the current root. An unreadable
	/// entry under either root gives false.
	/// </summary>
	private bool TryResolveRelativePath(string relativePath, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? fullPath)
	{
		fullPath = null;
		if (!TryResolveRelativePathUnderRoot(relativePath, _rootDirectory, _rootPrefix, out var currentPath))
		{
			return false;
		}
		if (_legacyRootDirectory is null
			|| _legacyRootPrefix is null
			|| EvidenceJournalProtocol.IsCurrentLayoutRelativePath(relativePath)
			|| !EvidenceJournalProtocol.IsLegacySessionEventRelativePath(relativePath))
		{
			fullPath = currentPath;
			return true;
		}

		var currentState = GetEntryState(currentPath, out _);
		if (currentState == FileSystemEntryState.Unavailable)
		{
			return false;
		}
		if (currentState == FileSystemEntryState.Existing)
		{
			fullPath = currentPath;
			return true;
		}
		if (!TryResolveRelativePathUnderRoot(relativePath, _legacyRootDirectory, _legacyRootPrefix, out var legacyPath))
		{
			return false;
		}
		var legacyState = GetEntryState(legacyPath, out _);
		if (legacyState == FileSystemEntryState.Unavailable)
		{
			return false;
		}
		fullPath = legacyState == FileSystemEntryState.Existing ? legacyPath : currentPath;
		return true;
	}

	/// <summary>
	/// Requires the partial path to be exactly the protocol's name for the final path, compared
	/// ordinally. For legacy-layout paths it returns the current pair if either file exists there,
	/// and otherwise the legacy pair, even when the legacy root holds neither file.
	/// </summary>
	private (string FinalPath, string PartialPath) ResolveJournalPathPair(
		string finalRelativePath,
		string partialRelativePath)
	{
		var expectedPartialRelativePath = EvidenceJournalProtocol.CreatePartialRelativePath(finalRelativePath);
		if (!string.Equals(partialRelativePath, expectedPartialRelativePath, StringComparison.Ordinal))
		{
			throw CreatePathRejectedException();
		}
		if (!TryResolveRelativePathUnderRoot(finalRelativePath, _rootDirectory, _rootPrefix, out var currentFinalPath)
			|| !TryResolveRelativePathUnderRoot(partialRelativePath, _rootDirectory, _rootPrefix, out var currentPartialPath))
		{
			throw CreatePathRejectedException();
		}
		if (_legacyRootDirectory is null
			|| _legacyRootPrefix is null
			|| EvidenceJournalProtocol.IsCurrentLayoutRelativePath(finalRelativePath)
			|| !EvidenceJournalProtocol.IsLegacySessionEventRelativePath(finalRelativePath))
		{
			return (currentFinalPath, currentPartialPath);
		}

		if (!TryGetPairPresence(currentFinalPath, currentPartialPath, out var currentPairPresent))
		{
			throw CreatePathRejectedException();
		}
		if (!TryResolveRelativePathUnderRoot(finalRelativePath, _legacyRootDirectory, _legacyRootPrefix, out var legacyFinalPath)
			|| !TryResolveRelativePathUnderRoot(partialRelativePath, _legacyRootDirectory, _legacyRootPrefix, out var legacyPartialPath)
			|| !TryGetPairPresence(legacyFinalPath, legacyPartialPath, out var legacyPairPresent))
		{
			throw CreatePathRejectedException();
		}
		return currentPairPresent ? (currentFinalPath, currentPartialPath) : (legacyFinalPath, legacyPartialPath);
	}

	/// <summary>
	/// False on a reserved path or an existing final or partial file, which sends CreatePlan to the
	/// next attempt; an unresolvable or unreadable path throws. Only the current root is checked.
	/// </summary>
	private bool AreCurrentPlanPathsAvailable(EvidenceJournal plan)
	{
		foreach (var segment in plan.Segments)
		{
			if (_reservedCurrentRelativePaths.Contains(segment.RelativePath))
			{
				return false;
			}
			if (!TryResolveRelativePathUnderRoot(
					segment.RelativePath,
					_rootDirectory,
					_rootPrefix,
					out var finalPath)
				|| !TryResolveRelativePathUnderRoot(
					EvidenceJournalProtocol.CreatePartialRelativePath(segment.RelativePath),
					_rootDirectory,
					_rootPrefix,
					out var partialPath))
			{
				throw CreatePathRejectedException();
			}
			var finalState = GetEntryState(finalPath, out _);
			var partialState = GetEntryState(partialPath, out _);
			if (finalState == FileSystemEntryState.Unavailable || partialState == FileSystemEntryState.Unavailable)
			{
				throw CreatePathRejectedException();
			}
			if (finalState == FileSystemEntryState.Existing || partialState == FileSystemEntryState.Existing)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Each event's set uses the platform path comparer, so re-staging the same partial path adds
	/// no duplicate.
	/// </summary>
	private void TrackPendingPartialPath(
		MonitoringSessionId sessionId,
		NoiseEventId eventId,
		string partialRelativePath)
	{
		lock (_journalPlanLock)
		{
			var key = (sessionId, eventId);
			if (!_pendingPartialPathsByEvent.TryGetValue(key, out var paths))
			{
				paths = new HashSet<string>(OperatingSystem.IsWindows()
					? StringComparer.OrdinalIgnoreCase
					: StringComparer.Ordinal);
				_pendingPartialPathsByEvent.Add(key, paths);
			}
			_ = paths.Add(partialRelativePath);
		}
	}

	/// <summary>
	/// Returns a copy so the caller can delete files outside the lock.
	/// </summary>
	private string[] GetTrackedPendingPartialPaths(MonitoringSessionId sessionId, NoiseEventId eventId)
	{
		lock (_journalPlanLock)
		{
			return _pendingPartialPathsByEvent.TryGetValue((sessionId, eventId), out var paths)
				? paths.ToArray()
				: [];
		}
	}

	private void ForgetTrackedPendingPartialPaths(MonitoringSessionId sessionId, NoiseEventId eventId)
	{
		lock (_journalPlanLock)
		{
			_ = _pendingPartialPathsByEvent.Remove((sessionId, eventId));
		}
	}

	/// <summary>
	/// Present means the final or the partial exists; false means either entry could not be
	/// inspected.
	/// </summary>
	private bool TryGetPairPresence(string finalPath, string partialPath, out bool pairPresent)
	{
		pairPresent = false;
		var finalState = GetEntryState(finalPath, out _);
		var partialState = GetEntryState(partialPath, out _);
		if (finalState == FileSystemEntryState.Unavailable || partialState == FileSystemEntryState.Unavailable)
		{
			return false;
		}
		pairPresent = finalState == FileSystemEntryState.Existing || partialState == FileSystemEntryState.Existing;
		return true;
	}

	/// <summary>
	/// Converts both separator styles to the platform one, rejects rooted input, and lets
	/// GetFullPath collapse the combined path. The result must lie strictly inside the root and
	/// pass the chain check. With root /data/ev, "a/../../etc/x" becomes /data/etc/x and fails the
	/// prefix test; "." resolves to the root itself and is rejected.
	/// </summary>
	private bool TryResolveRelativePathUnderRoot(
		string relativePath,
		string rootDirectory,
		string rootPrefix,
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? fullPath)
	{
		fullPath = null;
		if (string.IsNullOrWhiteSpace(relativePath))
		{
			return false;
		}

		try
		{
			var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
			if (Path.IsPathRooted(normalized))
			{
				return false;
			}

			var candidate = Path.GetFullPath(Path.Combine(rootDirectory, normalized));
			if (string.Equals(candidate, rootDirectory, PathComparison)
				|| !candidate.StartsWith(rootPrefix, PathComparison)
				|| !TryValidateExistingPathChain(candidate, finalPathMustBeDirectory: false))
			{
				return false;
			}
			fullPath = candidate;
			return true;
		}
		catch (ArgumentException)
		{
			return false;
		}
		catch (NotSupportedException)
		{
			return false;
		}
		catch (PathTooLongException)
		{
			return false;
		}
	}

	/// <summary>
	/// Skips deletion if the chain no longer validates.
	/// </summary>
	private void TryDeletePartialFile(string partialPath)
	{
		if (!TryValidateExistingPathChain(partialPath, finalPathMustBeDirectory: false))
		{
			return;
		}

		try
		{
			File.Delete(partialPath);
		}
		catch (UnauthorizedAccessException)
		{
			// The original failure remains the actionable error. Cleanup is best-effort.
		}
		catch (IOException)
		{
			// The original failure remains the actionable error. Cleanup is best-effort.
		}
	}

	/// <summary>
	/// Public failures surface as InvalidOperationException with fixed messages that carry no path.
	/// </summary>
	private static InvalidOperationException CreatePathRejectedException()
		=> new("Evidence path cannot be safely accessed.");

	private static InvalidOperationException CreateWriteFailedException()
		=> new("Evidence file cannot be safely written.");

	private static InvalidOperationException CreateOpenFailedException()
		=> new("Evidence file cannot be opened.");

	private static InvalidOperationException CreateDeleteFailedException()
		=> new("Evidence file cannot be safely deleted.");

	/// <summary>
	/// The explicit list adds characters that Windows forbids to platforms whose invalid-character
	/// list is shorter.
	/// </summary>
	private static bool IsUnsafeFileNameCharacter(char character, char[] invalidCharacters)
		=> invalidCharacters.Contains(character) || character is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|';

	/// <summary>
	/// Matches names ending in ".partial" and names containing ".partial-", the form WriteAsync
	/// uses, ignoring case.
	/// </summary>
	private static bool IsPendingPartialLeaf(string fileName)
		=> fileName.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)
			|| fileName.Contains(".partial-", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Internal marker; public methods catch it and translate it into a rejection exception or a
	/// failure status.
	/// </summary>
	private sealed class EvidencePathRejectedException : Exception;

	/// <summary>
	/// Missing means the entry is absent; Unavailable means its state could not be determined and
	/// is treated as a rejection.
	/// </summary>
	private enum FileSystemEntryState
	{
		Missing,
		Existing,
		Unavailable
	}
}
