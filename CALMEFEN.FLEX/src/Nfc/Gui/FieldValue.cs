using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalmeFen.Nfc.Gui
{
    /// <summary>
    /// A field's value as the device holds it: BytesRequiredToRepresentNumber bytes at the field's
    /// index, big-endian.
    /// </summary>
    public class FieldValue : INotifyPropertyChanged
    {
        private uint value;

        public FieldValue(Field field, byte[] bytes)
        {
            Field = field;
            value = bytes.Skip(field.Index)
                         .Take(field.BytesRequiredToRepresentNumber)
                         .Aggregate(0u, (number, @byte) => (number << 8) | @byte);
            // The i-th bit name is bit i; fields that are not bit fields have none.
            BitValues = field.IsBitField
                ? field.BitNames.Select((name, index) => new BitValue(name, (byte)index, this)).ToList()
                : new List<BitValue>();
        }

        public Field Field { get; }

        public List<BitValue> BitValues { get; }

        public uint Value
        {
            get => value;
            set
            {
                if (value == this.value) return;
                this.value = value;
                OnPropertyChanged();
                BitValues.ForEach(x => x.NotifyIsSetChanged());
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
