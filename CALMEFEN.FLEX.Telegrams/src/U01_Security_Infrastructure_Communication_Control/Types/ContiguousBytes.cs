/*
 * Collects a run of at most 128 bytes that begins at StartIndex, and AddBytes throws rather than
 * go past that limit.
 */
#nullable enable
namespace U01_Security_Infrastructure_Communication_Control.Types;

public record ContiguousBytes(ushort StartIndex)
{
	private readonly List<byte> InternalBytes = new List<byte>();

	/// <summary>
	/// The index just past the run: for example, StartIndex 10 with 5 bytes added gives 15.
	/// </summary>
	public int NextIndex => StartIndex + InternalBytes.Count;

	public byte[] Bytes => InternalBytes.ToArray();

	public void AddBytes(byte[] bytes)
	{
		if (!CanAddBytes(bytes))
		{
			throw new ArgumentException("A maximum of 128 bytes can be added.", "bytes");
		}
		InternalBytes.AddRange(bytes);
	}

	public bool CanAddBytes(byte[] bytes)
	{
		return InternalBytes.Count + bytes.Length <= 128;
	}
}
