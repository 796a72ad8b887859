/*
 * Creates TCP links to devices and runs them. A shared factory hands out a new TcpTransport on
 * every call; the caller gives it TCP settings through Init and then calls Open. Open connects
 * within five seconds and starts a background thread that reads blocks from the socket and raises
 * PacketReceivedEvent with a copy of each block. The thread stops when the peer closes, a read
 * fails or Close disposes the client. Online is set on connect and cleared by Close, by a failed
 * Send or when the reader thread ends.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
    /// <summary>
    /// Gives the transport for a device: a TCP link, the one kind the comm layer asks for.
    /// </summary>
    public class TransportFactory
    {
        private static TransportFactory factory;
        private readonly ILogger logger;

        private TransportFactory(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Only the first call builds the factory, so its logger is kept; later calls get the same
        /// instance and their logger argument is not used.
        /// </summary>
        public static TransportFactory GetFactoryInstance(ILogger logger)
        {
            if (factory == null)
            {
                factory = new TransportFactory(logger);
            }
            return factory;
        }

        /// <summary>
        /// The settings are not read here; each call returns a fresh, unopened transport that still
        /// needs Init before Open.
        /// </summary>
        public ITransport GetTransport(TransportSettings settings)
        {
            return new TcpTransport(logger);
        }
    }

    /// <summary>
    /// TCP link to a device; a reader thread raises PacketReceivedEvent for each block received.
    /// </summary>
    public class TcpTransport : ITransport
    {
        /// <summary>
        /// In milliseconds, as Task.Wait takes it: 5000 gives the connect attempt five seconds.
        /// </summary>
        private const int ConnectTimeout = 5000;

        private readonly ILogger logger;
        private TcpTransportSettings settings;
        private TcpClient client;
        private NetworkStream stream;
        private Thread readerThread;
        private volatile bool online;

        public event CharReceivedEvent CharReceivedEvent;
        public event PacketReceivedEvent PacketReceivedEvent;

        public TcpTransport(ILogger logger)
        {
            this.logger = logger;
        }

        public bool Online
        {
            get { return online; }
        }

        public void Init(TransportSettings settings)
        {
            // Any settings that are not TcpTransportSettings make this cast throw
            // InvalidCastException.
            this.settings = (TcpTransportSettings)settings;
        }

        /// <summary>
        /// Connects and starts reading; a host that cannot be reached throws TransportException.
        /// </summary>
        public bool Open()
        {
            TcpClient newClient = new TcpClient();
            try
            {
                // Needs Init first, since the host and port come from settings. A refused or
                // failed connect surfaces as an AggregateException and is rewrapped with its inner
                // cause.
                if (!newClient.ConnectAsync(settings.Host, settings.Port).Wait(ConnectTimeout))
                {
                    throw new TransportException("Timed out connecting to " + settings);
                }
            }
            catch (AggregateException e)
            {
                newClient.Close();
                throw new TransportException("Could not connect to " + settings, e.InnerException);
            }
            catch (TransportException)
            {
                newClient.Close();
                throw;
            }
            client = newClient;
            stream = client.GetStream();
            // Online is set before the reader thread starts; if the thread ends at once, it clears
            // the flag afterwards rather than being overwritten by this line.
            online = true;
            readerThread = new Thread(new ThreadStart(Read));
            readerThread.Name = "TCP_TRANSPORT_READER";
            // A background thread does not keep the process alive on exit.
            readerThread.IsBackground = true;
            readerThread.Start();
            return true;
        }

        public void Close()
        {
            // Closing the client ends the reader thread's blocked Read, which then clears online
            // again.
            online = false;
            if (client != null)
            {
                client.Close();
            }
        }

        public void Send(byte[] byteData)
        {
            try
            {
                stream.Write(byteData, 0, byteData.Length);
                OnTxdone();
            }
            catch (Exception e)
            {
                // Any write failure marks the link offline and is rethrown as TransportException
                // with the original as cause.
                online = false;
                throw new TransportException("Sending to " + settings + " failed", e);
            }
        }

        public void OnTxdone()
        {
        }

        private void Read()
        {
            // The thread keeps its own reference, so a later Open that replaces stream does not
            // switch the stream this thread reads.
            NetworkStream readStream = stream;
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                // A return of 0 means the peer closed the connection, which ends the loop.
                while ((count = readStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The buffer is reused on the next read, so handlers get an exact-length copy.
                    // For a 10-byte read, data has length 10 and count is 10.
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    if (PacketReceivedEvent != null)
                    {
                        PacketReceivedEvent(this, new PacketReceivedEventArgs(data, count));
                    }
                }
            }
            catch (IOException e)
            {
                logger.Info("Connection to {0} ended: {1}", settings, e.Message);
            }
            catch (ObjectDisposedException)
            {
            }
            online = false;
        }
    }
}
