/*
 * Empty MVVM Light message types that carry no data; each one signals an event by its type alone.
 */
using GalaSoft.MvvmLight.Messaging;

namespace Jaldalix.CarefitPro.Common.Messages
{
    public class GoogleCloudLoginUpdateMessage : MessageBase { }
    public class WidgetsCleanupMessage : MessageBase { }
    public class DeviceReadinessChangedMessage : MessageBase { }


    public class ShutdownMessage : MessageBase { }
    public class WlanWriteMessage : MessageBase { }
}
