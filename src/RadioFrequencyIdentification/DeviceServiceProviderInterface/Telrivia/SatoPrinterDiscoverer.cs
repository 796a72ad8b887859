/*
 * Finds printers on the network on a background thread and reports each newly seen one through the
 * PrinterDiscovered event. StartDiscovery launches the thread, which runs a scan through
 * IxneVik.SATOGLFinder every discoveryInterval seconds. It raises Discovering before the scan call
 * and DiscoveringCompleted after it, then turns each result row into a PrinterInfo. A table keyed
 * by PrinterInfo holds when each printer was last seen, and only printers not yet in it raise
 * PrinterDiscovered. StopDiscovery clears the flag the loop polls, joins the thread and empties
 * the table, and TriggerDiscovery runs a set number of scans between the two.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
   public class PrinterInfo
   {
      internal string macAddress = "";
      internal IPAddress ipAddress = new IPAddress(0);
      internal string printerName = "";
      internal string printerType = "";

      public PrinterInfo()
      {
      }

      /// <summary>
      /// The same printer has the same MAC and IP address, so a printer found again is the same
      /// key in the discoverer's table.
      /// </summary>
      public override bool Equals(object obj)
      {
         PrinterInfo other = obj as PrinterInfo;
         return other != null && other.macAddress == macAddress && other.ipAddress.ToString() == ipAddress.ToString();
      }

      /// <summary>
      /// Built from the same MAC and IP text that Equals compares, so equal printers give equal
      /// hashes and the Hashtable finds a printer that is seen again.
      /// </summary>
      public override int GetHashCode()
      {
         return (macAddress + "|" + ipAddress.ToString()).GetHashCode();
      }
   }

   internal class SatoPrinterDiscoverer : IDisposable
   {
      /// <summary>
      /// Default number of seconds between scans, since Discovery compares it with elapsed
      /// TotalSeconds.
      /// </summary>
      internal const int DISCOVERY_INTERVAL = 60;


      private ILogger logger;
      public event PrinterDiscovered PrinterDiscovered;
      public event Discovering Discovering;
      public event DiscoveringCompleted DiscoveringCompleted;

      internal const string PropertyDiscoveryInterval = "Discovery Interval";

      public SatoPrinterDiscoverer(ILogger logger)
         : this(logger, DISCOVERY_INTERVAL)
      {

      }

      private Thread discoveryThread;
      /// <summary>
      /// The discovery loop polls this flag, so clearing it ends the loop after the current pass;
      /// TriggerDiscovery also watches it.
      /// </summary>
      private bool processDiscovery = false;
      public int discoveryInterval = DISCOVERY_INTERVAL;
      /// <summary>
      /// Maps each known PrinterInfo to the DateTime it was last found. It is guarded by its
      /// SyncRoot because the discovery thread writes it while StopDiscovery may clear it from
      /// another thread.
      /// </summary>
      private Hashtable printers = new Hashtable();

      /// <summary>
      /// Counts the scans completed since the last StartDiscovery; TriggerDiscovery reads it to
      /// know when to stop.
      /// </summary>
      private int discoveryCycle = 0;


      public SatoPrinterDiscoverer(ILogger logger, int discoveryInterval)
      {
         this.logger = logger;
         this.discoveryInterval = discoveryInterval;

         // Hands the logger to the finder used in Discovery before any scan runs.
         IxneVik.SATOGLFinder.SetLogger(logger);
      }

      #region IDisposable Members

      public void Dispose()
      {
         // Stops only while a discovery is running, so a second Dispose, or a Dispose after
         // StopDiscovery, does nothing more.
         if (processDiscovery)
         {
            StopDiscovery();
         }
      }

      #endregion

      /// <summary>
      /// This function of GL discoverey will be called when you want to make just one cycle of network scan for the SATO printer
      /// </summary>
      public void TriggerDiscovery(int triggerCycle)
      {
         // Returns at once if a discovery is already running, so this call does not stop a
         // continuous discovery.
         if (this.processDiscovery == true)
         {
            return;
         }
         StartDiscovery();

         // Waits until the thread has finished the cycles asked for, then stops it.
         while (processDiscovery && discoveryCycle < triggerCycle)
         {
            Thread.Sleep(100);
         }
         StopDiscovery();
      }

      public void StartDiscovery()
      {
         try
         {
            this.logger.Info("SatoGLPrinterDiscoverer, start discovery");
            // Reset here so that TriggerDiscovery counts cycles from this start only.
            this.discoveryCycle = 0;
            processDiscovery = true;
            this.discoveryThread = new Thread(new ThreadStart(Discovery));
            this.discoveryThread.Name = "GLDiscovery_Thread_Sato";
            this.discoveryThread.Start();

         }
         catch (Exception exc)
         {
            throw exc;
         }
      }

      public void StopDiscovery()
      {
         this.logger.Info("SatoGLPrinterDiscoverer, stop discovery");
         // Waits for the thread to finish the scan it is in, unless called from that thread by a
         // PrinterDiscovered handler. The known-printer table is then cleared, so the next start
         // reports every printer as new again.
         processDiscovery = false;
         if (discoveryThread != null && discoveryThread != Thread.CurrentThread)
         {
            discoveryThread.Join();
         }

         if (printers != null)
         {
            lock (printers.SyncRoot)
            {
               printers.Clear();
            }
         }
      }

      private void Discovery()
      {
         // MinValue makes the first pass scan at once. After that the loop polls every 100 ms
         // until discoveryInterval seconds have passed since the last scan ended: with 60, a scan
         // ending at second 0 is followed by one at about second 60.
         DateTime discoveryTime = DateTime.MinValue;
         int nCount;
         List<string[]> al_printer;
         for (int i; processDiscovery == true; )
         {
            if ((DateTime.Now - discoveryTime).TotalSeconds < discoveryInterval)
            {
               Thread.Sleep(100);
               continue;
            }

            nCount = 0;

            if (null != Discovering)
            {
               Discovering();
            }

            Thread.Sleep(100);

            this.logger.Info("GLDiscovery, call search print server api");
            // Discover returns how many printers it found, and ResultList holds one string array
            // per printer, indexed below by the eResultIdx values.
            nCount = IxneVik.SATOGLFinder.Discover();
            al_printer = IxneVik.SATOGLFinder.ResultList;

            this.logger.Info("GLDiscovery, " + nCount.ToString() + " print server(s) found");

            if (null != DiscoveringCompleted)
            {
               DiscoveringCompleted();
            }

            Thread.Sleep(100);

            for (i = 0; i < nCount; i++)
            {
               PrinterInfo information = new PrinterInfo();
               information.printerName = al_printer[i][(int)IxneVik.eResultIdx.eName];
               information.printerType = al_printer[i][(int)IxneVik.eResultIdx.eType];
               // Colons in the MAC address become dashes, so 00:11:22:33:44:55 is stored as
               // 00-11-22-33-44-55. This is the form PrinterInfo compares and the form the
               // provider uses as the device id.
               information.macAddress = al_printer[i][(int)IxneVik.eResultIdx.eMAC].Replace(':', '-');
               information.ipAddress = IPAddress.Parse(al_printer[i][(int)IxneVik.eResultIdx.eIP]);

               lock (this.printers.SyncRoot)
               {
                  if (this.IsPrinterExist(information) == true)
                  {
                     // A printer that is already known only has its last-seen time refreshed and
                     // raises no event.
                     this.printers[information] = DateTime.Now;
                  }
                  else
                  {
                     this.printers.Add(information, DateTime.Now);

                     this.logger.Info("SatoGLPrinterDiscoverer, new printer found. Name : {0}, Type : {1}, Mac addr : {2}, Ip addr : {3}",
                           information.printerName, information.printerType, information.macAddress, information.ipAddress.ToString());
                     if (null != this.PrinterDiscovered)
                     {
                        // Raised on the discovery thread while the table lock is held; a handler
                        // that calls StopDiscovery skips the Join because of the thread check
                        // there.
                        this.PrinterDiscovered(information);
                     }

                     Thread.Sleep(100);
                  }
               }
            }

            // Taken after the scan and its events, so the interval counts from the end of one pass
            // to the start of the next.
            discoveryTime = DateTime.Now;
            discoveryCycle++;
            if (discoveryCycle >= Int32.MaxValue)
            {
               // Wraps the count back to zero at Int32.MaxValue.
               discoveryCycle = 0;
            }
         }
      }

      /// <summary>
      /// Looks up a known printer by its MAC address alone and tells whether it was seen within the
      /// last 30 seconds; it returns false when the MAC address is not in the table.
      /// </summary>
      private bool IsValidPrinter(PrinterInfo information)
      {
         foreach (Object key in this.printers.Keys)
         {
            PrinterInfo printInfo = ((PrinterInfo)key);
            if (printInfo.macAddress == information.macAddress)
            {
               DateTime lastFind = (DateTime)this.printers[printInfo];
               return (DateTime.Now - lastFind).TotalSeconds <= 30.0;
            }
         }

         return false;
      }

      private bool IsPrinterExist(PrinterInfo information)
      {
         // PrinterInfo's Equals compares the MAC and IP addresses.
         return this.printers.ContainsKey(information);
      }
   }
}
