/*
 * Checks TagStatus and Clock. TagStatus reads a tag's status from a 24-byte telegram body and
 * rates it against limits from the "Tester" configuration section. Clock turns a time into
 * packed-decimal bytes and back. Tester builds that section in memory, and Bytes builds a body in
 * which battery, flags and VLF field can be changed.
 */
using System.Globalization;
using CALMEFEN.FLEX.Telegrams;
using CALMEFEN.FLEX.USB;
using Microsoft.Extensions.Configuration;

namespace CALMEFEN.Tests;

public class TagStatusTests
{
    /// <summary>
    /// When activeVlfField is null, the key has no value. The tests then treat VLF field 2 as
    /// active and field 5 as an error, while "1" makes field 1 the active one.
    /// </summary>
    private static IConfiguration Tester(string? activeVlfField = null) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Tester:ActiveVlfField"] = activeVlfField,
            ["Tester:BatteryVoltageMultiplier"] = "0.02",
            ["Tester:MinimumBatteryVoltage"] = "2.8",
            ["Tester:MaximumVector1"] = "50",
            ["Tester:MaximumUhfRssi"] = "60",
            ["Tester:MinimumUserId"] = "1",
            ["Tester:MaximumUserId"] = "100",
        })
        .Build();

    // 2024-12-24 12:15:30, tag 300, user 7, battery 150, detecting on 3 axes, VLF field 2, RSSI 40,
    // vector 1 10, firmware 1.50, no partner user, partner tag 5.
    private static byte[] Bytes(byte battery = 150, byte flags = 0x80, byte vlfField = 2) =>
        [0x30, 0x15, 0x12, 0x00, 0x24, 0x12, 0x24, 0, 0x01, 0x2C, 7, battery, flags, vlfField, 0, 40, 10, 0, 0, 1, 50, 0xFF, 0x00, 0x05];

    [Fact]
    public void FieldsAreReadFromTheTelegramBytes()
    {
        var status = new TagStatus(Bytes(), Tester());

        Assert.Equal(new DateTime(2024, 12, 24, 12, 15, 30, DateTimeKind.Utc), status.Timestamp);
        Assert.Equal(300, status.TagId);
        // 150 × 0.02 = 3.00 volts, which is above the 2.8 minimum.
        Assert.Equal(3.00m, status.BatteryVoltage);
        Assert.Equal(1.50m, status.TagFirmwareVersion);
        Assert.Null(status.PartnerUserId);
        Assert.Equal(5, status.PartnerTagId);
        Assert.True(status.IsVlfFieldActive);
        Assert.Equal(TestResult.Pass, status.Result);
    }

    [Fact]
    public void ResultPutsLowBatteryBeforeOtherFailures()
    {
        // 100 × 0.02 = 2.00 volts, under 2.8, so the result is BatteryLow even though flags 0
        // fails too. With the battery at 150, flags 0 alone gives Fail.
        Assert.Equal(TestResult.BatteryLow, new TagStatus(Bytes(battery: 100, flags: 0), Tester()).Result);
        Assert.Equal(TestResult.Fail, new TagStatus(Bytes(flags: 0), Tester()).Result);
    }

    [Fact]
    public void ActiveVlfFieldSettingDecidesWhichFieldCounts()
    {
        // Setting "3" throws when the TagStatus is built. VLF field 5 throws only when
        // IsVlfFieldActive is read.
        Assert.Throws<InvalidOperationException>(() => new TagStatus(Bytes(), Tester("3")));
        Assert.False(new TagStatus(Bytes(vlfField: 2), Tester("1")).IsVlfFieldActive);
        Assert.True(new TagStatus(Bytes(vlfField: 1), Tester("1")).IsVlfFieldActive);
        Assert.Throws<InvalidOperationException>(() => new TagStatus(Bytes(vlfField: 5), Tester()).IsVlfFieldActive);
    }

    [Fact]
    public void DecimalSettingsReadTheSameUnderACommaCulture()
    {
        // Cloning the invariant culture gives a culture whose decimal comma and group dot would
        // misread "0.02" if settings were parsed with the current culture.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = comma;
        try
        {
            var status = new TagStatus(Bytes(battery: 150), Tester());

            Assert.Equal(3.00m, status.BatteryVoltage);
            Assert.True(status.BatteryVoltageIsValid);
        }
        finally
        {
            // Restoring the culture in finally keeps a failed assert from leaving the comma
            // culture in place for later tests on this thread.
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Theory]
    [InlineData(new byte[] { 0x5A, 0, 0, 0, 1, 1, 0x24 })] // a digit above 9
    [InlineData(new byte[] { 0, 0, 0, 0, 0, 0, 0 })] // no time set
    [InlineData(new byte[] { 0, 0, 0, 0, 1, 0x13, 0x24 })] // month 13
    [InlineData(new byte[] { 0, 0, 0, 0, 0x31, 0x04, 0x24 })] // 31 April
    public void TimestampIsNullWhereNoDateCanBeMade(byte[] bytes)
    {
        // GetTimestamp reads only the seven clock bytes and must give null rather than throw for
        // each case.
        Assert.Null(TagStatus.GetTimestamp(bytes));
    }

    [Fact]
    public void ClockBytesArePackedDecimalsAndReadBack()
    {
        var time = new DateTime(2024, 3, 15, 13, 45, 59, DateTimeKind.Utc);
        // The expected bytes run seconds, minutes, hours, weekday, day, month, and year within the
        // century. For example, 13:45:59 becomes 0x59, 0x45, 0x13.
        var bytes = new Clock(time).GetClockBytes();

        // Friday is the single bit 1 << 5 = 0x20, not packed like the other fields.
        Assert.Equal(new byte[] { 0x59, 0x45, 0x13, 0x20, 0x15, 0x03, 0x24 }, bytes);
        // Reading the bytes back gives exactly the same UTC DateTime.
        Assert.Equal(time, new Clock(bytes).DateTime);
    }
}
