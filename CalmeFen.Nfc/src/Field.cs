/*
 * Describes one byte-indexed entry of the ARM, built from a CSV row: CsvHelper matches each
 * constructor parameter by its Name attribute and converts flags and colour through the listed
 * converters. The constructor checks the row, then parses the bit-name and discrete-value text
 * into lists, and those lists decide whether the entry is a bit field, a drop-down or a standard
 * field. Maximum sets the bit and byte widths used to check bit names and to size hex and decimal
 * input. The remaining properties derive block position, hex labels and a foreground brush from
 * the stored values.
 */
using CsvHelper.Configuration.Attributes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace CalmeFen.Nfc
{
    /// <summary>
    /// This class represents a single field in the ARM.
    /// </summary>
    public class Field
    {
        // ------------------------------------------------
        #region Public Fields
        // ------------------------------------------------

        // The number of bytes in a block
        public const int BytesPerBlock = sizeof(int);
        
        // ------------------------------------------------
        #endregion
        // ------------------------------------------------

        // ------------------
        #region Constructors 
        // ------------------

        public Field([Name("Byte Index")] int index,
                     [Name("Content")] string name,
                     [Name("Read Only"), TypeConverter(typeof(BooleanConverter))] bool isReadOnly,
                     [Name("Group")] string group,
                     [Name("Minimum")] uint minimum,
                     [Name("Maximum")] uint maximum,
                     [Name("Display Column"), TypeConverter(typeof(DisplayColumnConverter))] byte displayColumn,
                     [Name("Bit Names")] string bitNames,
                     [Name("Discrete Values")] string dropdownItemsString,
                     [Name("Include Slider"), TypeConverter(typeof(BooleanConverter))] bool shouldIncludeSlider,
                     [Name("Is Visible"), TypeConverter(typeof(BooleanConverter))] bool isVisible,
                     [Name("Is Locked"), TypeConverter(typeof(BooleanConverter))] bool isLocked,
                     [Name("Colour"), TypeConverter(typeof(ColorConverter))] Color? color,
                     [Name("Is Hashed"), TypeConverter(typeof(BooleanConverter))] bool isHashed)
        {
            // An entry may be a bit field or a drop-down but not both, so a row that fills in both
            // columns is rejected before anything is stored.
            if (!string.IsNullOrWhiteSpace(bitNames) && !string.IsNullOrWhiteSpace(dropdownItemsString))
            {
                throw new Exception("A field cannot have both bit names and discrete values.");
            }

            Index = index;
            Name = name;
            // A locked field is always treated as read-only, whatever the Read Only column says.
            IsReadOnly = isReadOnly | isLocked;
            Group = group;
            Minimum = minimum;
            Maximum = maximum;
            DisplayColumn = displayColumn;
            // Maximum must already be set here, because ParseBitNames checks the name count
            // against BitsRequiredToRepresentNumber, which is computed from Maximum.
            BitNames = ParseBitNames(bitNames, maximum);
            DropdownItems = ParseDropdownItems(dropdownItemsString);
            // This must run after BitNames and DropdownItems are assigned, since IsDropdown calls
            // Any() on DropdownItems. The result is that only standard fields keep a slider.
            ShouldIncludeSlider = shouldIncludeSlider && !IsBitField & !IsDropdown;
            IsVisible = isVisible;
            IsLocked = isLocked;
            Color = color;
            IsHashed = isHashed;
        }

        // Parses the drop-down items from a string.
        private List<DropdownItem> ParseDropdownItems(string dropdownItemsString)
        {
            // A blank column gives an empty list rather than null, so IsDropdown can call Any()
            // safely.
            if (string.IsNullOrWhiteSpace(dropdownItemsString))
            {
                return new List<DropdownItem>();
            }
            else
            {
                // The expected format is "value,label" pairs joined by semicolons, so "0,Off;1,On"
                // gives two items. An entry with no comma throws IndexOutOfRangeException, and a
                // non-numeric value or an empty entry (from a trailing semicolon) throws
                // FormatException.
                return dropdownItemsString.Split(";").Select(x =>
                {
                    var split = x.Split(",");
                    return new DropdownItem(uint.Parse(split[0], CultureInfo.InvariantCulture), split[1]);
                }).ToList();
            }
        }

        // ------------------
        #endregion
        // ------------------

        // ------------------------------------
        #region Properties - Source of Truth
        // ------------------------------------

        public int Index { get; }
        public string Name { get; }
        public string Description { get; }
        public string Group { get; }
        public bool IsReadOnly { get; }
        public bool IsReadOnlyAndNotBitField => IsReadOnly && !IsBitField;
        public bool IsUpdateable => !IsReadOnly;
        public uint Minimum { get; }
        public uint Maximum { get; }
        public byte DisplayColumn { get; }
        public bool ShouldIncludeSlider { get; }
        [Ignore]
        public bool IsVisible { get; set; }
        public bool IsLocked { get; private set; }
        public Color? Color { get; private set; }
        public bool IsHashed { get; private set; }
        public List<DropdownItem> DropdownItems { get; }

        // Parses the bit names from a string.
        private List<string> ParseBitNames(string text, uint maximum)
        {
            // Returning null here is what makes IsBitField false for fields that have no bit
            // names.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            else
            {
                // There must be exactly one name per binary digit of Maximum. For example, Maximum
                // 7 is "111", so three names such as "A,B,C" are needed.
                var names = text.Split(',').ToList();
                if (names.Count != BitsRequiredToRepresentNumber)
                {
                    throw new InvalidOperationException($"A bit field with a maximum value of {maximum} must have {BitsRequiredToRepresentNumber} names.");
                }
                return names;
            }
        }

        public List<string> BitNames { get; }
        public bool IsBitField => BitNames != null;
        public bool IsNotBitField => !IsBitField;

        // ------------------------------------
        #endregion
        // ------------------------------------

        // ----------------------------
        #region Properties - Formats
        // ----------------------------

        public int Block => GetBlockIndex(Index);
        /// <summary>
        /// BytesPerBlock is 4, so byte index 9 falls in block 2.
        /// </summary>
        internal static int GetBlockIndex(int byteIndex) => byteIndex / Field.BytesPerBlock;

        public int BlockByte => GetBlockByte(Index);
        /// <summary>
        /// The position within the block is 1-based, so byte index 9 gives 9 % 4 + 1 = 2, and index
        /// 8 gives 1.
        /// </summary>
        internal static int GetBlockByte(int index) => (index % Field.BytesPerBlock) + 1;

        public string HexIndex => ToHexadecimalString(Index, 4, true);
        public string HexBlock => ToHexadecimalString(Block, 3, true);

        /// <summary>
        /// This function will convert an int into a hexadecimal string. The string will be prefixed
        /// with '0x' when requested.
        /// </summary>
        public static string ToHexadecimalString(int value, int length, bool shouldIncludePrefix = true)
        {
            // Length is the minimum number of digits, padded with zeros, so
            // ToHexadecimalString(26, 4) returns "0x001A".
            return string.Format((shouldIncludePrefix ? "0x" : "") + "{0:X" + length.ToString() + "}", value);
        }

        public bool IsStandard => !IsBitField && !IsDropdown;
        public bool IsDropdown => DropdownItems.Any();

        /// <summary>
        /// This property will return the length of the hexadecimal string that will
        /// be required when parsing this field.
        /// </summary>
        public double HexadecimalLength => 2 * BytesRequiredToRepresentNumber;

        /// <summary>
        /// This property will return the length of the decimal string that will
        /// be required when parsing this field.
        /// </summary>
        public double DecimalLength => Maximum.ToString(CultureInfo.InvariantCulture).Length;

        public bool IsUpdateableAndIsNotBitField => IsUpdateable && !IsBitField;
        /// <summary>
        /// The bit count is rounded up to whole bytes. Maximum 255 needs 8 bits and so 1 byte,
        /// giving a HexadecimalLength of 2, while Maximum 256 needs 9 bits and so 2 bytes, giving
        /// 4.
        /// </summary>
        public int BytesRequiredToRepresentNumber => (int)Math.Ceiling(decimal.Divide(BitsRequiredToRepresentNumber, 8));
        public int BitsRequiredToRepresentNumber => Convert.ToString(Maximum, 2).Length;

        public System.Windows.Media.Brush Foreground
        {
            get
            {
                // Fields that cannot be updated are drawn in grey. Note that a new brush is
                // created on every read.
                if (!IsUpdateable)
                {
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(173, 178, 181));
                }
                else
                {
                    return System.Windows.Media.Brushes.Black;
                }
            }
        }

        // ----------------------------
        #endregion
        // ----------------------------
    }
}
