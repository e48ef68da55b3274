namespace PRIDENEX;

using static PRIDENEX.SafeTensors;

/// <summary>
/// One part of a built HModel. A file section cannot interpret its own bytes and keeps empty
/// <see cref="Tensors"/>.
/// </summary>
public sealed class HSection
{
	/// <summary>The name the section carries inside its HModel.</summary>
	public required string Name { get; init; }

	/// <summary>Whether the section is a SafeTensor data block or a file.</summary>
	public required HSectionKind Kind { get; init; }

	/// <summary>For a file section, the path where its bytes live.</summary>
	public required string Location { get; init; }

	/// <summary>The absolute offset of the section's bytes.</summary>
	public required long Offset { get; init; }

	/// <summary>The number of the section's bytes.</summary>
	public required long Length { get; init; }

	/// <summary>The SHA-256 of the section's bytes.</summary>
	public byte[] Hash { get; init; } = [];

	/// <summary>The tensors recorded in the section; empty for a file section.</summary>
	public IReadOnlyDictionary<string, Entry> Tensors { get; init; } = new Dictionary<string, Entry>();
}
