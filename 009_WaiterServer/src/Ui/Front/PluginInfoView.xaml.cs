/*
 * Shows a connection QR code, the number of active license slots and the plugin version in a WPF
 * user control, and calls the supplied close action when its button is clicked.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using QRCoder;
using QRCoder.Xaml;
using Waiter.Shared.Resources;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Ui.Front
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public partial class PluginInfoView : UserControl
    {
        private readonly Action _closeAction;
        private readonly int _activeLicenseSlots;
        private readonly WaiterServerConfig _settingsDto;

        /// <summary>
        /// The fields are set before InitializeComponent because loading the markup raises
        /// OnInitialized, which reads them.
        /// </summary>
        public PluginInfoView(Action closeAction, int activeLicenseSlots, WaiterServerConfig settingsDto)
        {
            _activeLicenseSlots = activeLicenseSlots;
            _settingsDto = settingsDto;
            _closeAction = closeAction;
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs args)
        {
            base.OnInitialized(args);
            // Any failure while building the QR code or the labels is shown both in a message box
            // and in the error text; labels set before the failure keep their values.
            try
            {
                var qrCode = new XamlQRCode(QrConfiguration.GetQrCodeData(_settingsDto));
                
                // Renders a 170x170 vector image; the true argument draws the quiet zone around
                // the code.
                qrConnection.Source = qrCode.GetGraphic(
                    new System.Windows.Size(170,170),
                    true);
                
                activeLicenses.Content = $"{Translate.active_users} {_activeLicenseSlots}";
                title.Text = Translate.qr_title;
                version.Content = string.Format(Translate.Version, PluginInfo.Version);

                closeButton.Content = Translate.close.ToUpper();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                errorText.Text = ex.Message;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _closeAction.Invoke();
        }
    }
}
