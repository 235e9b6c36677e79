/*
 * Confirms a user by texting a random four-digit code to them. It then shows a modal entry window
 * on a separate STA thread, blocks the caller until that window closes, and returns the success
 * flag the window reports.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.WPF;

namespace Brarovo.Front.Api.Fenvera.Services
{
    public class CodeVerificator
    {
        private readonly RestApi _client;

        public CodeVerificator(RestApi client)
        {
            _client = client;
        }

        public bool Verify(User user)
        {
            int code;
            using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                rng.GetBytes(bytes);
                // Adding 1000 to the remainder modulo 8999 gives a code from 1000 to 9998. For
                // example, a random value of 9000 gives 1000 + 1 = 1001.
                code = 1000 + (int)(BitConverter.ToUInt32(bytes, 0) % 8999);
            }

            var response = _client.SendSms(new SendSmsRequest { UserIds = user.UserId, SmsMessage = $"Код подтверждения: {code}" });
            // When the SMS request fails, the server's response text is shown and no entry window
            // opens.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                OkWindow.Show(response.Content, "Fenvera");
                return false;
            }

            bool isSuccess = false;

            // WPF windows need an STA thread, so the dialog runs on a new thread with its own
            // dispatcher instead of the caller's.
            Thread thread = new Thread(new ThreadStart(() =>
            {
                VerifyWindow confirmWindow = new VerifyWindow(_client, code.ToString(), user, 4);

                Window window = new Window();
                window.WindowStyle = WindowStyle.None;
                window.SizeToContent = SizeToContent.WidthAndHeight;
                window.Topmost = true;
                window.ShowActivated = true;
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                window.ResizeMode = ResizeMode.NoResize;
                window.Content = confirmWindow;
                window.Closed += (s, e) =>
                {
                    // Ends this thread's dispatcher frames when the window closes, so the thread
                    // can finish.
                    Dispatcher.ExitAllFrames();
                };

                window.ShowDialog();

                isSuccess = confirmWindow.Success;
            }));

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join blocks the caller until the dialog thread ends, and isSuccess is read only
            // after that.
            thread.Join();

            return isSuccess;
        }
    }
}
