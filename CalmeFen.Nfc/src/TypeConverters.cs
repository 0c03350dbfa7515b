using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Globalization;

namespace CalmeFen.Nfc
{
    // ------------------------------------------------
    #region Configuration Package Cell Converters
    // ------------------------------------------------

    /// <summary>
    /// Reads yes/no, true/false and 1/0 in any case; an empty cell is false.
    /// </summary>
    public class BooleanConverter : DefaultTypeConverter
    {
        public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            switch (text?.Trim().ToLowerInvariant())
            {
                case "yes":
                case "true":
                case "1":
                    return true;
                case null:
                case "":
                case "no":
                case "false":
                case "0":
                    return false;
                default:
                    return base.ConvertFromString(text, row, memberMapData);
            }
        }
    }

    /// <summary>
    /// Reads a column number; an empty cell is column 0.
    /// </summary>
    public class DisplayColumnConverter : DefaultTypeConverter
    {
        public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData) =>
            string.IsNullOrWhiteSpace(text) ? (byte)0 : byte.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads a colour name or #hex value; an empty cell is no colour.
    /// </summary>
    public class ColorConverter : DefaultTypeConverter
    {
        public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData) =>
            string.IsNullOrWhiteSpace(text) ? null : (System.Windows.Media.Color?)System.Windows.Media.ColorConverter.ConvertFromString(text.Trim());
    }

    // ------------------------------------------------
    #endregion
    // ------------------------------------------------
}
