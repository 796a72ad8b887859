/*
 * Checks tag data handling on both printer kinds, since the nx parameter runs each case with and
 * without it. A read before any write finds no tag, and written data is read back both through the
 * provider and from the printer. Tag commands that have no support are each refused as
 * unsupported.
 */
using System.IO.SensorServices.Rfid.Client;
using System.Text;
using Xunit;

namespace Telrivia.Tests
{
    public class TagTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WrittenTagDataIsReadBack(bool nx)
        {
            using (PrinterSession session = new PrinterSession(nx))
            {
                // Before any write the printer holds no tag, so the read reports TagNotFound.
                Assert.Equal(ErrorCode.TagNotFound, session.Send(new GetTagDataCommand()).ErrorCode);

                session.Reply(new WriteTagDataCommand(Encoding.ASCII.GetBytes("3034257BF7194E4000001A85")));
                byte[] read = session.Reply(new GetTagDataCommand()).Response.GetTagData();
                Assert.Equal("3034257BF7194E4000001A85", Encoding.ASCII.GetString(read));
                // The printer stores the same ASCII text that the command wrote.
                Assert.Equal("3034257BF7194E4000001A85", session.Printer.TagData);
            }
        }

        [Fact]
        public void UnsupportedTagCommandsAreRefused()
        {
            using (PrinterSession session = new PrinterSession())
            {
                foreach (Command command in new Command[] { new WriteIdCommand(), new GetTagsCommand(), new LockTagCommand(), new KillCommand() })
                {
                    Assert.Equal(ErrorCode.FunctionUnsupported, session.Send(command).ErrorCode);
                }
            }
        }
    }
}
