/*
 * An archive held in memory, e.g. a nested archive that had to be inflated first.
 */
namespace GtaAssistant.Rpf;

public sealed class MemoryDataSource : IRpfDataSource
{
    private readonly ReadOnlyMemory<byte> _data;

    public MemoryDataSource(ReadOnlyMemory<byte> data) => _data = data;

    public long Length => _data.Length;

    public void Read(long offset, Span<byte> destination)
        => _data.Span.Slice(checked((int)offset), destination.Length).CopyTo(destination);

    public void Dispose()
    {
    }
}
