/*
 * Fills an information panel from translated strings: a title laid out in the reading direction of
 * the active culture, a QR code built from the server configuration, the active license count, the
 * plugin version and an optional enabled-features line. All filling happens once, in
 * OnInitialized. Closing is left to the callback handed in by the owner, which the close button
 * invokes.
 */
using System;
using System.Threading;
using System.Windows;
using Brarovo.Front.Api;
using Sentry;
using Waiter.Shared.Resources;
using WaiterServer.Application;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;
using XamlQRCode = QRCoder.XamlQRCode;

namespace WaiterServer.FrontUI
{
    public partial class PluginInfoView
    {
        private readonly Action _closeAction;
        private readonly int _activeLicenseSlots;
        private readonly WaiterServerConfig _configuration;
        private readonly IOperationService _operationService;

        /// <summary>
        /// Fields are assigned before InitializeComponent because loading the XAML finishes
        /// initialization and raises OnInitialized, which already reads them.
        /// </summary>
        public PluginInfoView(Action closeAction, int activeLicenseSlots, WaiterServerConfig configuration, IOperationService operationService)
        {
            _activeLicenseSlots = activeLicenseSlots;
            _configuration = configuration;
            _closeAction = closeAction;
            _operationService = operationService;
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs args)
        {
            base.OnInitialized(args);

            // An exception in any step skips the steps after it, so later labels keep their XAML
            // content. The error is shown to the user and reported to Sentry instead of escaping
            // the view.
            try
            {
                SetupTitle();
                SetupQr();
                SetupEnabledFeaturesText();

                ActiveLicenses.Content = $"{Translate.active_users} {_activeLicenseSlots}";
                Version.Content = string.Format(Translate.Version, PluginInfo.Version);
                CloseButton.Content = Translate.close;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                SentrySdk.CaptureException(ex);
            }
        }

        private void SetupTitle()
        {
            Title.Text = Translate.qr_title;
            Title.FlowDirection = GetFlowDirection();
        }

        private static FlowDirection GetFlowDirection()
        {
            // Translate.Culture wins when it is set; otherwise the thread UI culture decides. A
            // right-to-left language mirrors the title.
            return (Translate.Culture ?? Thread.CurrentThread.CurrentUICulture).TextInfo.IsRightToLeft
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;
        }

        private void SetupQr()
        {
            var content = QrConfiguration.GetQrCodeData(_configuration, _operationService);
            var xamlQRCode = new XamlQRCode(content);
            // The code is drawn at 170 by 170 units, with the quiet border around it.
            QrConnection.Source = xamlQRCode.GetGraphic(new Size(170, 170), drawQuietZones: true);
        }

        private void SetupEnabledFeaturesText()
        {
            var text = GetEnabledFeaturesText();
            EnabledFeatures.Content = text;
            // Empty text collapses the label so it takes no layout space.
            EnabledFeatures.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string GetEnabledFeaturesText()
        {
            return FeatureFlags.DxBxIntegrationEnabled ? "DxBx integration enabled" : string.Empty;
        }

        private void OnClosedButtonClick(object sender, RoutedEventArgs e)
        {
            _closeAction.Invoke();
        }
    }
}
