/*
 * Read-only, seekable stream over one payload's bytes in an archive source, so a payload can be
 * copied or inflated without reading it into one buffer.
 */
namespace GtaAssistant.Rpf;

public sealed class RpfRegionStream : Stream
{
    private readonly IRpfDataSource _source;
    private readonly long _offset;
    private readonly long _length;
    private long _position;

    public RpfRegionStream(IRpfDataSource source, long offset, long length)
    {
        _source = source;
        _offset = offset;
        _length = length;
    }

    public override bool CanRead => true;

    public override bool CanSeek => true;

    public override bool CanWrite => false;

    public override long Length => _length;

    public override long Position
    {
        get => _position;
        set => _position = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var take = (int)Math.Max(0, Math.Min(count, _length - _position));
        if (take == 0)
            return 0;

        _source.Read(_offset + _position, buffer.AsSpan(offset, take));
        _position += take;
        return take;
    }

    public override long Seek(long offset, SeekOrigin origin)
        => _position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            _ => _length + offset,
        };

    public override void Flush()
    {
    }

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
