/*
 * Evidence storage port: writing a request yields a reference, and that reference later opens a
 * readable stream.
 */
namespace ValdeNo.Core.Ports;

using System.IO;
using ValdeNo.Core.Monitoring;

public interface IEvidenceStore
{
    ValueTask<EvidenceReference> WriteAsync(EvidenceWriteRequest request, CancellationToken cancellationToken = default);

    ValueTask<Stream> OpenReadAsync(EvidenceReference evidence, CancellationToken cancellationToken = default);
}
