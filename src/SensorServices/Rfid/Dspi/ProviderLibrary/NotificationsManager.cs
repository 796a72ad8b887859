   /*
    * Turns raw tag data from reader layers into tag-read notifications raised against the device
    * the data came from. RegisterForEvents and UnregisterForEvents look up a device's reader layer
    * through the shared ConnectionManager and attach or detach a single handler delegate. When a
    * layer responds, that handler maps the layer back to its device through the same manager,
    * builds a TagReadEvent and raises NotificationEvent with the device as sender. If a device's
    * reader layer cannot be found, either call throws the connection-down exception.
    */
   namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
   {
   using System;
   using Microsoft.SensorServices.Rfid;
   using Microsoft.SensorServices.Rfid.Management;
   using Microsoft.SensorServices.Rfid.Utilities;

   public class NotificationsManager:IDisposable
      {
      private ConnectionManager connectionManager;
      /// <summary>
      /// A single delegate is reused for every reader layer, so the -= in UnregisterForEvents
      /// removes the same instance that RegisterForEvents added.
      /// </summary>
      private ReaderLayerResponseEventHandler eventHandler;
      /// <summary>
      /// Taken from the factory unless the second constructor supplies a logger.
      /// </summary>
      private ILogger logger = LoggerFactory.GetLoggerFactory().GetLogger();
      public event EventHandler<NotificationEventArgs> NotificationEvent;

      #region Constructors
      public NotificationsManager(ConnectionManager connectionManager)
         {
         this.connectionManager = connectionManager;
         this.eventHandler = new ReaderLayerResponseEventHandler(this.handleReaderLayerEvent);
         }

      public NotificationsManager(ConnectionManager connectionManager, ILogger logger)
        {
        this.logger = logger;
        this.connectionManager = connectionManager;
        this.eventHandler = new ReaderLayerResponseEventHandler(this.handleReaderLayerEvent);
        }
      #endregion

        public void RegisterForEvents(PhysicalDeviceProxy reader)
        {
            IReaderLayer readerLayer = this.connectionManager.GetReaderlayer(reader);

            if (readerLayer == null)
            {
                // As in UnregisterForEvents, a reader with no reader layer has a dropped connection.
                throw ConnectionManager.connectionDownException;
            }
            readerLayer.ResponseHandler += this.eventHandler;
        }

        public void UnregisterForEvents(PhysicalDeviceProxy reader)
        {
            IReaderLayer readerLayer = this.connectionManager.GetReaderlayer(reader);

            if (readerLayer != null)
            {
                readerLayer.ResponseHandler -= this.eventHandler;
            }
            else
            {
                throw ConnectionManager.connectionDownException;
            }
        }

      private void handleReaderLayerEvent(IReaderLayer source, ReaderLayerResponseEventArgs args)
         {
         PhysicalDeviceProxy reader = this.connectionManager.GetReader(source);

         // The level check means the message string is built only when Info logging is on.
         if (this.logger.CurrentLevel >= EventLevel.Info)
            {
            this.logger.Info("Received reader layer from reader " + reader + " event - id " + args.id + " data " + args.data);
            }

         System.IO.SensorServices.Rfid.Client.TagDataSelector selector = new System.IO.SensorServices.Rfid.Client.TagDataSelector();
         selector.IsId = true;
         selector.IsData = true;
         selector.IsTime = true;
         selector.IsType = true;
         // The selector asks for id, data, time and type, but not the numbering system identifier.
         selector.IsNumberingSystemIdentifier = false;

         // The event is stamped with the local time at which this handler runs.
         Microsoft.SensorServices.Rfid.TagReadEvent ev =
             new Microsoft.SensorServices.Rfid.TagReadEvent(args.id,
                                                            args.type,
                                                            args.data,
                                                            args.source,
                                                            DateTime.Now,
                                                            null,
                                                            selector);

         Notification notification = new Notification(ev);

         if (this.NotificationEvent != null)
            {
            this.NotificationEvent(reader, new NotificationEventArgs(notification));
            }
         }

      #region IDisposable Members

      /// <summary>
      /// Holds nothing to release; handlers stay attached to reader layers until
      /// UnregisterForEvents removes them.
      /// </summary>
      public void Dispose()
         {
         }

      #endregion
      }
   }
