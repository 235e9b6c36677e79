/*
 * Plugin entry point. The constructor reads appSettings into StaticConfig, builds the shared
 * services (REST client, order binding service, user search, order store and submit), and wires
 * the handlers and observers that use them. Each disposable goes into one set, which Dispose
 * releases. The logger and config statics must be set before the services that read them are
 * built. A background task later asks the server for QR settings and may add one more handler. Any
 * failure in the constructor is logged and rethrown, so the host sees the plugin fail to load.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Owin.Hosting;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Fenvera;
using Brarovo.Front.Api.Fenvera.Core;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;
using Brarovo.Front.Api.Fenvera.Core.WPF;
using Brarovo.Front.Api.Fenvera.Handlers;
using Brarovo.Front.Api.Fenvera.Observers;
using Brarovo.Front.Api.Fenvera.Payment;
using Brarovo.Front.Api.Fenvera.Services;

namespace Brarovo.Front.Api.Fenvera
{
    [PluginLicenseModuleId(78050918)]
    public class Plugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Holds every object the plugin must release, including the optional binding server host.
        /// Because it is a set, adding the same instance twice keeps one entry.
        /// </summary>
        private readonly HashSet<IDisposable> _disposables = new HashSet<IDisposable>();

        private readonly RestApi _client;
        private readonly FakeGuestService _fakeGuestService;
        private readonly PaymentRemover _paymentRemover;
        private readonly IOrderBindingService _bindingService;
        private readonly FindUserService _findUserService;
        private readonly StoreOrderService _storeOrderService;
        private readonly SubmitOrderService _submitOrderService;

        /// <summary>
        /// PIN that FakeGuestService and PaymentRemover pass to AuthenticateByPin for the edits
        /// they commit.
        /// </summary>
        public static string AdminPin => "<ADMIN_PIN>";

        public Plugin()
        {
            try
            {
                PluginContext.Log.Info("Plugin constructor started");

                var authorization = ConfigurationManager.AppSettings["Authorization"];
                var baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
                // Must be set before CreateBindingService and RestApi, both of which receive
                // StaticLogger.Logger.
                StaticLogger.Logger = new Logger();
                StaticConfig.PaymentName = ConfigurationManager.AppSettings["PaymentName"];
                StaticConfig.CertificatePaymentTypeName = ConfigurationManager.AppSettings["CertificatePaymentName"];
                // bool.Parse throws when a key is missing or its value is not a boolean. The catch
                // below logs that error and rethrows, so the plugin does not start.
                StaticConfig.IsCertificatePlugin = bool.Parse(ConfigurationManager.AppSettings["IsCertificatePlugin"]);
                StaticConfig.TerminalGroupId = PluginContext.Operations.GetHostTerminalsGroup().Id;
                StaticConfig.IsAddGuestIconEnabled = bool.Parse(ConfigurationManager.AppSettings["IsAddGuestIconEnabled"]);
              
                _fakeGuestService = new FakeGuestService(StaticConfig.IsAddGuestIconEnabled);
                _paymentRemover = new PaymentRemover();
                // Created before the handlers because they all share this one binding service
                // instance.
                _bindingService = CreateBindingService();
                _disposables.Add(_client = new RestApi(authorization, baseUrl, StaticLogger.Logger));
                _findUserService = new FindUserService(_client);
                _storeOrderService = new StoreOrderService(_client);
                _submitOrderService = new SubmitOrderService(_bindingService, _client, _storeOrderService, StaticConfig.PaymentName);
                _disposables.Add(new OrderSplittedByCashRegistersHandler(_bindingService));
                _disposables.Add(new ExternalPayment(_bindingService, _client, _findUserService, StaticConfig.PaymentName, StaticConfig.CertificatePaymentTypeName));
                _disposables.Add(new NavigatingToPaymentScreenHandler(_bindingService, _paymentRemover));
                _disposables.Add(new OrderChangedObserver(_bindingService, _storeOrderService, _submitOrderService));
                _disposables.Add(new EditOrderScreenButtonsInitializer(_bindingService, _client, _findUserService, _fakeGuestService, StaticConfig.PaymentName));
                _disposables.Add(new BillChequeExtender(StaticConfig.PaymentName, StaticConfig.CertificatePaymentTypeName, PluginContext.Operations, PluginContext.Notifications, _client, _bindingService));
                _disposables.Add(new PluginsMenuButtonsInitializer(StaticLogger.Logger, _client, StaticConfig.IsCertificatePlugin));

                // The task is not awaited, so the constructor finishes while the QR settings
                // request may still be running.
                Task.Run(InitializeQrInCashCheque);

                ShowPluginStartedNotification();

                PluginContext.Log.Info("Плагин успешно запущен");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Ошибка инициализации плагина", ex);
                throw;
            }
        }

        private void ShowPluginStartedNotification()
        {
            // The version comes from the plugin assembly. Certificate mode replaces both the
            // message and the title.
            var message = $"Fenvera Plugin успешно запущен. {Assembly.GetAssembly(typeof(Plugin)).GetName().Version}";
            var title = "Brarovo.Front.Api.Fenvera Plugin";

            if (StaticConfig.IsCertificatePlugin)
            {
                message = $"Fenvera Certificate Plugin успешно запущен. {Assembly.GetAssembly(typeof(Plugin)).GetName().Version}";
                title = "Brarovo.Front.Api.FenveraCertificate Plugin";
            }

            PluginContext.Operations.AddNotificationMessage(message, title);
        }

        private async Task InitializeQrInCashCheque()
        {
            try
            {
                var response = await _client.PrintQrForm(CancellationToken.None);
                // A non-OK response is only logged; Data is still assigned below.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    PluginContext.Log.Error(response.Content);
                }
                QrLink.Instance = response.Data;

                // The cash-cheque handler is registered only when the server asks for the QR to be
                // printed without loyalty. It is added to the set so Dispose releases it.
                if (QrLink.Instance.PrintWhenNoLoyalty)
                {
                    _disposables.Add(new CashChequePrintingHandler(_bindingService, StaticConfig.PaymentName));
                }
            }
            catch (Exception e)
            {
                // Any failure here, including one from reading the response data, is logged and
                // never reaches the host.
                PluginContext.Log.Error($"Ошибка инициализации печати QR в кассовом чеке", e);
            }
        }

        /// <summary>
        /// Picks the binding store from two optional settings. IsBindingServer true plus
        /// BindingServerUrl starts a local OWIN host at that URL and also returns a client for it.
        /// A URL alone returns only the client. No URL returns the in-memory service whatever
        /// IsBindingServer says. An unparsable IsBindingServer counts as false.
        /// </summary>
        private IOrderBindingService CreateBindingService()
        {
            string url = null;
            bool isBindingServer = false;

            if (ConfigurationManager.AppSettings.AllKeys.Contains("IsBindingServer"))
                bool.TryParse(ConfigurationManager.AppSettings["IsBindingServer"], out isBindingServer);
            if (ConfigurationManager.AppSettings.AllKeys.Contains("BindingServerUrl"))
                url = ConfigurationManager.AppSettings["BindingServerUrl"];


            if (isBindingServer && !string.IsNullOrEmpty(url))
            {
                try
                {
                    _disposables.Add(WebApp.Start<Startup>(url));
                    PluginContext.Log.Info("BindingServer успешно запущен => url:" + url);
                }
                catch (Exception ex)
                {
                    // A failed server start is only logged, and the client below is still pointed
                    // at the URL.
                    PluginContext.Log.Error("Ошибка запуска BindingServer", ex);
                }
            }

            if (string.IsNullOrEmpty(url))
                return new MemoryCasheOrderBindingService();

            return new ClientOrderBindingService(url, StaticLogger.Logger);
        }

        /// <summary>
        /// Disposes each entry and swallows errors, so one failing Dispose does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            foreach (var disposable in _disposables)
            {
                try
                {
                    disposable.Dispose();
                }
                catch { }
            }
        }
    }
}
