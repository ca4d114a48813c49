/*
 * Base WPF application that lets one instance run per application name, using a named mutex taken
 * in OnStartup, and logs startup, exit and unhandled exceptions through NLog. A second instance
 * shows a message box and shuts down with exit code -1 before any handler is attached.
 */
using System;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Threading;
using NLog;

namespace Jaldalix.CarefitPro.Common
{
    public class AppBase : Application
    {
        /// <summary>
        /// Static, so there is one mutex per process; it is taken at startup and closed in OnExit.
        /// </summary>
        private static Mutex _mutex;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly string _applicationName;

        static AppBase()
        {
            // Captures the dispatcher of the thread that first touches this type, so that thread
            // must be the UI thread.
            DispatcherHelper.Initialize();
        }
        public AppBase(string applicationName)
        {
            this._applicationName = applicationName;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            bool isNew;
            // Asks to own a mutex named after the application; isNew is false when that name
            // already exists, which means another instance holds it.
            _mutex = new Mutex(true, _applicationName, out isNew);

            if (!isNew)
            {
                _logger.Info("Another application instance is already running");
                MessageBox.Show("Another application instance is already running", _applicationName, MessageBoxButton.OK);
                Current.Shutdown(-1);
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += ApplicationDomainUnhandledException;
            DispatcherUnhandledException += ApplicationDispatcherUnhandledException;
            _logger.Info("Application started");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            _mutex.Close();
            _logger.Info("Application closed");
        }

        private void ApplicationDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Only logs; e.Handled stays false, so WPF's normal handling of the exception follows.
            _logger.Error(e.Exception, "Application dispatcher unhandled exception has been thrown");

        }

        private void ApplicationDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            if (e.IsTerminating)
                _logger.Error(exception, "Application domain unhandled exception has been thrown, application will be terminated");
            else
                _logger.Error(exception, "Application domain unhandled exception has been thrown");

        }
    }

}
