/*
 * Adds a plugins-menu button that registers a card or certificate holder through the REST client.
 * Pressing it authenticates with the admin PIN, loads the registration form into a static slot,
 * and shows a registration window on its own STA thread. If the window returns field values, it
 * creates the user. The card is then sent by SMS or e-mail, or printed as a QR sticker, with
 * yes/no retry prompts on failure. Disposing the object removes the button subscription.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Fenvera.Core;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Models.Registration;
using Brarovo.Front.Api.Fenvera.Core.WPF.Registration;
using Brarovo.Front.Api.Fenvera.Models;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Fenvera.Handlers
{
    internal sealed class PluginsMenuButtonsInitializer : IDisposable
    {
        /// <summary>
        /// Holds the disposable returned by AddButtonToPluginsMenu; disposing it is what removes
        /// the button.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;
        private readonly ILogger _logger;
        private readonly RestApi _client;
        public PluginsMenuButtonsInitializer(ILogger logger, RestApi client, bool isCertifaicatePlugin)
        {
            _logger = logger;
            _client = client;
            var menuItemName = "Регистрация карты";
            // When isCertifaicatePlugin is true the caption switches to certificate registration;
            // the callback is the same either way.
            if (isCertifaicatePlugin)
            {
                menuItemName = "Регистрация сертификата";
            }
            _subscriptions = new CompositeDisposable
            {
                PluginContext.Operations.AddButtonToPluginsMenu(menuItemName, PluginsMenuButtonCallback)
            };
        }

        /// <summary>
        /// obj.Item1 is the view manager used for every popup here; obj.Item2, the receipt printer,
        /// is not used.
        /// </summary>
        private void PluginsMenuButtonCallback((IViewManager, IReceiptPrinter) obj)
        {
            try
            {
                // A wrong Plugin.AdminPin throws AuthenticationException, so the callback shows an
                // error popup and ends before any form is fetched.
                PluginContext.Operations.AuthenticateByPin(Plugin.AdminPin);
            }
            catch (AuthenticationException)
            {
                obj.Item1.ShowErrorPopup("Введен некорректный пин-код администратора.\n Укажите корректный пин-код в личном кабинете Fenvera",
                    null);

                return;
            }
            var needRepeat = false;
            try
            {
                // .Result blocks until the request finishes. A non-OK status is turned into an
                // exception so the catch below shows and logs its content.
                var getCollectionResult = _client.GetRegistrationForm<RegisterFormProperty>().Result;
            
                if (getCollectionResult.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(getCollectionResult.Content);
                }

                RegisterFormProperty.Instance = getCollectionResult.Data;
            }
            catch (Exception ex)
            {
                obj.Item1.ShowErrorPopup(ex.Message, null);
                PluginContext.Log.Error(ex.Message, ex);

                return;
            }

            // An OK response with null Data still leaves Instance null, and the callback then ends
            // silently.
            if (RegisterFormProperty.Instance == null)
            {
                return;
            }
            Dictionary<string, string> request = null;
            // A WPF window needs a single-threaded apartment, so it is shown on a new STA thread.
            // Join blocks until the modal dialog closes, so request is read only after the lambda
            // has set it.
            var thread = new Thread(() =>
            {
                request = WindowStart();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            thread.Abort();
            needRepeat = true;
            // A null Request from the window ends the callback without creating a user.
            if (request == null)
            {
                return;
            }

            // needRepeat is true on entry, so the body runs at least once. Each continue jumps to
            // the while check, and the loop restarts at CreateUser, so a retry after a send or
            // printer failure also calls CreateUser again.
            do
            {
                var result = _client.CreateUser(request);

                if (result.StatusCode != HttpStatusCode.OK)
                {
                    // Answering no sets needRepeat false and ends the loop.
                    needRepeat = obj.Item1.ShowYesNoPopup("Fenvera", $"{result.Content}\nПовторить попытку?");

                    continue;
                }

                var create = JsonConvert.DeserializeObject<CreateCardResponse>(result.Content);
                
                // Chooser index 0 maps to sms and 1 to email by position in methods. Index 2
                // prints a QR sticker.
                var names = new List<string>{ "SMS", "E-Mail", "QR-код" };
                var methods = new List<string>{ "sms", "email" };
                var resultChooser = obj.Item1.ShowChooserPopup("Способ выдачи карты", names);
                switch (resultChooser)
                {
                    case 0:
                    case 1:
                    {
                        needRepeat = false;
                        var sendUserCardBody = new SendUserCard
                        {
                            PointOfSale = PluginContext.Operations.GetHostRestaurant(),
                            User = create.User,
                            SendBy = methods[resultChooser]
                        };
                        result = _client.SendUserCard(sendUserCardBody);

                        if (result.StatusCode != HttpStatusCode.OK)
                        {
                            var textError = result.Content;
                            needRepeat = obj.Item1.ShowYesNoPopup("Fenvera", $"{textError}\nПовторить попытку?");

                            continue;
                        }

                        needRepeat = false;
                        var response = JsonConvert.DeserializeObject<ConfirmResponse>(result.Content);
                        obj.Item1.ShowOkPopup("Информация", response.Message);
                        break;
                    }
                    case 2:
                    {
                        needRepeat = false;
                        // The markup is a centered title, the QR payload, and the description
                        // inside a centered split element.
                        var doc = new Document
                        {
                            Markup = new XElement("doc")
                        };
                        doc.Markup.Add(new XElement("center", create.QrCheck.Title));
                        doc.Markup.Add(new XElement("qrcode", create.QrCheck.Qr));
                        doc.Markup.Add(new XElement("center", new XElement("split", create.QrCheck.Description)));
               
                        // When no sticker printer is found, the user is asked whether to retry.
                        var printer = PluginContext.Operations.TryGetStickerPrinter(null);
                        if (printer == null)
                        {
                            needRepeat = obj.Item1.ShowYesNoPopup("Fenvera", "Принтер недоступен\nПовторить попытку?");

                            continue;
                        }
                    
                        PluginContext.Operations.Print(printer, doc);
                        break;
                    }
                    // Any other chooser result ends the loop without sending or printing.
                    default:
                        needRepeat = false;
                        break;
                }
            } while (needRepeat);
        }

        /// <summary>
        /// Shows a borderless, topmost, centered dialog around RegisterWindow and returns
        /// content.Request once ShowDialog returns.
        /// </summary>
        private Dictionary<string, string> WindowStart()
        {
            var content = new RegisterWindow(_logger);
            new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                Content = content,
                Title = GetType().Name,
                Topmost = true,
                WindowStyle = WindowStyle.None,
                ShowActivated = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            }.ShowDialog();

            return content.Request;
        }

        public void Dispose()
        {
            try
            {
                // Any exception while removing the button is swallowed, so it does not propagate
                // out of Dispose.
                _subscriptions.Dispose();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
