/*
 * Tests vendor-defined commands sent through the session's Vendor helper. It covers help and list
 * lookups, building a command buffer from text and barcode commands, printing or clearing that
 * buffer, sending a raw command, reading printer and module status, and the verifier's refusals of
 * unknown commands and of bad or missing parameters. Parameters are passed as alternating name and
 * value strings, and the second argument names the reply entry to return. The buffer built by ADD_
 * commands persists between calls until PRINT sends it or CLR_CMD_BUFF empties it.
 */
using System.IO.SensorServices.Rfid.Client;
using Xunit;

namespace Telrivia.Tests
{
    public class VendorCommandTests
    {
        /// <summary>
        /// Alternating names and values for a complete ADD_TEXT command, used both for the printed
        /// buffer and for the buffer that is cleared.
        /// </summary>
        private static readonly string[] Text =
        {
            "Pos-X", "100", "Pos-Y", "50", "ChrPitch", "2", "Enlargement-H", "1", "Enlargement-V", "1",
            "Rotation", "0", "FontType", "XM", "PrintText", "HELLO"
        };

        [Fact]
        public void VendorCommandsBuildSendAndReport()
        {
            using (PrinterSession session = new PrinterSession())
            {
                // With CommandName, the help covers just ADD_TEXT; without it, the help covers
                // every command, PRINT among them.
                Assert.StartsWith("Syntax      : ADD_TEXT(", session.Vendor("VENDOR_COMMAND_HELP", "VENDOR_COMMAND_HELP", "CommandName", "ADD_TEXT"));
                Assert.Contains("Method Name : PRINT", session.Vendor("VENDOR_COMMAND_HELP", "VENDOR_COMMAND_HELP"));
                // The list reply is keyed by command name, and here it gives PRINT's description.
                Assert.Equal("Send the command in the buffer to the printer", session.Vendor("VENDOR_COMMAND_LIST", "PRINT"));

                session.Vendor("ADD_TEXT", null, Text);
                session.Vendor("ADD_BARCODE", null, "Pos-X", "100", "Pos-Y", "120", "BarcodeType", "1", "BarcodeRatio", "B",
                    "BarWidth", "02", "BarHeight", "080", "PrintData", "12345", "SequentialNo", "0");
                string buffer = session.Vendor("GET_CMD_BUFF", "COMMAND_BUFFER");
                // The buffer shows ESC as the text [ESC] and begins with the vertical and then the
                // horizontal position, each zero-padded to four digits: Pos-Y 50 becomes V0050 and
                // Pos-X 100 becomes H0100.
                Assert.StartsWith("[ESC]V0050[ESC]H0100", buffer);
                Assert.Contains("[ESC]XMHELLO", buffer);
                Assert.Contains("12345", buffer);

                session.Vendor("PRINT", null);
                Assert.True(session.Printer.WaitForLabels(1, 5000));
                // The printer receives the buffer with each [ESC] turned into a real ESC
                // character, wrapped in ESC A and ESC Z.
                Assert.Equal("\u001bA" + buffer.Replace("[ESC]", "\u001b") + "\u001bZ", session.Printer.Labels[0].Raw);
                // Printing empties the buffer.
                Assert.Equal("", session.Vendor("GET_CMD_BUFF", "COMMAND_BUFFER"));
                session.Vendor("ADD_TEXT", null, Text);
                session.Vendor("CLR_CMD_BUFF", null);
                Assert.Equal("", session.Vendor("GET_CMD_BUFF", "COMMAND_BUFFER"));

                // The Cmd text is sent as it stands, without touching the buffer.
                session.Vendor("SND_SBPL_CMD", null, "Cmd", "\u001bA\u001bV0010\u001bH0010\u001bXSRAW\u001bQ1\u001bZ");
                Assert.True(session.Printer.WaitForLabels(2, 5000));
                Assert.Equal("\u001bA\u001bV0010\u001bH0010\u001bXSRAW\u001bQ1\u001bZ", session.Printer.Labels[1].Raw);

                session.Printer.Status = 'b';
                // Status 'b' is reported as its hex code 62 followed by a description.
                Assert.Equal("62-Head open", session.Vendor("GET_PRINTER_STATUS", "PRINTER_STATUS"));
                VendorSpecificInformation module = session.Reply(PrinterSession.VendorCommand("GET_MODULE_STATUS")).Response.VendorDefinedReplies;
                Assert.Equal("RFIDFW V2.01.0", module["RFID_MODULE_FW_VERSION"]);
                Assert.Equal("SN0000000000001234", module["RFID_MODULE_SW_SERIAL_NO"]);
                Assert.Equal("FPGA01", module["RFID_MODULE_FPGA_VERSION"]);
                Assert.Equal("DSP01", module["RFID_MODULE_DSP_VERSION"]);
                Assert.Equal("170.0", module["RFID_MODULE_OUTPUT_POWER"]);
                Assert.Equal("003", module["RFID_MODULE_INTERNAL_RETRY"]);
                // These set commands only need to succeed; their replies are not read.
                session.Vendor("SET_SWITCH_MODE_DELAY", null, "Delay", "500");
                session.Vendor("SET_XML_PRINTER", null, "XmlSupported", "0");
            }
        }

        /// <summary>
        /// Each case gives the expected error text, then the command name and its parameters as
        /// name and value pairs.
        /// </summary>
        [Theory]
        [InlineData("'NO_SUCH' does not exist in vendor defined commands", "NO_SUCH")]
        [InlineData("Invalid parameter 'Copies'", "SET_PRINT_QTY", "Copies", "2")]
        [InlineData("Invalid parameter value. Name : 'Qty' Value : '0'", "SET_PRINT_QTY", "Qty", "0")]
        [InlineData("Invalid parameter data type. Name : 'Qty' Value : 'two'", "SET_PRINT_QTY", "Qty", "two")]
        [InlineData("Invalid parameter value. Name : 'FontType' Value : 'xm'", "CALENDAR_PRINT", "FontType", "xm")]
        [InlineData("Invalid parameter data length. Name : 'PrintData' Value : '123'", "ADD_EAN128_BARCODE", "PrintData", "123")]
        [InlineData("Parameter 'Qty' is missing", "SET_PRINT_QTY")]
        [InlineData("Parameter 'Smoothing' is missing", "ADD_TEXT", "Pos-X", "1", "Pos-Y", "1", "ChrPitch", "0", "Enlargement-H", "1",
            "Enlargement-V", "1", "Rotation", "0", "FontType", "XB", "PrintText", "A")]
        [InlineData("Parameter 'IncDecSign' is missing", "ADD_RFID_TAG", "PrintData", "0001", "SequentialNo", "1",
            "PrintNoIdenticalInfo", "1", "IncDecValue", "1")]
        public void VerifierRefusesBadCommands(string message, string name, params string[] parameters)
        {
            using (PrinterSession session = new PrinterSession())
            {
                CommandError error = session.Send(PrinterSession.VendorCommand(name, parameters));
                Assert.Equal(message, error.Details);
                // Every verifier refusal carries this same code value.
                Assert.Equal(1073741825, error.ErrorCode.Value);
            }
        }

        [Fact]
        public void Gen2TagDataThatDoesNotFitItsTypeIsRefused()
        {
            using (PrinterSession session = new PrinterSession())
            {
                CommandError error = session.Send(PrinterSession.VendorCommand("ADD_GEN2_RFID_TAG", "EPCType", "z", "EPCData", "12",
                    "SequentialNo", "1", "PrintNoIdenticalInfo", "1", "IncDecSign", "+", "IncDecValue", "1"));
                // The EPCType z rule for data length is enforced, with a code that differs from
                // the verifier's parameter errors.
                Assert.Equal("EPCData must be 16 or 24 hexadecimal digits when EPCType = z", error.Details);
                Assert.Equal(1073741826, error.ErrorCode.Value);
                // A refused command adds nothing to the buffer.
                Assert.Equal("", session.Vendor("GET_CMD_BUFF", "COMMAND_BUFFER"));
            }
        }
    }
}
