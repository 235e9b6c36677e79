/*
 * Serves the admin web pages (home, settings, licensing), an SVG QR code built from the current
 * configuration, and the handlers that save settings and test a Card5 POS address. Saving binds
 * the submitted form into a WaiterServerConfig and fills its nested sections from named form keys.
 * It then rejects the form if more than one loyalty system is enabled, and checks the Card5 POS
 * connection when card loyalty is on. Only if both checks pass are the submitted fields copied
 * onto the live configuration from _optionsMonitor and saved. The settings page is then rendered
 * again from the current value.
 */
using System;
using System.Threading.Tasks;
using Nancy;
using Nancy.ModelBinding;
using WaiterServer.Infrastructure.ConfigJson;
using Microsoft.Extensions.Options;
using WaiterServer.Application.UserLicensing;
using WaiterServer.Application.WebApi.Controllers;
using Nancy.Responses.Negotiation;
using Nancy.Responses;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using QRCoder;
using System.Drawing;
using Nancy.Extensions;
using System.Text;
using WaiterServer.Application.Integrations.Card5;


namespace WaiterServer.Ui.Web.Pages.Index
{
	public class IndexController : PluginController
	{
		private readonly IOptionsMonitor<WaiterServerConfig> _optionsMonitor;
		private readonly ILicenseService _licenseService;
		public IndexController(IOptionsMonitor<WaiterServerConfig> optionsMonitor, ILicenseService licenseService)
		{
			_optionsMonitor = optionsMonitor;
			_licenseService = licenseService;
		}
		
		/// <summary>
		/// Renders the home page with a freshly created IndexModel; no configuration or license
		/// state is passed to it.
		/// </summary>
		public Task<Negotiator> GetHome(INancyModule module)
		{
			var body = IndexModel.Create();
			return Task.FromResult(module.View["wwwroot/html/Index.html",body]);
		}
		
		public Task<Negotiator> GetSettings(INancyModule module)
		{
			return Task.FromResult(module.View["wwwroot/html/Settings.html", _optionsMonitor.CurrentValue]);
		}

		public Task<Negotiator> GetLicensingView(INancyModule module)
		{
			return Task.FromResult(module.View["wwwroot/html/Licensing.html", _licenseService]);
		}
		
		public Task<Response> GetQr()
		{
			// The QR image is square, with Size taken from the query string and used for both
			// width and height.
			int size = Request.Query["Size"];
			var qrCode = new SvgQRCode(_optionsMonitor.CurrentValue.GetQrCodeData());
			var qrCodeImgSvg = qrCode.GetGraphic(new Size(size, size), false);

			var response = new TextResponse(qrCodeImgSvg, "image/svg+xml");
			return response.AsTask();
		}

		public async Task<object> SaveSettings(INancyModule module)
		{
			// Binding fills the top-level fields, and the lines below then take the nested
			// sections from specific form keys. The form key names differ from the property names,
			// for example DefaultSectionName feeds QueueKiller.SectionName.
			var settingsFromWeb = module.Bind<WaiterServerConfig>();

			settingsFromWeb.RequestEstimatedNumberOfGuests = Request.Form["RequestEstimatedNumberOfGuests"];
			settingsFromWeb.Payment.OrderPaymentEnabled = Request.Form["OrderPaymentEnabled"];
			settingsFromWeb.QueueKiller = new QueueKiller
			{
				SectionName = Request.Form["DefaultSectionName"],
				TableNumber = Request.Form["DefaultTableNumber"]
			};
			settingsFromWeb.Loyalty.CardLoyalty = new CardLoyaltySystem
			{
				Url = Request.Form["Card5PosUrl"],
				Enabled = Request.Form["CardEnabled"]
			};
			settingsFromWeb.Loyalty.ExternalLoyalty = new ExternalLoyaltySystem
			{
				Url = Request.Form["ExternalLoyaltyUrl"],
				Enabled = Request.Form["ExternalLoyaltyEnabled"]
			};
			settingsFromWeb.Loyalty.LoyaltyPlant = new LoyaltyPlantSystem
			{
				Url = Request.Form["LoyaltyPlantUrl"],
				Enabled = Request.Form["LoyaltyPlanEnabled"]
			};

			// Example: card and external loyalty both checked gives a count of 2, so the text
			// message is returned and nothing is saved.
			if (CountEnabledLoyaltys(settingsFromWeb) > 1)
			{
				return "There must not be more than one loyalty system enabled at the same time.";
			}

			var card5Settings = settingsFromWeb.Loyalty.CardLoyalty;

			if(card5Settings.Enabled)
			{
				// The POS address is tested only when card loyalty is enabled, so an unreachable
				// URL blocks saving in that case alone.
				var connectionResult = TryConnectToPos(card5Settings.Url, out var CardPosConnectionMessage);
				if (connectionResult is false)
				{
					return CardPosConnectionMessage ?? string.Empty;
				}
			}

			// UpdateSettings merges into the current configuration, and SaveConfig then persists
			// that merged object.
			WaiterServerConfig.SaveConfig(UpdateSettings(settingsFromWeb));
			
			// The settings view returned after this delay reads _optionsMonitor.CurrentValue.
			await Task.Delay(2000).ConfigureAwait(true);
			return await GetSettings(module);
		}
		
		public Task<object> CheckCard()
		{
			// The raw UTF-8 request body is treated as the POS URL. Only the message goes back to
			// the caller; the true, false or null result is discarded.
			var url = Request.Body.AsString(Encoding.UTF8);
			var result = TryConnectToPos(url, out var message);
			return Task.FromResult((object)message);
			
		}
		
		
		/// <summary>
		/// Returns null for a blank address, false for a non-absolute or non-http URI (https is
		/// rejected) or a failed check, and true on success. The check blocks the calling thread
		/// until it finishes.
		/// </summary>
		public static bool? TryConnectToPos(string serverAddress, out string message)
		{
			if (string.IsNullOrWhiteSpace(serverAddress))
			{
				message = "WaiterServer: POS Server Address is empty";
				return null;
			}

			var url = Uri.TryCreate(serverAddress, UriKind.Absolute, out var uri)
				&& uri.Scheme == Uri.UriSchemeHttp
				? uri
				: null;
			
			if (url == null)
			{
				message = $"WaiterServer: {serverAddress} - invalid Url address.";
				return false;
			}

			try
			{
				Card5PosHttpContext.CheckConnection(url).GetAwaiter().GetResult();
				message = "Connected to POS server.";
				return true;
			}
			catch (Exception e)
			{
				message = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Copies only the listed fields onto CurrentValue; any other configuration field keeps its
		/// current value. LoyaltyPlant is assigned as a whole object, while card and external
		/// loyalty copy only Url and Enabled.
		/// </summary>
		private WaiterServerConfig UpdateSettings(WaiterServerConfig settingsFromWeb)
		{
			var newSettings = _optionsMonitor.CurrentValue;
			newSettings.DefaultDishArticul = settingsFromWeb.DefaultDishArticul;
			newSettings.QueueKiller.SectionName = settingsFromWeb.QueueKiller.SectionName;
			newSettings.QueueKiller.TableNumber = settingsFromWeb.QueueKiller.TableNumber;
			newSettings.Payment.OrderPaymentEnabled = settingsFromWeb.Payment.OrderPaymentEnabled;
			newSettings.CardOnEntryEnabled = settingsFromWeb.CardOnEntryEnabled;
			newSettings.CheckinReaderType = settingsFromWeb.CheckinReaderType;
			newSettings.RequestEstimatedNumberOfGuests = settingsFromWeb.RequestEstimatedNumberOfGuests;
			newSettings.ShowQuickMenuFirst = settingsFromWeb.ShowQuickMenuFirst;
			newSettings.Loyalty.CardLoyalty.Url = settingsFromWeb.Loyalty.CardLoyalty.Url;
			newSettings.Loyalty.CardLoyalty.Enabled = settingsFromWeb.Loyalty.CardLoyalty.Enabled;
			newSettings.Loyalty.ExternalLoyalty.Url = settingsFromWeb.Loyalty.ExternalLoyalty.Url;
			newSettings.Loyalty.ExternalLoyalty.Enabled = settingsFromWeb.Loyalty.ExternalLoyalty.Enabled;
			newSettings.Loyalty.LoyaltyPlant = settingsFromWeb.Loyalty.LoyaltyPlant;
			return newSettings;
		}

		/// <summary>
		/// Adds one for each enabled loyalty system among the three, so the result ranges from 0 to
		/// 3.
		/// </summary>
		internal static int CountEnabledLoyaltys(WaiterServerConfig settings)
		{
			var result = 0;

			result += settings.Loyalty.ExternalLoyalty.Enabled ? 1 : 0;
			result += settings.Loyalty.CardLoyalty.Enabled ? 1 : 0;
			result += settings.Loyalty.LoyaltyPlant.Enabled ? 1 : 0;
			
			return result;
		}
	}
}
