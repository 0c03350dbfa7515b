/*
 * Decodes one tag status telegram from a raw byte array and checks it against thresholds read from
 * the "Tester" configuration section. Each property reads fixed byte offsets on every access. The
 * validity properties compare those decoded values with configuration values that are parsed again
 * on each call. IsValid and Result combine those checks into a verdict, and ToString prints a
 * readable report. CsvHelper attributes decide how the properties appear when records are written
 * to CSV.
 */
using CsvHelper.Configuration.Attributes;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Text;

namespace CALMEFEN.FLEX.Telegrams
{
    public class TagStatus
    {
        /// <summary>
        /// The byte array is stored as passed in, so later changes to it show up in every property.
        /// </summary>
        public TagStatus(byte[] bytes, IConfiguration configuration)
        {
            Bytes = bytes;
            Configuration = configuration;

            var activeVlfField = configuration.GetValue<int?>("Tester:ActiveVlfField");
            var validValues = new List<int?> { null, 1, 2 };
            // Only null (key absent), 1 or 2 are accepted, so a value such as 3 fails here at
            // construction rather than later in IsVlfFieldActive.
            if (!validValues.Contains(activeVlfField))
            {
                throw new InvalidOperationException($"Invalid configuration for ActiveVlfField. Valid values are: {string.Join(", ", validValues)}");
            }

            ActiveVlfField = activeVlfField;
        }

        /// <summary>
        /// When set, it restricts which non-zero VLF flag in byte 13 counts as active.
        /// </summary>
        private readonly int? ActiveVlfField;
        private readonly byte[] Bytes;

        /// <summary>
        /// It is kept so that thresholds are read when a property is accessed, which means a
        /// missing key throws then and not in the constructor.
        /// </summary>
        private readonly IConfiguration Configuration;

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("Tag Status");
            builder.AppendLine($"Timestamp: {Timestamp:O}");
            builder.AppendLine($"Tag-ID: {TagId}{GetValidString(TagIdIsValid)}");
            builder.AppendLine($"User-ID: {UserId}{GetValidString(UserIdIsValid)}");
            builder.AppendLine($"Battery Voltage: {BatteryVoltage}{GetValidString(BatteryVoltageIsValid)}");
            // The three-axes flag is its own validity marker, so it prints Valid exactly when it
            // is true.
            builder.AppendLine($"Is Detecting on 3 Axes: {IsDetectingOn3Axes}{GetValidString(IsDetectingOn3Axes)}");
            builder.AppendLine($"Alternating Packet Identifier 1: {AlternatingPacketIdentifier1}");
            builder.AppendLine($"Alternating Packet Identifier 2: {AlternatingPacketIdentifier2}");
            builder.AppendLine($"Is Button Activated: {IsButtonActivated}");
            // The marker is inverted, so a set low-battery bit prints "True (Invalid)".
            builder.AppendLine($"Is Battery Low: {IsBatteryVoltageLow}{GetValidString(!IsBatteryVoltageLow)}");
            builder.AppendLine($"UHF RSSI: {UhfRssi}{GetValidString(UhfRssiIsValid)}");
            builder.AppendLine($"Vector 1: {Vector1}{GetValidString(Vector1IsValid)}");
            builder.AppendLine($"Vector 2: {Vector2}");
            builder.AppendLine($"Vector 3: {Vector3}");
            builder.AppendLine($"Tag Firmware Version: {TagFirmwareVersion:F2}");
            builder.AppendLine($"Partner User-ID: {PartnerUserId}");
            builder.AppendLine($"Partner Tag-ID: {PartnerTagId}");
            builder.AppendLine($"Is Valid: {IsValid}");
            builder.AppendLine();
            return builder.ToString();
        }

        /// <summary>
        /// This check is shown in ToString but is not part of IsValid or Result.
        /// </summary>
        [Ignore]
        public bool TagIdIsValid => TagId != 0;

        /// <summary>
        /// Bytes 0 to 6 hold the time fields, and GetTimestamp returns null when they do not form a
        /// real date.
        /// </summary>
        [Format("O")]
        public DateTime? Timestamp => GetTimestamp(Bytes.Take(7));

        /// <summary>
        /// Big-endian: bytes 0x12 and 0x34 give 0x1234, which is 4660.
        /// </summary>
        public int TagId => (Bytes[8] << 8) | Bytes[9];

        public byte UserId => Bytes[10];

        /// <summary>
        /// The multiplier is parsed with the invariant culture, like the firmware version.
        /// </summary>
        public decimal BatteryVoltage => Bytes[11] * decimal.Parse(Configuration["Tester:BatteryVoltageMultiplier"]!, CultureInfo.InvariantCulture);

        /// <summary>
        /// Byte 12 is a bit field: bits 7, 6, 5, 1 and 0 are read by these properties, and the
        /// other bits are ignored.
        /// </summary>
        public bool IsDetectingOn3Axes => IsBitSet(7, Bytes[12]);

        public bool AlternatingPacketIdentifier1 => IsBitSet(6, Bytes[12]);

        public bool AlternatingPacketIdentifier2 => IsBitSet(5, Bytes[12]);

        public bool IsButtonActivated => IsBitSet(1, Bytes[12]);

        public bool IsBatteryVoltageLow => IsBitSet(0, Bytes[12]);


        /// <summary>
        /// If ActiveVlfField is 2, flag 2 gives true and flag 1 gives false; with no setting,
        /// either 1 or 2 gives true. Any value above 2 throws.
        /// </summary>
        public bool IsVlfFieldActive
        {
            get
            {
                byte flagValue = Bytes[13];
                if (flagValue == 0)
                {
                    return false;
                }
                else if (flagValue == 1 || flagValue == 2)
                {
                    if (ActiveVlfField != null)
                        return flagValue == ActiveVlfField;
                    else
                        return true;
                }
                else
                {
                    throw new InvalidOperationException($"Invalid UHF flag value: {flagValue}. Expected values are 0, 1, or 2.");
                }
            }
        }

        public byte UhfRssi => Bytes[15];

        public byte Vector1 => Bytes[16];

        public byte Vector2 => Bytes[17];

        public byte Vector3 => Bytes[18];

        /// <summary>
        /// The minor byte gives two decimal places, so minor byte 5 gives 1.05 and minor byte 50
        /// gives 1.50.
        /// </summary>
        public decimal TagFirmwareVersion => decimal.Parse($"{Bytes[19]}.{Bytes[20]:D2}", CultureInfo.InvariantCulture);

        /// <summary>
        /// Both 0 and 0xFF mean "no partner" and give null.
        /// </summary>
        public byte? PartnerUserId
        {
            get
            {
                byte value = Bytes[21];
                if (value == 0 || value == 0xFF)
                {
                    return null;
                }
                else
                {
                    return value;
                }
            }
        }

        /// <summary>
        /// Only the pairs 0x00,0x00 and 0xFF,0xFF give null, so a mixed pair such as 0x00,0xFF
        /// still gives 255.
        /// </summary>
        public int? PartnerTagId
        {
            get
            {
                byte value1 = Bytes[22];
                byte value2 = Bytes[23];

                if (value1 == 0 && value2 == 0)
                {
                    return null;
                }

                if (value1 == 0xFF && value2 == 0xFF)
                {
                    return null;
                }

                return (value1 << 8) | value2;
            }
        }

        /// <summary>
        /// The low-battery bit and TagIdIsValid are not part of this check.
        /// </summary>
        public bool IsValid => UserIdIsValid && 
            BatteryVoltageIsValid && 
            IsDetectingOn3Axes && 
            UhfRssiIsValid &&
            Vector1IsValid;


        /// <summary>
        /// The maximum is inclusive and is parsed with the current culture, unlike the decimal
        /// thresholds.
        /// </summary>
        [Ignore]
        public bool Vector1IsValid => Vector1 <= int.Parse(Configuration["Tester:MaximumVector1"]!);


        [Ignore]
        public bool UhfRssiIsValid => UhfRssi <= int.Parse(Configuration["Tester:MaximumUhfRssi"]!);


        /// <summary>
        /// Parsing with the invariant culture keeps the decimal point stable, so that it matches
        /// BatteryVoltage.
        /// </summary>
        [Ignore]
        public bool BatteryVoltageIsValid => BatteryVoltage >= decimal.Parse(Configuration["Tester:MinimumBatteryVoltage"]!, CultureInfo.InvariantCulture);

        /// <summary>
        /// Both bounds are inclusive, so with a range of 1 to 10, a user ID of 10 passes and 11
        /// fails.
        /// </summary>
        [Ignore]
        public bool UserIdIsValid => UserId >= int.Parse(Configuration["Tester:MinimumUserId"]!) && 
            UserId <= int.Parse(Configuration["Tester:MaximumUserId"]!);
            


        /// <summary>
        /// The bytes are ordered from least significant field to most significant: second, minute,
        /// hour, an unread byte, day, month, year.
        /// </summary>
        public static DateTime? GetTimestamp(IEnumerable<byte> timestampBytes)
        {
            // Each byte is treated as two decimal digits: 0x45 becomes "45" and then 45, while
            // 0x3C becomes "3C", fails to parse, and makes the whole timestamp null.
            if (timestampBytes.Any(x => !byte.TryParse(x.ToString("X"), out _)))
            {
                return null;
            }

            var segments = timestampBytes
                .Select(x => byte.Parse(x.ToString("X")))
                .ToArray();

            // An all-zero block means no time was set, so it gives null.
            if (segments.All(x => x == 0))
            {
                return null;
            }

            // Adding 2000 to the two-digit year means the lower year bound can never fail.
            var year = segments[6] + 2000;
            var month = segments[5];

            var day = segments[4];

            var hour = segments[2];

            var minute = segments[1];
            var second = segments[0];

            // The bounds come from DateTime.MinValue and MaxValue, so month must be 1 to 12, hour
            // 0 to 23, and minute and second 0 to 59. The upper day limit is checked separately
            // below.
            if (
                year < DateTime.MinValue.Year || month < DateTime.MinValue.Month || month > DateTime.MaxValue.Month ||
                day < DateTime.MinValue.Day || hour < DateTime.MinValue.Hour || hour > DateTime.MaxValue.Hour ||
                minute < DateTime.MinValue.Minute || minute > DateTime.MaxValue.Minute ||
                second < DateTime.MinValue.Second || second > DateTime.MaxValue.Second)
            {
                return null;
            }

            // This rejects days that the calendar does not have, such as 31 in a 30-day month,
            // before the DateTime constructor would throw.
            if (day > DateTime.DaysInMonth(year, month))
            {
                return null;
            }

            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
        }

        static string GetValidString(bool isValid) => $" ({(isValid ? "Valid" : "Invalid")})";

        /// <summary>
        /// For bit 7 the mask is 0x80, so 0x81 tests true and 0x7F tests false.
        /// </summary>
        static bool IsBitSet(byte bitIndex, int number)
        {
            return (number & (1 << bitIndex)) != 0;
        }

        /// <summary>
        /// The battery check comes first, so a low voltage reports BatteryLow even when other
        /// checks fail too. Fail therefore means the battery voltage passed but some other part of
        /// IsValid did not.
        /// </summary>
        public TestResult Result => !BatteryVoltageIsValid 
            ? TestResult.BatteryLow 
            : IsValid 
            ? TestResult.Pass 
            : TestResult.Fail;
    }
}
