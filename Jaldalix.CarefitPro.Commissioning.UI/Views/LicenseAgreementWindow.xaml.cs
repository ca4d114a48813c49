using System;
using System.Windows;

namespace Jaldalix.CarefitPro.Commissioning.UI.Views
{
    /// <summary>
    /// Shows the license agreement; closing the window any way but Accept counts as declined.
    /// </summary>
    public partial class LicenseAgreementWindow : Window
    {
        private bool _accepted;

        public LicenseAgreementWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised once, with the answer, when the window closes.
        /// </summary>
        public event Action<bool> OnClose;

        public bool AcceptDeclineResponse()
        {
            return _accepted;
        }

        private void AcceptClick(object sender, RoutedEventArgs e)
        {
            _accepted = true;
            Close();
        }

        private void DeclineClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            OnClose?.Invoke(_accepted);
        }
    }
}
