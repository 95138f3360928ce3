/*
 * Abstracts an archive's backing bytes as a disposable source of fixed length that fills a span
 * from any offset.
 */
using GtaAssistant.Core;

namespace GtaAssistant.Rpf;

/// <summary>
/// Where an archive's bytes come from: a source of known length read at arbitrary offsets.
/// </summary>
public interface IRpfDataSource : IDisposable
{
    long Length { get; }
    void Read(long offset, Span<byte> destination);
}
