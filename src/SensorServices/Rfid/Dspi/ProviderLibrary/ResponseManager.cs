/*
 * Queues command responses and delivers them from one background thread, raising ResponseEvent
 * with the reader as sender. AddResponse can be called from any thread. The dispatcher checks the
 * queue every despatchPeriod milliseconds and hands out at most one item per pass, so with a 100
 * ms period five queued responses take about half a second to deliver. Stop and Dispose clear the
 * run flag, and the thread leaves after its current sleep.
 */
namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
    using System;
    using System.Collections;
    using System.Threading;
    using System.IO.SensorServices.Rfid.Client;

    public class ResponseManager : IDisposable
    {
        private Thread responseDespatcher;
        private int despatchPeriod; // in milliseconds.
        private bool shouldRun = true;
        /// <summary>
        /// Non-generic queue of QueueItem, locked both when an item is added and when one is taken.
        /// </summary>
        private Queue responses = new Queue();

        class QueueItem
        {
            public readonly PhysicalDeviceProxy reader;
            public readonly string id;
            public readonly Command command;
            public readonly CommandError commandError;

            public QueueItem(
                 PhysicalDeviceProxy reader,
                 string id,
                 Command command,
                 CommandError commandError)
            {
                this.reader = reader;
                this.id = id;
                this.command = command;
                this.commandError = commandError;
            }
        }

        public ResponseManager(int despatchPeriod)
        {
            this.despatchPeriod = despatchPeriod;

            // Started in the constructor, so responses are delivered as soon as the object exists;
            // as a background thread it does not keep the process alive.
            this.responseDespatcher = new Thread(new ThreadStart(despatch));

            this.responseDespatcher.Name = "RESPONSE_DESPATCHER";
            this.responseDespatcher.IsBackground = true;
            this.responseDespatcher.Start();
        }


        public event EventHandler<ResponseEventArgs> ResponseEvent;

        public void AddResponse(PhysicalDeviceProxy reader, string id, Command command,
           CommandError commandError)
        {
           lock (this.responses)
           {
               responses.Enqueue(new QueueItem(reader, id, command, commandError));
           }
        }

        public void Stop()
        {
           // Stop does not wait for the thread, which ends only after finishing its current pass
           // and sleep.
           this.shouldRun = false;
           return;
        }

        private void despatch()
        {
           QueueItem qi;

           while (this.shouldRun)
           {
              if (responses.Count > 0)
              {
                 lock (this.responses)
                 {
                    qi = (QueueItem)this.responses.Dequeue();
                    // An item taken while no handler is attached is dropped rather than kept for
                    // later.
                    if (ResponseEvent != null)
                    {
                       // The error form of ResponseEventArgs is used only when an error was queued
                       // with the command.
                       if (qi.commandError != null)
                       {
                          // The handler runs inside the queue lock, so AddResponse on other
                          // threads waits until it returns.
                          this.ResponseEvent(qi.reader, 
                             new ResponseEventArgs(qi.command, qi.commandError));
                       }
                       else
                       {
                          this.ResponseEvent(qi.reader,
                             new ResponseEventArgs(qi.command));                      
                       }

                    }
                 }
              }
              Thread.Sleep(this.despatchPeriod);
           }
        }

        #region IDisposable Members

        public void Dispose()
        {
           this.shouldRun = false;

           // Give dispatcher some time to leave.
           Thread.Sleep(2 * this.despatchPeriod);


        }

        #endregion
    }
}
