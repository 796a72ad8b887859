/*
 * Exercises the library's command converter and notifications manager, using test doubles in place
 * of a real reader. FakeReaderLayer forwards whatever tag events a test raises. TagsFunction,
 * RefusingFunction and HangingFunction are command handlers that the converter finds in this
 * assembly by their Command type; they cover a handler that succeeds, one that throws a command
 * error and one that runs longer than the converter waits. BrokenDevice fails its connection
 * check. The converter test queues commands and polls until four answers arrive, then checks their
 * order, sender and errors; the notifications test checks that only a registered device turns
 * layer events into tag read notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.SensorServices.Rfid.Client;
using System.Text;
using System.Threading;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary;
using Microsoft.SensorServices.Rfid.Management;
using Microsoft.SensorServices.Rfid.Utilities;
using Xunit;

namespace Telrivia.Tests
{
    /// <summary>
    /// A reader layer that raises the tag events a test gives it.
    /// </summary>
    public class FakeReaderLayer : IReaderLayer
    {
        public event ReaderLayerResponseEventHandler ResponseHandler;
        public bool Online { get { return true; } }
        public bool AsynchronousMode { get { return true; } }
        public void Open() { }
        public void Close() { }

        /// <summary>
        /// Invokes the handlers synchronously on the caller's thread, so a test can assert on their
        /// effects as soon as Raise returns; with no subscriber, nothing happens.
        /// </summary>
        public void Raise(ReaderLayerResponseEventArgs args)
        {
            if (ResponseHandler != null)
            {
                ResponseHandler(this, args);
            }
        }
    }

    /// <summary>
    /// Answers GetTagsCommand, refuses WriteIdCommand with its own error and never finishes KillCommand.
    /// </summary>
    public class TagsFunction : IRSPIFunction
    {
        /// <summary>
        /// Static, so the test can see afterwards which reader layer the converter's worker handed
        /// to the handler; the value is shared by every test in the process.
        /// </summary>
        public static IReaderLayer LastReader;

        public Type Command { get { return typeof(GetTagsCommand); } }
        public void init(ILogger logger) { }
        public Command createErrorResponse(Command command) { return command; }

        public Command handleCommand(Command command, IReaderLayer reader, Command2SynchronousCallsConverter callsConverter, ResponseManager responseManager)
        {
            LastReader = reader;
            return command;
        }
    }

    /// <summary>
    /// Re-implementing the interface explicitly swaps in a different command type and handler,
    /// while init and createErrorResponse are still inherited from TagsFunction.
    /// </summary>
    public class RefusingFunction : TagsFunction, IRSPIFunction
    {
        Type IRSPIFunction.Command { get { return typeof(WriteIdCommand); } }

        Command IRSPIFunction.handleCommand(Command command, IReaderLayer reader, Command2SynchronousCallsConverter callsConverter, ResponseManager responseManager)
        {
            // The details text "no id" is what the converter test expects to find on the
            // WriteIdCommand answer.
            throw new CommandProcessingException(new CommandError(ErrorCode.InvalidParameter, "no id", "3"));
        }
    }

    public class HangingFunction : TagsFunction, IRSPIFunction
    {
        Type IRSPIFunction.Command { get { return typeof(KillCommand); } }

        Command IRSPIFunction.handleCommand(Command command, IReaderLayer reader, Command2SynchronousCallsConverter callsConverter, ResponseManager responseManager)
        {
            // Sleeps far longer than the polling loop in the test waits, so the KillCommand answer
            // has to be the converter's timeout error and not this return value.
            Thread.Sleep(10000);
            return command;
        }
    }

    /// <summary>
    /// A device whose connection check fails.
    /// </summary>
    public class BrokenDevice : PhysicalDeviceProxy
    {
        /// <summary>
        /// The empty accessors make subscriptions to these events do nothing.
        /// </summary>
        public override event EventHandler<ResponseEventArgs> CmdResponseEvent { add { } remove { } }
        public override event EventHandler<NotificationEventArgs> DeviceNotificationEvent { add { } remove { } }
        public override DeviceInformation DeviceInformation { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Throwing here, rather than returning false, is the failure the converter is expected to
        /// absorb for this one command before it carries on with the rest.
        /// </summary>
        public override bool IsConnectionAlive() { throw new InvalidOperationException("connection check failed"); }
        public override void SetupConnection(AuthenticationInformation authenticationInfo) { throw new NotSupportedException(); }
        public override void Close() { throw new NotSupportedException(); }
        public override void SendMessage(Command command) { throw new NotSupportedException(); }
        public override void SendMessage(string sourceName, Command command) { throw new NotSupportedException(); }
        public override Collection<string> GetPropertyGroupNames() { throw new NotSupportedException(); }
        public override Dictionary<PropertyKey, RfidDevicePropertyMetadata> GetPropertyMetadata(string propertyGroupName) { throw new NotSupportedException(); }
        public override Collection<DeviceCapability> GetDeviceCapabilities() { throw new NotSupportedException(); }
        public override Dictionary<string, PropertyProfile> GetSources() { throw new NotSupportedException(); }
        public override FirmwareComparisonInformation CheckFirmwareCompatibility(string firmwareLocation) { throw new NotSupportedException(); }
        public override void Reboot() { throw new NotSupportedException(); }
    }

    public class LibraryTests
    {
        [Fact]
        public void ConverterRunsEachCommandThroughItsFunctionAndAnswersEveryOne()
        {
            using (PrinterSession session = new PrinterSession())
            {
                FakeReaderLayer layer = new FakeReaderLayer();
                ConnectionManager connections = new ConnectionManager(new Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia.SatoDeviceInformationComparer(), new ConsoleLogger(EventLevel.Off));
                // Links the printer device to the fake layer, and this link is what the handlers
                // later receive as their reader.
                connections.SetupConnection(session.Device, layer, null);
                ResponseManager responses = new ResponseManager(10);
                List<ResponseEventArgs> answered = new List<ResponseEventArgs>();
                List<object> senders = new List<object>();
                // Answers are raised from the converter's worker thread, so both lists are filled
                // under one lock to keep each sender paired with its answer.
                responses.ResponseEvent += (sender, e) => { lock (answered) { senders.Add(sender); answered.Add(e); } };
                // Handlers are looked up in the assembly that holds the test's function classes.
                Command2SynchronousCallsConverter converter = new Command2SynchronousCallsConverter(connections, responses, 500, 10, typeof(TagsFunction).Assembly);

                // A command whose connection check fails is dropped; the worker goes on with the rest.
                converter.convert(new BrokenDevice(), new GetTagsCommand());
                // The four commands cover each path: a handler that returns, one that throws, one
                // that hangs, and one with no handler at all.
                Command[] commands = { new GetTagsCommand(), new WriteIdCommand(), new KillCommand(), new LockTagCommand() };
                foreach (Command command in commands)
                {
                    converter.convert(session.Device, command);
                }
                // Polls for up to about five seconds (100 × 50 ms) and stops as soon as four
                // answers are in.
                for (int wait = 0; wait < 100 && answered.Count < 4; wait++)
                {
                    Thread.Sleep(50);
                }
                converter.Dispose();
                responses.Dispose();

                // Exactly these four answers are expected, in queue order: the BrokenDevice
                // command yields none, and the hanging command still answers before
                // LockTagCommand.
                Assert.Equal(commands, answered.ConvertAll(e => e.Command));
                // Every answer is raised with the printer device as its sender.
                Assert.All(senders, sender => Assert.Same(session.Device, sender));
                Assert.Null(answered[0].CommandError);
                Assert.Same(layer, TagsFunction.LastReader);
                Assert.Equal("no id", answered[1].CommandError.Details);
                Assert.Equal(ErrorCode.TimedOut, answered[2].CommandError.ErrorCode);
                // No class in the assembly handles LockTagCommand, so it is answered as
                // unsupported.
                Assert.Equal(ErrorCode.FunctionUnsupported, answered[3].CommandError.ErrorCode);
            }
        }

        [Fact]
        public void NotificationsManagerTurnsReaderLayerEventsIntoTagReadNotifications()
        {
            using (PrinterSession session = new PrinterSession(connect: false))
            {
                FakeReaderLayer layer = new FakeReaderLayer();
                ConnectionManager connections = new ConnectionManager(new Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia.SatoDeviceInformationComparer(), new ConsoleLogger(EventLevel.Off));
                NotificationsManager notifications = new NotificationsManager(connections, new ConsoleLogger(EventLevel.Off));
                object sender = null;
                Notification notification = null;
                notifications.NotificationEvent += (s, e) => { sender = s; notification = e.Notification; };

                // Before SetupConnection links a layer to the device, unregistering is refused as
                // a down connection.
                Assert.Throws<ConnectionDownException>(() => notifications.UnregisterForEvents(session.Device));
                connections.SetupConnection(session.Device, layer, null);
                notifications.RegisterForEvents(session.Device);
                // The asserts below show that the third argument becomes the tag data and the
                // fourth becomes the source.
                layer.Raise(new ReaderLayerResponseEventArgs(Encoding.ASCII.GetBytes("ID7"), "EPC", Encoding.ASCII.GetBytes("DATA"), "Antenna1"));

                Assert.Same(session.Device, sender);
                TagReadEvent tag = Assert.IsType<TagReadEvent>(notification.Event);
                Assert.Equal("DATA", Encoding.ASCII.GetString(tag.TagData));
                Assert.Equal("Antenna1", tag.Source);
                // The selector marks the event as carrying tag data.
                Assert.True(tag.Selector.IsData);

                notifications.UnregisterForEvents(session.Device);
                notification = null;
                // The id and data are null here; the notification must stay null, which shows that
                // layer events for the device are no longer forwarded.
                layer.Raise(new ReaderLayerResponseEventArgs(null, "EPC", null, "Antenna1"));
                Assert.Null(notification);
            }
        }
    }
}
