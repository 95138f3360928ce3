/*
 * An archive file on disk, mapped read-only into memory so any range can be read without seeking
 * a shared stream. The file stays open (and on Windows cannot be overwritten) until disposed.
 */
using System.IO.MemoryMappedFiles;

namespace GtaAssistant.Rpf;

public sealed unsafe class MappedFileDataSource : IRpfDataSource
{
    private readonly MemoryMappedFile? _map;
    private readonly MemoryMappedViewAccessor? _view;
    private readonly byte* _start;
    private bool _disposed;

    public MappedFileDataSource(string path)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        Length = file.Length;
        if (Length == 0)
        {
            // An empty file cannot be mapped; it has nothing to read either.
            file.Dispose();
            return;
        }

        try
        {
            _map = MemoryMappedFile.CreateFromFile(file, null, 0, MemoryMappedFileAccess.Read, null, HandleInheritability.None, leaveOpen: false);
            _view = _map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            byte* pointer = null;
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            _start = pointer + _view.PointerOffset;
        }
        catch
        {
            _view?.Dispose();
            _map?.Dispose();
            file.Dispose();
            throw;
        }
    }

    public long Length { get; }

    public void Read(long offset, Span<byte> destination)
    {
        // The view is unmapped once disposed; reading it then would touch freed memory.
        if (_disposed)
            throw new ObjectDisposedException(nameof(MappedFileDataSource));

        if (offset < 0 || offset + destination.Length > Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"Bytes 0x{offset:X}..0x{offset + destination.Length:X} lie outside the 0x{Length:X}-byte file.");

        new ReadOnlySpan<byte>(_start + offset, destination.Length).CopyTo(destination);
    }

    public void Dispose()
    {
        // An archive may be disposed twice (e.g. released to a builder, then by its own using).
        if (_view is null || _disposed)
            return;

        _disposed = true;
        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _map!.Dispose();
    }
}
