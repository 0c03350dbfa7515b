/*
 * Presents one bit of a FieldValue's number as a bindable boolean. Reading IsSet tests the bit,
 * and writing it sets or clears the bit and stores the result back as a byte. The setter raises no
 * change notification itself, so callers use NotifyIsSetChanged to refresh bound views.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CalmeFen.Nfc.Gui.Annotations;

#nullable enable
namespace CalmeFen.Nfc.Gui
{
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public class BitValue : INotifyPropertyChanged
    {
        private readonly FieldValue FieldValue;

        public BitValue(string name, byte index, FieldValue fieldValue)
        {
            var bitsRequired = fieldValue.Field.BitsRequiredToRepresentNumber;
            // An index equal to bitsRequired is accepted, and only a larger index throws.
            if (index > bitsRequired) throw new ArgumentOutOfRangeException($"Bit indexes must be between 0 and {bitsRequired}.");

            Name       = name;
            Index      = index;
            FieldValue = fieldValue;
        }

        public string Name { get; }
        public byte Index { get; }

        public bool IsSet
        {
            get { return (FieldValue.Value & (1u << Index)) != 0u; }
            set
            {
                var bitMask = 1u << Index;
                // Example: Value 0b0101 with Index 1 set to true gives 0b0111. With Index 0 set to
                // false it gives 0b0100. The cast to byte keeps only the low eight bits.
                FieldValue.Value = (byte)(value ? FieldValue.Value | bitMask : FieldValue.Value & ~bitMask);
            }
        }

        /// <summary>
        /// Callers raise this themselves, because the IsSet setter raises no notification.
        /// </summary>
        public void NotifyIsSetChanged() => OnPropertyChanged(nameof(IsSet));

        public event PropertyChangedEventHandler? PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
