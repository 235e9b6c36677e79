/*
 * Serves the web admin pages for the waiter server: the home page, the settings form, the
 * licensing page, a QR code image, and a check of the card-loyalty POS connection. Settings are
 * read from the options monitor's current value. A save follows a fixed order: build a config from
 * the posted form, check the card-loyalty POS address if that loyalty type is chosen, copy the
 * form-controlled fields onto the current config, write it, then render the settings view again.
 * Form errors and connection failures come back to the caller as plain message strings rather than
 * as thrown exceptions.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Infrastructure.Servers.Card5;
using Microsoft.Extensions.Options;
using Nancy;
using Nancy.Extensions;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using QRCoder;
using Brarovo.Front.Api;
using Sentry;
using WaiterServer.Application.Licensing.UserLicensing;
using WaiterServer.Application.Sections;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.SelfHost.WebAdmin.Pages.Index;
using WaiterServer.SelfHost.WebAdmin.SeedWork;
using Waiter.Shared.Enums;

namespace WaiterServer.SelfHost.WebAdmin.Controllers
{
    public partial class IndexController : WebAdminController
    {
        private readonly IOptionsMonitor<WaiterServerConfig> _optionsMonitor;
        private readonly IUserLicenseService          _userLicenseService;
        private readonly Card5PosConnectionChecker    _card5PosConnectionChecker;
        private readonly ISectionsRepository          _sectionsRepository;

        public IndexController(
            IOptionsMonitor<WaiterServerConfig> optionsMonitor,
            IUserLicenseService                 userLicenseService,
            Card5PosConnectionChecker           card5PosConnectionChecker,
            ISectionsRepository                 sectionsRepository,
            IOperationService                   operationService)
        {
            _optionsMonitor            = optionsMonitor;
            _userLicenseService        = userLicenseService;
            _card5PosConnectionChecker = card5PosConnectionChecker;
            _sectionsRepository        = sectionsRepository;
            _operationService          = operationService;
        }

        public Task<Negotiator> GetHome(INancyModule module)
        {
            var index = IndexModel.Create();
            return Task.FromResult(module.View["wwwroot/html/Index.html", index]);
        }

        public Task<Negotiator> GetSettings(INancyModule module)
        {
            // Anonymous view model for the settings page. HasDiscountApply is true when at least
            // one section has FiscalChequeBeforePaymentEnabled set, and false when there are no
            // sections. Cultures are the specific cultures, sorted by English name.
            var model = new
            {
                ServerConfiguration           = _optionsMonitor.CurrentValue,
                HasDiscountApply              = _sectionsRepository.GetSections().Any(x => x.FiscalChequeBeforePaymentEnabled),
                CultureInfos                  = CultureInfo.GetCultures(CultureTypes.SpecificCultures).OrderBy(x => x.EnglishName).Select(x => new {x.Name, x.EnglishName}),
                CardPaymentTypes              = Card5PaymentProcessor.GetPaymentTypes().Select(x => new {x.Id, x.Name}),
                IikoPaymentTypes              = PluginContext.Operations.GetPaymentTypes().Select(x => new {x.Id, x.Name}),
                IikoPriceCategories           = PluginContext.Operations.GetPriceCategories()
            };
            return Task.FromResult(module.View["wwwroot/html/ApiV8Settings.html", model]);
        }

        public Task<Negotiator> GetLicensingView(INancyModule module)
        {
            return Task.FromResult(module.View["wwwroot/html/Licensing.html", _userLicenseService]);
        }

        public Task<Response> GetQr()
        {
            var serverConfig = _optionsMonitor.CurrentValue;
            // The single Size query value is used for both width and height, so the QR image is
            // always square.
            int parsedSize = Request.Query["Size"];

            return Task.FromResult((Response) new TextResponse(
                new SvgQRCode(QrConfiguration.GetQrCodeData(serverConfig, _operationService))
                    .GetGraphic(new Size(parsedSize, parsedSize), false, SvgQRCode.SizingMode.WidthHeightAttribute),
                "image/svg+xml"));
        }

        public async Task<object> SaveSettings(INancyModule module)
        {
            try
            {
                // The form is read against the current config so that fields the chosen loyalty
                // type doesn't own keep their stored values.
                var settingsFromWeb     = GetSettingsFromWeb(_optionsMonitor.CurrentValue);
                // Runs before SaveConfig. If the POS check fails, the exception skips the save and
                // its message is returned below.
                await ValidateCardLoyalty(settingsFromWeb.Loyalty.CardLoyalty).ConfigureAwait(false);
                WaiterServerConfig.SaveConfig(CombineConfigurations(settingsFromWeb));

                // The one-second pause comes before GetSettings reads the options monitor again,
                // so the returned view shows whatever the monitor holds after the pause.
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(true);
                return await GetSettings(module);
            }
            catch (Exception e)
            {
                // Any failure is returned as its message text, for example an unknown
                // CheckinReaderType in the form or a failed POS connection.
                return e.Message;
            }
        }

        public async Task<object> ResetSettings(INancyModule module)
        {
            try
            {
                // Writes a default-constructed config. Unlike a save, this replaces every setting,
                // not just the fields that the form controls.
                WaiterServerConfig.SaveConfig(new WaiterServerConfig());

                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                return await GetSettings(module);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private async Task ValidateCardLoyalty(CardLoyaltySystem cardLoyalty)
        {
            // Only the card loyalty system is checked here; other loyalty types are saved without
            // a connection test.
            if (cardLoyalty.Enabled)
            {
                var exceptionMessage = await TryConnectToPos(cardLoyalty.Url).ConfigureAwait(false);
                // A null result from TryConnectToPos means the connection worked; any text is an
                // error message.
                if (exceptionMessage != null) throw new Exception(exceptionMessage);
            }
        }

        private WaiterServerConfig CombineConfigurations(WaiterServerConfig settingsFromWeb)
        {
            // Only the fields below are taken from the form. Every other property of the current
            // config keeps its value, and this updated config is what gets saved.
            var serverConfig = _optionsMonitor.CurrentValue;
            serverConfig.DefaultDishArticul                  = settingsFromWeb.DefaultDishArticul;
            serverConfig.Payment                             = settingsFromWeb.Payment;
            serverConfig.CardOnEntryEnabled                  = settingsFromWeb.CardOnEntryEnabled;
            serverConfig.CheckinReaderType                   = settingsFromWeb.CheckinReaderType;
            serverConfig.RequestEstimatedNumberOfGuests      = settingsFromWeb.RequestEstimatedNumberOfGuests;
            serverConfig.Loyalty                             = settingsFromWeb.Loyalty;
            serverConfig.AddOrderOrigin                      = settingsFromWeb.AddOrderOrigin;
            serverConfig.Region                              = settingsFromWeb.Region;
            serverConfig.PriceCategoryId                     = settingsFromWeb.PriceCategoryId;
            serverConfig.PrintFiscalChequeBy                 = settingsFromWeb.PrintFiscalChequeBy;

            return serverConfig;
        }

        private WaiterServerConfig GetSettingsFromWeb(WaiterServerConfig currentConfig)
        {
            // ChosenLoyalty picks one loyalty type from "card", "external", "externalData" or
            // "loyaltyPlant"; each helper below tests for one of these values.
            bool IsCardEnabled() => Request.Form.ChosenLoyalty == "card";
            // For "external" the URL comes from the form, and for "externalData" it is cleared to
            // empty. For any other choice, such as "card", the stored external URL is kept.
            string GetExternalDataUrl()
            {
                if (IsExternalLoyaltyEnabled()) return Request.Form.ExternalLoyaltyUrl;
                if (IsExternalDataLoyaltyEnabled()) return string.Empty;
                return currentConfig.Loyalty.ExternalLoyalty.Url;
            }

            bool IsExternalLoyaltyEnabled() => Request.Form.ChosenLoyalty == "external";
            bool IsExternalDataLoyaltyEnabled() => Request.Form.ChosenLoyalty == "externalData";

            FiscalizationMethod printFiscalChequeBy = default;

            // Form values are dynamic and are converted to the property types on assignment.
            return new WaiterServerConfig
            {
                Region                              = Request.Form.Region,
                DefaultDishArticul                  = Request.Form.DefaultDishArticul,
                CheckinReaderType                   = Enum.Parse(typeof(CheckinReaderType), Request.Form.CheckinReaderType),
                AddOrderOrigin                      = Request.Form.AddOrderOrigin,
                RequestEstimatedNumberOfGuests      = Request.Form.RequestEstimatedNumberOfGuests,
                Payment                             = new Payment
                {
                    MoneyToBeAccountedForByWaiterEnabled = Request.Form.MoneyToBeAccountedForByWaiterEnabled,
                    CashPaymentTypesEnabled              = Request.Form.CashPaymentTypesEnabled
                },
                Loyalty                             =
                {
                    CardLoyalty  = new CardLoyaltySystem
                    {
                        Url                  = Request.Form.Card5PosUrl,
                        Enabled              = IsCardEnabled(),
                        BonusPaymentTypeId   = IsCardEnabled() ? Request.Form.CardLoyaltyBonusPaymentTypeId : currentConfig.Loyalty.CardLoyalty.BonusPaymentTypeId,
                        DepositPaymentTypeId = IsCardEnabled() ? Request.Form.CardLoyaltyDepositPaymentTypeId : currentConfig.Loyalty.CardLoyalty.DepositPaymentTypeId,
                    },
                    ExternalLoyalty = new ExternalLoyaltyConfiguration
                    {
                        Url                  = GetExternalDataUrl(),
                        Enabled              = IsExternalLoyaltyEnabled() || IsExternalDataLoyaltyEnabled(),
                        BonusPaymentTypeId   = IsExternalLoyaltyEnabled() ? Request.Form.ExternalLoyaltyBonusPaymentTypeId : currentConfig.Loyalty.ExternalLoyalty.BonusPaymentTypeId,
                        DepositPaymentTypeId = IsExternalLoyaltyEnabled() ? Request.Form.ExternalLoyaltyDepositPaymentTypeId : currentConfig.Loyalty.ExternalLoyalty.DepositPaymentTypeId,
                        WaiterPin            = currentConfig.Loyalty.ExternalLoyalty.WaiterPin
                    },
                    LoyaltyPlant    = new LoyaltyPlantSystem
                    {
                        Url                  = Request.Form.ChosenLoyalty == "loyaltyPlant" ? Request.Form.LoyaltyPlantUrl : "",
                        Enabled              = Request.Form.ChosenLoyalty == "loyaltyPlant"
                    }
                },
                CardOnEntryEnabled                  = Request.Form.CardOnEntryEnabled,
                PriceCategoryId                     = Request.Form.PriceCategoryId,
                PrintFiscalChequeBy                 = Enum.TryParse(Request.Form.FiscalizationMethod, out printFiscalChequeBy)
                    ? printFiscalChequeBy
                    : currentConfig.PrintFiscalChequeBy
            };
        }

        public async Task<object> CheckCard()
        {
            // The whole request body, read as UTF-8, is the POS address. A null result from
            // TryConnectToPos becomes the success text, and otherwise the error message is
            // returned.
            return await TryConnectToPos(Request.Body.AsString(Encoding.UTF8)).ConfigureAwait(false) ?? "Connected to POS server.";
        }

        /// <summary>
        /// Returns null on success, or the exception message on failure. Each failure is also
        /// reported to Sentry before its message is returned.
        /// </summary>
        private async Task<string?> TryConnectToPos(string posServerAddress)
        {
            try
            {
                await _card5PosConnectionChecker.CheckConnection(posServerAddress).ConfigureAwait(false);
                return null;
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
                return e.Message;
            }
        }
    }
}
