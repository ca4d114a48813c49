/*
 * Polls once a second on the UI thread for the cart device and for a running process named
 * ECartAgent. When the device is attached or removed, IsReady is raised and a
 * DeviceReadinessChangedMessage is sent. When the process appears, a message box is shown and the
 * program ends.
 */
using System;
using System.Dynamic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Threading;
using Jaldalix.CarefitPro.Common.Messages;
using Jaldalix.CarefitPro.Common.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using HidSharp;
using System.Diagnostics;


using NLog;

namespace Jaldalix.CarefitPro.Common.ViewModels
{
    public class DeviceConnectionViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private const int ScanDeviceIntervalMs = 1000;
        protected readonly DeviceService DeviceService;
        protected readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the last tick's result. It starts false, so an agent already running at startup is
        /// caught on the first tick.
        /// </summary>
        public bool previousBadgeReaderAgentActive { get; private set; }


        public DeviceConnectionViewModel(DeviceService deviceService)
        {
            this.DeviceService = deviceService;
            previousBadgeReaderAgentActive = false;



            // A DispatcherTimer ticks on the dispatcher thread, so the message box and the
            // property change below run there.
            var detectDeviceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(ScanDeviceIntervalMs)
            };
            detectDeviceTimer.Tick += detectDeviceTimer_Tick;
            detectDeviceTimer.Start();
        }

        public bool IsReady
        {
            get { return Device != null; }
        }

        public HidDevice Device { get; private set; }

        protected virtual void OnDeviceConnectedChanged()
        {
            RaisePropertyChanged(() => IsReady);
            Messenger.Default.Send(new DeviceReadinessChangedMessage());
        }

        private void detectDeviceTimer_Tick(object sender, EventArgs e)
        {
            var deviceConnected = Device != null;
            Device = DeviceService.GetDevice();
            // Only the connected state is compared: true XOR false means it changed. A swap
            // between two devices from one tick to the next changes Device but raises nothing.
            if (deviceConnected ^ Device != null) // XOR property value is differs
                OnDeviceConnectedChanged();


            bool badgeReaderAgentActive = false;

            // Check for Jaldalix Badge Reader Agent
            foreach(Process proc in  Process.GetProcesses())
            {
                // ProcessName has no .exe extension, and this match is exact and case-sensitive.
                if (proc.ProcessName.Equals("ECartAgent"))
                {
                    badgeReaderAgentActive = true;
                    break;
                }
            }


            // Acts only when the agent state differs from the last tick's.
            if ((previousBadgeReaderAgentActive ^ badgeReaderAgentActive) == true)
            {
                if (badgeReaderAgentActive == true)
                {
                    Logger.Error("Jaldalix Badge Reader Agent is now Active.");

                    string msgCaption = "ALERT...!!  Jaldalix Badge Reader Agent Active...!!";
                    string msgText = "\n\nPlease shutdown the Jaldalix Badge Reader Agent, and restart this Tool. \n\n\n\nClick OK to Exit this Tool.\n\n";
                    MessageBox.Show(msgText, msgCaption);
                    Logger.Error("Exiting application.");
                    // Ends the process at once with code -1, without returning to the timer.
                    Environment.Exit(-1);
                }
                else
                {
                    Logger.Info("Jaldalix Badge Reader Agent is now Inactive.");

                }
            }

            previousBadgeReaderAgentActive = badgeReaderAgentActive;

        }
    }
}
