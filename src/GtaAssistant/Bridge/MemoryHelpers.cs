/*
 * Reinterprets memory held by reference as a span or element of another type, reading the same
 * memory without copying. Callers must keep length and index within the source's size, because
 * nothing checks them.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bridge;

internal sealed class MemoryHelpers
{
    // net48 has no MemoryMarshal.CreateReadOnlySpan: the span is made from the address, so the buffer must not move
    // (a local or a pinned value) while the span is in use.
    internal static unsafe ReadOnlySpan<TElement> AsReadOnlySpan<TSource, TElement>(in TSource buffer, int length) =>
    new(Unsafe.AsPointer(ref Unsafe.As<TSource, TElement>(ref Unsafe.AsRef(in buffer))), length);

    internal static ref TElement ElementRef<TSource, TElement>(ref TSource source, int index) => ref Unsafe.Add(ref Unsafe.As<TSource, TElement>(ref source), index);
}
