/*
 * Walks print templates and labels through a live session. The first test adds, lists, reads,
 * selects, parses and removes templates, checks that the current template survives a reconnect,
 * and checks that parsed fields come back typed. The other tests print labels from the current
 * template with per-field increments, and check that printing is refused with no current template
 * or with a reversed increment range. PrinterSession.Template builds template bytes from a name
 * and a format number, and the printer's Templates table is keyed by that number.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.SensorServices.Rfid.Client;
using System.Linq;
using System.Text;
using Microsoft.SensorServices.Rfid;
using Xunit;

namespace Telrivia.Tests
{
    public class TemplateTests
    {
        [Fact]
        public void TemplatesAreAddedListedReadMadeCurrentParsedAndRemoved()
        {
            using (PrinterSession session = new PrinterSession())
            {
                session.Reply(new AddPrintTemplateCommand(PrinterSession.Template("LABEL_A", 1)));
                // Adding the first template also makes it current.
                Assert.Equal("LABEL_A", session.Reply(new GetCurrentPrintTemplateNameCommand()).Response.TemplateName);
                // The second template asks for the same format number and is moved to the next free one.
                session.Reply(new AddPrintTemplateCommand(PrinterSession.Template("LABEL_B", 1)));
                // The printer's table holds LABEL_B under number 2.
                Assert.Contains("\u001b/Y,LABEL_B", session.Printer.Templates[2]);
                // Content with nothing between its two commands is refused.
                Assert.Equal("Invalid template content", session.Send(new AddPrintTemplateCommand(Encoding.ASCII.GetBytes("\u001bA\u001bZ"))).Details);
                // A duplicate name is refused even when it asks for a different format number.
                Assert.Contains("already exist", session.Send(new AddPrintTemplateCommand(PrinterSession.Template("LABEL_B", 5))).Details);

                Assert.Equal(new[] { "LABEL_A", "LABEL_B" }, session.Reply(new GetAllPrintTemplateNamesCommand()).Response.TemplateNames);
                string labelB = Encoding.ASCII.GetString(session.Reply(new GetPrintTemplateCommand("LABEL_B")).Response.GetTemplate());
                // A template is returned exactly as the printer stores it.
                Assert.Equal(session.Printer.Templates[2], labelB);
                // An unknown name gives an empty template rather than an error, unlike
                // SetCurrentPrintTemplateNameCommand a few lines below.
                Assert.Empty(session.Reply(new GetPrintTemplateCommand("NO_SUCH")).Response.GetTemplate());
                session.Reply(new GetAllPrintTemplatesCommand());
                // The count is checked on a second call, so a repeated read must not add entries.
                Assert.Equal(2, session.Reply(new GetAllPrintTemplatesCommand()).Response.Templates.Count);

                Assert.Equal(ErrorCode.TemplateNotFound, session.Send(new SetCurrentPrintTemplateNameCommand("NO_SUCH")).ErrorCode);
                session.Reply(new SetCurrentPrintTemplateNameCommand("LABEL_B"));
                session.Device.Close();
                session.Device.SetupConnection(null);
                // The current name is read after a reconnect and must still be LABEL_B.
                Assert.Equal("LABEL_B", session.Reply(new GetCurrentPrintTemplateNameCommand()).Response.TemplateName);

                Collection<PrintTemplateField> fields = session.Reply(new GetStandardizedPrintTemplateCommand("LABEL_A")).Response.StandardizedTemplate;
                // Fields come back in template order, each typed by its kind: text, then barcode,
                // then the RFID tag.
                Assert.Equal(new[] { "TEXT1", "BAR1", "TAG" }, fields.Select(field => field.Name));
                Assert.Equal(100f, Assert.IsType<TextField>(fields[0]).Top);
                Assert.Equal("Barcode (CODE39 (Ratio 1:3)) Variable", Assert.IsType<BarcodeField>(fields[1]).Description);
                Assert.IsType<RfidField>(fields[2]);
                Assert.Contains("does not exist", session.Send(new GetStandardizedPrintTemplateCommand("NO_SUCH")).Details);

                session.Reply(new RemovePrintTemplateCommand("LABEL_A"));
                // Removing LABEL_A frees number 1, which leaves only LABEL_B's number 2.
                Assert.Equal(new[] { 2 }, session.Printer.Templates.Keys);
                Assert.Contains("does not exist", session.Send(new RemovePrintTemplateCommand("LABEL_A")).Details);

                // A field without a rotation command is read as not rotated.
                session.Reply(new AddPrintTemplateCommand(Encoding.ASCII.GetBytes(
                    "<A><YS,003></Y,PLAIN></X,1,1,TEXT1><H0100><V0100><L0101><XM><Z>".Replace("<", "\u001b").Replace(">", ""))));
                // The source above writes each command as '<' plus its letters and turns it into
                // ESC-prefixed commands, none of them a rotation command.
                PrintTemplateField plain = session.Reply(new GetStandardizedPrintTemplateCommand("PLAIN")).Response.StandardizedTemplate.Single();
                Assert.Equal(0, Assert.IsType<TextField>(plain).Rotation);
            }
        }

        [Fact]
        public void LabelsArePrintedFromTheCurrentTemplateWithIncrements()
        {
            using (PrinterSession session = new PrinterSession())
            {
                session.Reply(new AddPrintTemplateCommand(PrinterSession.Template("SHIP", 7)));
                Dictionary<string, string> data = new Dictionary<string, string> { { "TEXT1", "BOX-098" }, { "BAR1", "4711" } };
                // Each increment gives 1-based start and end positions, a step and a radix: digits
                // 5..7 of BOX-098 are 098, which steps by 1 to 099 and 100; digits 21..24 of the
                // tag data are 1AF8, which steps by 8 in hex to 1B00 and 1B08.
                Dictionary<string, FieldIncrementInfo> increments = new Dictionary<string, FieldIncrementInfo>
                {
                    { "TEXT1", new FieldIncrementInfo(5, 7, 1, FieldIncrementFormat.Decimal) },
                    { "TAG", new FieldIncrementInfo(21, 24, 8, FieldIncrementFormat.Hexadecimal) }
                };
                PrintLabel label = new PrintLabel(data, Encoding.ASCII.GetBytes("ID1"), Encoding.ASCII.GetBytes("3034257BF7194E4000001AF8"));
                session.Reply(new PrintTagCommand(label, 3, increments));

                // The labels can arrive after the reply, so the test waits up to five seconds for
                // three of them.
                Assert.True(session.Printer.WaitForLabels(3, 5000));
                List<PrinterStandIn.PrintedLabel> printed = session.Printer.Labels;
                Assert.All(printed, p => Assert.Equal(7, p.FormatNo));
                Assert.Equal(new[] { "BOX-098", "BOX-099", "BOX-100" }, printed.Select(p => p.Fields["TEXT1"]));
                // A field with no increment is repeated unchanged on every copy.
                Assert.All(printed, p => Assert.Equal("4711", p.Fields["BAR1"]));
                Assert.Equal(new[] { "3034257BF7194E4000001AF8", "3034257BF7194E4000001B00", "3034257BF7194E4000001B08" }, printed.Select(p => p.TagData));
                TagPrintedEvent[] events = session.Events.OfType<TagPrintedEvent>().ToArray();
                // There is one printed event per label, in print order, each with that label's tag
                // data and the unchanging tag id.
                Assert.Equal(printed.Select(p => p.TagData), events.Select(e => Encoding.ASCII.GetString(e.TagData)));
                Assert.All(events, e => Assert.Equal("ID1", Encoding.ASCII.GetString(e.TagId)));
            }
        }

        [Fact]
        public void PrintingNeedsACurrentTemplateAndOrderedIncrementPositions()
        {
            using (PrinterSession session = new PrinterSession())
            {
                PrintLabel label = new PrintLabel(new Dictionary<string, string> { { "TEXT1", "A1" } }, null, null);
                // No template has been added yet, so there is no current one to print from.
                Assert.Equal("No current print template", session.Send(new PrintTagCommand(label, 1, null)).Details);

                session.Reply(new AddPrintTemplateCommand(PrinterSession.Template("SHIP", 1)));
                Dictionary<string, FieldIncrementInfo> increments = new Dictionary<string, FieldIncrementInfo>
                {
                    { "TEXT1", new FieldIncrementInfo(2, 1, 1, FieldIncrementFormat.Decimal) }
                };
                // Start 2 after end 1 is a reversed range, which is refused as an invalid
                // parameter, and the next assert shows nothing was printed.
                Assert.Equal(ErrorCode.InvalidParameter, session.Send(new PrintTagCommand(label, 2, increments)).ErrorCode);
                Assert.Empty(session.Printer.Labels);
            }
        }
    }
}
