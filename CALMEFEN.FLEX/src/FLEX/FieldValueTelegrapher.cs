/*
 * Hashes and sends form field values through a Telegrapher. WriteHash takes the values of hashed
 * fields in list order, converts each to bytes with Telegram.ConvertNumberToBytes after a cast to
 * ushort, hashes them with SHA-256 and writes the digest. Send keeps only unlocked, visible
 * fields, packs them into runs of contiguous bytes that each start at a field index, and returns
 * the telegrapher's reply.
 */
using System.Security.Cryptography;
using CalmeFen.Nfc;
using CalmeFen.Nfc.Gui;
using CalmeFen.Nfc.Gui.USB;
using U01_Security_Infrastructure_Communication_Control.Types;

namespace CALMEFEN.FLEX;

internal static class FieldValueTelegrapher
{
    public static async Task WriteHash(IList<FieldValue> fieldValues, Telegrapher telegrapher)
    {
        var bytes = SHA256.HashData(
                        fieldValues
                            .Where(x => x.Field.IsHashed)
                            .SelectMany(x => CALMEFEN.FLEX.Telegrams.Telegram.ConvertNumberToBytes((ushort)x.Value))
                            .ToArray());

        await telegrapher.WriteHash(bytes);
    }

    public static async Task<byte[]> Send(IList<FieldValue> fieldValues, Telegrapher telegrapher)
    {
        var contiguousBytesList = GetContiguousBytesList(fieldValues);

        return await telegrapher.Send(contiguousBytesList);
    }

    private static List<ContiguousBytes> GetContiguousBytesList(IList<FieldValue> fieldValues)
    {
        List<ContiguousBytes> contiguousBytesList = new();
        ContiguousBytes? currentContiguousBytes = null;

        foreach (var fieldValue in fieldValues.Where(x => x.Field is { IsLocked: false, IsVisible: true }))
        {
            var bytes = ConvertToBytes(fieldValue);

            // A new run starts when there is none yet, when the current run refuses these bytes,
            // or when its NextIndex is not this field's Index. The list order therefore decides
            // how values are grouped.
            if (currentContiguousBytes is null || !currentContiguousBytes.CanAddBytes(bytes) || currentContiguousBytes.NextIndex != fieldValue.Field.Index)
            {
                currentContiguousBytes = new((ushort)fieldValue.Field.Index);
                contiguousBytesList.Add(currentContiguousBytes);
            }

            currentContiguousBytes.AddBytes(bytes);
        }

        return contiguousBytesList;
    }

    private static byte[] ConvertToBytes(FieldValue fieldValue)
    {
        byte[] bytes = BitConverter.GetBytes(fieldValue.Value);
        // Reversing on little-endian hosts gives the big-endian form, most significant byte first.
        bytes = BitConverter.IsLittleEndian ? [.. bytes.Reverse()] : bytes;
        // Keeps the last BytesRequiredToRepresentNumber bytes of the four-byte form. For example,
        // value 0x0102 with 2 required bytes gives 00 00 01 02, then 01 02 after skipping 2.
        return [.. bytes.Skip(4 - fieldValue.Field.BytesRequiredToRepresentNumber)];
    }
}
