/*
 * Turns queued commands into synchronous calls on provider functions, one at a time, each with a
 * timeout. The constructor finds IRSPIFunction implementations in the provider assembly, keys them
 * by command type and starts a background loop thread. convert only enqueues. The loop dequeues
 * one item per period, checks the reader's connection, copies the item into shared fields and runs
 * processMessage on a new worker thread, waiting up to timeout. Worker and loop both report
 * through ResponseManager.AddResponse. The responseAdded flag, guarded by lock(this), keeps them
 * from both answering one command.
 */
using System;
using System.Collections;
using System.IO.SensorServices.Rfid.Client;
using System.Reflection;
using System.Threading;

using Microsoft.SensorServices.Rfid.Management;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
    public class Command2SynchronousCallsConverter : IDisposable
    {
        /// <summary>
        /// This is only the initial Hashtable capacity; more functions still fit.
        /// </summary>
        private const int INITIAL_FUNCTIONS_SIZE = 13;
        /// <summary>
        /// Maps a command's Type to its handler. If two handlers declare the same Type, the one
        /// scanned later overwrites the first.
        /// </summary>
        private Hashtable commands2Functions;
        /// <summary>
        /// commandToProcess and messageOwner hand work from the loop to the worker. The loop sets
        /// them before starting the worker, then blocks in Join while it runs.
        /// </summary>
        private Command commandToProcess;
        private Queue requests = new Queue();
        private PhysicalDeviceProxy messageOwner;
        /// <summary>
        /// Reset before each worker starts and set under lock(this) together with AddResponse. The
        /// loop reads it under the same lock after a timeout.
        /// </summary>
        private bool responseAdded;
        /// <summary>
        /// Cleared by stop and Dispose. The loop checks it once per iteration, so it exits only
        /// after the current command and the sleep that follows.
        /// </summary>
        private bool shouldRun = true;

        private ConnectionManager connectionManager;
        private ResponseManager responseManager;

        private Thread requestProcessor;
        
        /// <summary>
        /// Milliseconds given to Thread.Join for each command.
        /// </summary>
        private int timeout;
        /// <summary>
        /// Milliseconds the loop sleeps after every iteration.
        /// </summary>
        private int requestThreadPeriod;
        
        private ILogger logger = LoggerFactory.GetLoggerFactory().GetLogger();
        
        /// <summary>
        /// Each matching type needs a public parameterless constructor, because CreateInstance is
        /// called by full name. init runs before the function is registered. The loop thread starts
        /// here, so convert can be used as soon as construction returns.
        /// </summary>
        public Command2SynchronousCallsConverter(ConnectionManager connectionManager, ResponseManager responseManager, int timeout, int requestThreadPeriod, Assembly providerAssembly)
        {
            this.timeout = timeout;
            this.requestThreadPeriod = requestThreadPeriod;

            this.connectionManager = connectionManager;
            this.responseManager = responseManager;

            if (commands2Functions == null)
            {
                commands2Functions = new Hashtable(INITIAL_FUNCTIONS_SIZE);
                Type[] types = providerAssembly.GetTypes();

                foreach (Type t in types)
                {
                    // Interfaces and abstract types are skipped because CreateInstance cannot
                    // build them.
                    if (!t.IsInterface && !t.IsAbstract && typeof(IRSPIFunction).IsAssignableFrom(t))
                    {
                        IRSPIFunction rspiFunction = (IRSPIFunction)providerAssembly.CreateInstance(t.FullName);
                        rspiFunction.init(logger);
                        commands2Functions[rspiFunction.Command] = rspiFunction;
                    }
                }

                requestProcessor = new Thread(new ThreadStart(processMessages));
                requestProcessor.Name = "REQUEST_PROCESSOR";
                // A background thread does not keep the process alive at shutdown.
                requestProcessor.IsBackground = true;
                requestProcessor.Start();
            }
        }
        /// <summary>
        /// The loop reads this value for each command, so a change applies from the next command
        /// on.
        /// </summary>
        public int Timeout
        {
            get {return this.timeout;}
            set { this.timeout = value; } 
        }

        /// <summary>
        /// Returns at once. The result arrives later through ResponseManager, not through this
        /// call.
        /// </summary>
        public void convert(PhysicalDeviceProxy reader, Command command)
        {
            lock (requests)
            {
                requests.Enqueue(new QueueItem(reader, command));
            }
        }

        /// <summary>
        /// Only clears the flag and does not wait for the loop to end.
        /// </summary>
        public void stop()
        {
            shouldRun = false;
        }


        /// <summary>
        /// Runs on a worker thread. Each outcome, whether result, unsupported,
        /// CommandProcessingException or other exception, adds a response under lock(this) and sets
        /// responseAdded.
        /// </summary>
        private void processMessage()
        {
            try
            {
                Command command = commandToProcess;
                logger.Error("Entered the DSPI library function ProcessMessage for command {0}",command.Id);
                PhysicalDeviceProxy reader = messageOwner;

                try
                {
                    // The lookup uses the exact runtime type, so a subclass of a registered
                    // command type finds no handler.
                    IRSPIFunction function = (IRSPIFunction)commands2Functions[command.GetType()];
                    if (function != null)
                    {
                        Command commandResponse = function.handleCommand(command, connectionManager.GetReaderlayer(reader), this, responseManager);
                        lock (this)
                        {
                            responseManager.AddResponse(reader, command.Id, commandResponse, null);
                            responseAdded = true;
                        }
                    }
                    else
                    {
                        logger.Error("Message " + command + " from reader " + reader.DeviceInformation.DeviceId + "  is unsupported");
                        lock (this)
                        {
                            // The original command is sent back, carrying a FunctionUnsupported
                            // error.
                            responseManager.AddResponse(reader, command.Id, command, new CommandError(ErrorCode.FunctionUnsupported, null, ErrorCode.FunctionUnsupported.Value.ToString()));
                            responseAdded = true;
                        }
                    }
                }
                catch (CommandProcessingException cpe)
                {
                    logger.Error("There was a commandprocessingException for the command {0}", command.Id);
                    lock (this)
                    {
                    // A function throws CommandProcessingException to choose the CommandError
                    // reported for its command.
                    responseManager.AddResponse(reader, command.Id, command, cpe.CommandError);
                    responseAdded = true;
                    }
                }
                catch (Exception e)
                {
                    // A ThreadAbortException comes from the loop's timeout abort. No response is
                    // added here, so the loop's TimedOut response is the only one.
                    if (!(e is ThreadAbortException))
                    {
                        logger.Error("Message " + command + " from reader " + reader.DeviceInformation.DeviceId + "  throwed an exception: " + e.Message);
                        // The stack trace is logged only at Verbose level.
                        if(logger.CurrentLevel >= EventLevel.Verbose)
                        {
                            logger.Info(e.StackTrace);
                        }
                       
                        lock (this)
                        {
                            responseManager.AddResponse(reader, command.Id, command, new CommandError(ErrorCode.UnknownError, e.Message, ErrorCode.UnknownError.Value.ToString()));
                            responseAdded = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logged, not rethrown: an exception left unhandled on this thread would end the
                // whole process.
                logger.Fatal("Internal server Error " + e);
            }
        }
        /// <summary>
        /// Handles one item per iteration, then sleeps. With a period of 100 ms, at most 10
        /// commands a second are processed, fewer when commands take time.
        /// </summary>
        private void processMessages()
        {
            while (shouldRun)
            {
                try
                {
                    // Count is read without the lock and serves only as a hint. Dequeue takes the
                    // same lock as Enqueue, and only this thread dequeues.
                    if (requests.Count > 0)
                    {
                        QueueItem queueItem = null;
                        lock (requests)
                        {
                            queueItem = (QueueItem)requests.Dequeue();
                        }
                        if (queueItem != null)
                        {
                            messageOwner = queueItem.reader;
                            // If the reader's connection is not alive, the command is dropped and
                            // no response is added.
                            if (messageOwner.IsConnectionAlive())
                            {
                                commandToProcess = queueItem.command;
                                responseAdded = false; //default setting.
                                Thread thread = new Thread(new ThreadStart(processMessage));
                                thread.Start();
                                // Join returns false once timeout milliseconds pass with the
                                // worker still running.
                                if (!thread.Join(timeout))
                                {
                                    lock (this)
                                    {
                                        // With a 5000 ms timeout, a handler that finishes at 4999
                                        // ms makes Join return true. One that responds at 5001 ms,
                                        // before this lock is taken, leaves responseAdded true, so
                                        // it is not aborted and no TimedOut response is added.
                                        if (!responseAdded) 
                                        {
                                            thread.Abort();
                                            responseManager.AddResponse(messageOwner, commandToProcess.Id, commandToProcess, new CommandError(ErrorCode.TimedOut, null, ErrorCode.TimedOut.Value.ToString()));
                                            logger.Error("Message " + commandToProcess + " from reader " + messageOwner.DeviceInformation.DeviceId + "  timed out");
                                        }
                                        else
                                        {
                                            // The response is already in, but the worker may still
                                            // be unwinding. It gets 1 ms more before being
                                            // aborted.
                                            if (!thread.Join(1))
                                            {
                                                thread.Abort();
                                            }
                                            if(logger.CurrentLevel >= EventLevel.Verbose)
                                                logger.Info("Message " + commandToProcess + " from reader " + messageOwner.DeviceInformation.DeviceId + "  executed.");
                                        }
                                    }
                                }
                                else
                                {
                                    if (logger.CurrentLevel >= EventLevel.Verbose)
                                    {
                                        logger.Info("Message " + commandToProcess +
                                                        " from reader " +
                                                        messageOwner.DeviceInformation.DeviceId + "  executed.");
                                        logger.Error("Completed ProcessMessages for command {0}", commandToProcess.Id);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The failed command is dropped; the worker goes on with the next one.
                    logger.Error("command processor exception {0}", e);
                }

                // The loop sleeps even after handling a command, which sets the pace of the queue.
                Thread.Sleep(requestThreadPeriod);
            }
        }

               
        /// <summary>
        /// Pairs a reader with its command so both are dequeued together.
        /// </summary>
        private class QueueItem
        {
            public readonly PhysicalDeviceProxy reader;
            public readonly Command command;

            public QueueItem(PhysicalDeviceProxy reader, Command command)
            {
                this.reader = reader;
                this.command = command;
            }
        }

        /// <summary>
        /// Sleeps two periods to give the loop, which sleeps one period per iteration, time to see
        /// the cleared flag. It does not join the thread, so a command that runs longer is not
        /// waited for.
        /// </summary>
        public void Dispose()
        {
            shouldRun = false;
            Thread.Sleep(2 * requestThreadPeriod);
        }
    }

    /// <summary>
    /// The CommandError carried here becomes the error in the command's response.
    /// </summary>
    public class CommandProcessingException : Exception
    {
        CommandError commandError;

        public CommandError CommandError
        {
            get { return commandError; }
        }
        public CommandProcessingException(CommandError commandError)
        {
            this.commandError = commandError;
        }
    }
}
