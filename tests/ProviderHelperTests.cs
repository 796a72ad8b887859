/*
 * Checks the provider helper's number and string conversions, including their edge cases, and
 * checks that a persisted printer property object survives a round trip through the binary string
 * encoding.
 */
using Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia;
using Xunit;

namespace Telrivia.Tests
{
    public class ProviderHelperTests
    {
        [Fact]
        public void NumberConversions()
        {
            Assert.Equal(31, ProviderHelper.BaseToDecimal("1F", 16));
            Assert.Equal(907, ProviderHelper.BaseToDecimal("0907", 10));
            Assert.Equal("FF", ProviderHelper.DecimalToBase(255, 16));
            Assert.Equal("1010", ProviderHelper.DecimalToBase(10, 2));
            // Zero converts to an empty string, not "0".
            Assert.Equal("", ProviderHelper.DecimalToBase(0, 10));
            // Positions are 1-based and inclusive, and the new text is zero-padded on the left to
            // the width of the span: in ABCDEF the span 2..4 is BCD, and 7 becomes 007, giving
            // A007EF.
            Assert.Equal("A007EF", ProviderHelper.ReplaceString("ABCDEF", 2, 4, "7"));
            Assert.Equal("12345", ProviderHelper.ReplaceString("12999", 3, 5, "345"));
            // An odd-length string is read with a leading zero nibble: ABC is decoded as 0ABC,
            // giving 0x0A and 0xBC.
            Assert.Equal(new byte[] { 0x0A, 0xBC }, ProviderHelper.HexDecode("ABC"));
            Assert.Null(ProviderHelper.HexDecode(null));
        }

        [Fact]
        public void BinaryStringRoundTrip()
        {
            PersistantPrinterProperty property = new PersistantPrinterProperty { currentTemplate = "SHIP", currentTemplateNo = 7 };
            PersistantPrinterProperty copy = (PersistantPrinterProperty)ProviderHelper.GetObjectFromBinaryString(ProviderHelper.GetBinaryString(property));
            Assert.Equal("SHIP", copy.currentTemplate);
            Assert.Equal(7, copy.currentTemplateNo);
        }
    }
}
