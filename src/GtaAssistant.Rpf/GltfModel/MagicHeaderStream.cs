/*
 * Write-only sink that keeps the first four bytes passed to it and drops everything after; reading
 * and seeking throw.
 */
namespace GltfModel;

/// <summary>Retains the first four bytes written to it — enough to reveal an RSC7 header without buffering the file.</summary>
internal sealed class MagicHeaderStream : Stream
{
    private readonly byte[] _magic = new byte[4];
    private int _seen;

    public bool HasMagic => _seen >= 4;

    /// <summary>
    /// The span is always four bytes long, so its content is complete only when HasMagic is true.
    /// </summary>
    public ReadOnlySpan<byte> Magic => _magic;

    public override bool CanRead => false;

    public override bool CanSeek => false;

    public override bool CanWrite => true;

    /// <summary>
    /// Length and Position report only the captured bytes, which never exceed four.
    /// </summary>
    public override long Length => _seen;

    public override long Position
    {
        get => _seen;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public void Write(ReadOnlySpan<byte> buffer)
    {
        // Only the bytes still missing from the four are copied; for example writes of 3 and then
        // 10 bytes store 3, then 1, and ignore the rest.
        var needed = _magic.Length - _seen;
        if (needed > 0 && !buffer.IsEmpty)
        {
            var take = Math.Min(needed, buffer.Length);
            buffer[..take].CopyTo(_magic.AsSpan(_seen));
            _seen += take;
        }
    }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();
}
