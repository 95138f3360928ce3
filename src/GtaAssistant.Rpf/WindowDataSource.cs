/*
 * A range of another source seen as a source of its own: a nested archive stored uncompressed
 * inside its parent. Disposing the window leaves the parent open; the parent archive owns it.
 */
namespace GtaAssistant.Rpf;

public sealed class WindowDataSource : IRpfDataSource
{
    private readonly IRpfDataSource _parent;
    private readonly long _offset;

    public WindowDataSource(IRpfDataSource parent, long offset, long length)
    {
        _parent = parent;
        _offset = offset;
        Length = length;
    }

    public long Length { get; }

    public void Read(long offset, Span<byte> destination)
    {
        if (offset < 0 || offset + destination.Length > Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"Bytes 0x{offset:X}..0x{offset + destination.Length:X} lie outside the 0x{Length:X}-byte window.");

        _parent.Read(_offset + offset, destination);
    }

    public void Dispose()
    {
    }
}
