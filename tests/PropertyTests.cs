/*
 * Checks device properties through get and set commands sent over a live printer session. Get
 * wraps a property key in a get command and returns the value from the successful reply. Set
 * returns the command error, so a test can expect null on success or compare the error details.
 * The tests cover reading every group, writes that are read back or reach the printer, refusals, a
 * dropped connection, and a whole profile that is applied and read back.
 */
using System.IO.SensorServices.Rfid.Client;
using System.Threading;
using Xunit;

namespace Telrivia.Tests
{
    public class PropertyTests
    {
        private static object Get(PrinterSession session, string group, string name)
        {
            return session.Reply(new GetPropertyCommand(new PropertyKey(group, name))).Response.Property.PropertyValue;
        }

        private static CommandError Set(PrinterSession session, string group, string name, object value)
        {
            return session.Send(new SetPropertyCommand(new EntityProperty(new PropertyKey(group, name), value)));
        }

        [Fact]
        public void EachPropertyReadsWhatThePrinterAndConnectionGive()
        {
            using (PrinterSession session = new PrinterSession())
            {
                Assert.Equal("SATO", Get(session, "General", "Vendor"));
                Assert.Equal("V1.2.3-STANDIN", Get(session, "General", "Firmware version"));
                // The supported list holds both protocols, while the in-use list holds only the
                // printer's current one.
                Assert.Equal(new[] { "EPC Class 1", "GEN 2" }, Get(session, "RF", "Air Protocols Supported"));
                Assert.Equal(new[] { "GEN 2" }, Get(session, "RF", "Air Protocols In Use"));
                Assert.Equal(8000, Get(session, "Command", "Request Timeout"));
                Assert.Equal("127.0.0.1", Get(session, "Network", "IP Address"));
                // A single-property read gives the port as text, whereas AppliedProfileIsReadWhole
                // compares the profile entry with the port number itself.
                Assert.Equal(session.Printer.Port.ToString(), Get(session, "Network", "Command Port"));
                Assert.Equal(new[] { "TCP" }, Get(session, "Network", "Supported Transport Types"));
            }
        }

        [Fact]
        public void SetPropertiesAreReadBack()
        {
            using (PrinterSession session = new PrinterSession())
            {
                Assert.Null(Set(session, "Command", "Request Timeout", 5000));
                Assert.Equal(5000, Get(session, "Command", "Request Timeout"));
                Assert.Null(Set(session, "General", "Name", "Dock 4"));
                Assert.Equal("Dock 4", Get(session, "General", "Name"));

                // A single string and a one-element array are both accepted as the new value, and
                // a later read returns an array either way.
                Assert.Null(Set(session, "RF", "Air Protocols In Use", "EPC Class 1"));
                Assert.Equal("EPC Class 1", session.Printer.AirProtocolInUse);
                Assert.Null(Set(session, "RF", "Air Protocols In Use", new[] { "GEN 2" }));
                Assert.Equal("GEN 2", session.Printer.AirProtocolInUse);
                Assert.Null(Set(session, "RF", "Air Protocols In Use", "EPC Class 1"));
                Assert.Equal(new[] { "EPC Class 1" }, Get(session, "RF", "Air Protocols In Use"));
                // 'EPC Class 0' reaches the printer and is answered with a NAK, whereas 'Class 9'
                // is refused by name; neither request changes the protocol in use, as the next
                // assert shows.
                Assert.Equal("NAK response from the printer", Set(session, "RF", "Air Protocols In Use", "EPC Class 0").Details);
                Assert.Equal("Wrong air protocol specified 'Class 9'", Set(session, "RF", "Air Protocols In Use", "Class 9").Details);
                Assert.Equal("EPC Class 1", session.Printer.AirProtocolInUse);

                // After the printer stops, the loop retries a set for up to about five seconds (50
                // × 100 ms) until one fails, because the drop need not be noticed at once; the
                // failure must be ConnectionDown.
                session.Printer.Stop();
                CommandError down = null;
                for (int wait = 0; wait < 50 && down == null; wait++)
                {
                    Thread.Sleep(100);
                    down = Set(session, "General", "Location", "Dock 5");
                }
                Assert.Equal(ErrorCode.ConnectionDown, down.ErrorCode);
            }
        }

        [Fact]
        public void AppliedProfileIsReadWhole()
        {
            using (PrinterSession session = new PrinterSession())
            {
                PropertyProfile profile = new PropertyProfile("site");
                profile.Add(new PropertyKey("General", "Location"), "Warehouse 2");
                profile.Add(new PropertyKey("General", "Description"), "Outbound labels");
                profile.Add(new PropertyKey("Command", "Request Timeout"), 6000);
                // Only three properties are applied, but the profile read back afterwards must
                // hold all of them with the new values.
                session.Reply(new ApplyPropertyProfileCommand(profile));

                PropertyProfile current = session.Reply(new GetCurrentPropertyProfileCommand()).Response.PropertyProfile;
                Assert.Equal("Warehouse 2", current[new PropertyKey("General", "Location")]);
                Assert.Equal("Outbound labels", current[new PropertyKey("General", "Description")]);
                Assert.Equal(6000, current[new PropertyKey("Command", "Request Timeout")]);
                Assert.Equal(session.Printer.Port, current[new PropertyKey("Network", "Command Port")]);
                // 11 is the full count of device properties, the same as GetPropertyMetadata(null)
                // in the provider tests, so the current profile covers every property and not only
                // the three applied.
                Assert.Equal(11, current.Count);

                // Applying the whole profile that was read back must succeed and leave the air
                // protocol at its earlier value.
                session.Reply(new ApplyPropertyProfileCommand(current));
                Assert.Equal("GEN 2", session.Printer.AirProtocolInUse);
            }
        }
    }
}
