/*
 * Tests the firmware upgrade command against a temporary folder of four upgrade files. A
 * successful upgrade must deliver their contents in boot, 1, 2, 3 order, report progress that
 * rises from 0 to 1, and reboot the printer once. A session opened with nx: true refuses the
 * command, and a missing part is named in the error. The constructor writes the folder fresh for
 * each test and Dispose deletes it recursively, so every test starts with all four files present.
 */
using System;
using System.IO;
using System.IO.SensorServices.Rfid.Client;
using System.Linq;
using Microsoft.SensorServices.Rfid;
using Xunit;

namespace Telrivia.Tests
{
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// The GUID in the folder name keeps test instances from sharing a folder, since xUnit
        /// builds a new instance, and so a new folder, for each test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "rpu-" + Guid.NewGuid().ToString("N"));

        public FirmwareTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "GL4_BOOT.RPU"), "BOOT-MODULE");
            File.WriteAllText(Path.Combine(folder, "GL4_1.RPU"), new string('1', 2500));
            File.WriteAllText(Path.Combine(folder, "GL4_2.RPU"), "SECOND-PART");
            File.WriteAllText(Path.Combine(folder, "GL4_3.RPU"), "THIRD-PART");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UpgradeSendsTheFourFilesReportsProgressAndReboots()
        {
            using (PrinterSession session = new PrinterSession())
            {
                session.Reply(new UpgradeFirmwareCommand(folder));

                // The expected content is the four file bodies joined with no separator in boot,
                // 1, 2, 3 order, so both the order and the completeness of the transfer are
                // checked.
                Assert.Equal("BOOT-MODULE" + new string('1', 2500) + "SECOND-PARTTHIRD-PART", session.Printer.FirmwareReceived);
                Assert.Equal(1, session.Printer.Reboots);
                float[] progress = session.Events.OfType<FirmwareUpgradeProgressEvent>().Select(e => e.PercentComplete).ToArray();
                Assert.Equal(0f, progress.First());
                Assert.Equal(1f, progress.Last());
                // Comparing the list with a sorted copy of itself asserts that the reported
                // progress never goes down between events.
                Assert.Equal(progress.OrderBy(p => p), progress);

                // A direct reboot afterwards adds exactly one to the same counter, so the earlier
                // count of 1 came from the upgrade itself.
                session.Device.Reboot();
                Assert.Equal(2, session.Printer.Reboots);
            }
        }

        [Fact]
        public void UpgradeNamesAMissingFileAndIsRefusedByAnNXPrinter()
        {
            using (PrinterSession session = new PrinterSession(nx: true))
            {
                // All four files are still present here, so this refusal comes from the printer
                // kind and not from a file check.
                Assert.Equal("Command not supported for CLNX printer", session.Send(new UpgradeFirmwareCommand(folder)).Details);
                File.Delete(Path.Combine(folder, "GL4_2.RPU"));
                // Once a part is gone, the missing-file message replaces the printer-kind refusal,
                // so the files are checked first; the message ends with a quoted wildcard pattern
                // for the missing part.
                Assert.EndsWith("*2.RPU'", session.Send(new UpgradeFirmwareCommand(folder)).Details);
                // Neither refused attempt sent any firmware bytes or rebooted, so the only reboot
                // counted below is the direct one.
                Assert.Equal("", session.Printer.FirmwareReceived);
                session.Device.Reboot();
                Assert.Equal(1, session.Printer.Reboots);
            }
        }
    }
}
