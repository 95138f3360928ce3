namespace GtaAssistant.Rpf.Meta;

/// <summary>
/// A value decoded from a Meta data block, shaped like the structure schema it was read with.
///
/// <para>
/// Three shapes cover the format: a <see cref="MetaScalar"/> for every primitive, a
/// <see cref="MetaObject"/> for a nested structure, and a <see cref="MetaArray"/> for every flavour
/// of array the format allows.
/// </para>
/// </summary>
public abstract class MetaValue
{
    /// <summary>The field name, resolved through the name table; falls back to <c>hash_XXXXXXXX</c>.</summary>
    public string Name { get; init; } = "";
}

/// <summary>A nested structure: a named set of field values.</summary>
public sealed class MetaObject : MetaValue
{
    /// <summary>The structure's name, resolved through the name table.</summary>
    public required string TypeName { get; init; }

    /// <summary>The field values, in schema order.</summary>
    public List<MetaValue> Fields { get; } = [];

    /// <summary>The named field, or <c>null</c> when this structure has no such field.</summary>
    public MetaValue? Field(string name) => Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.Ordinal));

    /// <inheritdoc />
    public override string ToString() => $"{TypeName} ({Fields.Count} fields)";
}

/// <summary>
/// An array of values, in whichever of its storage kinds produced it.
///
/// <para>
/// <see cref="ItemTypeName"/> is the declared element type; for polymorphic arrays
/// (<see cref="ItemsArePolymorphic"/>) each item carries a type of its own, read from its data block.
/// </para>
/// </summary>
public sealed class MetaArray : MetaValue
{
    /// <summary>The elements, in order.</summary>
    public List<MetaValue> Items { get; } = [];

    /// <summary>The declared element structure's name, or <c>null</c> for a primitive array.</summary>
    public string? ItemTypeName { get; init; }

    /// <summary>Whether each element carries its own type (an array of structure pointers).</summary>
    public bool ItemsArePolymorphic { get; init; }

    /// <inheritdoc />
    public override string ToString() => $"{Name}[{Items.Count}]";
}

/// <summary>
/// A primitive value: a number, vector, boolean, string, enum entry or hash.
///
/// <para>
/// Held as text rather than as a number so an unknown enum value can survive a read/write round trip
/// as the integer it already was.
/// </para>
/// </summary>
public sealed class MetaScalar : MetaValue
{
    /// <summary>The value as it should be written back out, in its natural Meta form.</summary>
    public required string Text { get; init; }

    /// <summary>What kind of primitive this is.</summary>
    public required MetaScalarKind Kind { get; init; }

    /// <summary>
    /// The original hash, for a <see cref="MetaScalarKind.Text"/> value read from a hash field.
    ///
    /// <para>
    /// Preserved so that editing a file does not silently rewrite its hashes as recomputed ones.
    /// </para>
    /// </summary>
    public uint Hash { get; init; }

    /// <inheritdoc />
    public override string ToString() => Text;
}
