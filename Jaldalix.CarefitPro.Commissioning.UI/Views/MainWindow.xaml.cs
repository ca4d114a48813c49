/*
 * The window takes the Wi-Fi view model from the "Locator" resource once it is built, copies each
 * password box's text into that model as the user types, and empties a box when the model's
 * matching value becomes empty. Once closed, it broadcasts a ShutdownMessage.
 */
using System;
using System.ComponentModel;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Jaldalix.CarefitPro.Commissioning.UI.ViewModels;
using Jaldalix.CarefitPro.Common.Messages;
using Jaldalix.CarefitPro.Common.ViewModels;

namespace Jaldalix.CarefitPro.Commissioning.UI.Views
{
    /// <summary>
    /// The main window. A PasswordBox can't be bound, so its text is handed on here, and the boxes
    /// follow the view model when it clears the passwords.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly WlanViewModel _wlanViewModel;

        public MainWindow()
        {
            InitializeComponent();
            // The lookup comes after InitializeComponent so that the window's resources are
            // loaded; FindResource throws if no "Locator" resource is found.
            _wlanViewModel = ((ViewModelLocator)FindResource("Locator")).WlanViewModel;
            _wlanViewModel.PropertyChanged += WlanViewModelPropertyChanged;
        }

        private void PasswordBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The check stops the view model from being set again to the text it already holds.
            if (_wlanViewModel.Password != PasswordBox.Password)
                _wlanViewModel.Password = PasswordBox.Password;
        }

        private void PasswordConfirmationBoxPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_wlanViewModel.PasswordConfirmation != PasswordConfirmationBox.Password)
                _wlanViewModel.PasswordConfirmation = PasswordConfirmationBox.Password;
        }

        private void WlanViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a null or empty value reaches a box. Any other value the view model sets is
            // never copied into it, so the box only ever holds what the user typed.
            if (e.PropertyName == nameof(WlanViewModel.Password) && string.IsNullOrEmpty(_wlanViewModel.Password))
                PasswordBox.Clear();
            if (e.PropertyName == nameof(WlanViewModel.PasswordConfirmation) && string.IsNullOrEmpty(_wlanViewModel.PasswordConfirmation))
                PasswordConfirmationBox.Clear();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The message is sent on the process-wide default messenger after base.OnClosed, so
            // every ShutdownMessage recipient hears of it only once the window has closed.
            Messenger.Default.Send(new ShutdownMessage());
        }
    }
}
