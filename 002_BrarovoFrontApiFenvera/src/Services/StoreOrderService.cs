/*
 * Keeps a per-day JSON file of order entries on disk. StoreOrder adds an entry or replaces one
 * with the same order id. ReturnStoreOrder sends a zero-sum return for an entry's user and drops
 * the entry when the return succeeds. Both methods make sure the file exists, read it whole
 * through one open stream, change the list in memory and overwrite the file in place. Errors are
 * logged and never reach the caller.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using System.IO;
using Brarovo.Front.Api.Fenvera.Core.Store;
using Brarovo.Front.Api.Fenvera.Core;
using Microsoft.Extensions.Logging;

namespace Brarovo.Front.Api.Fenvera.Services
{
    public sealed class StoreOrderService
    {
        private readonly RestApi _client;

        public StoreOrderService(RestApi client)
        {
            _client = client;
        }

        /// <summary>
        /// Sends a zero-sum return for the order's guest and removes the order from today's store
        /// file once the return succeeds. The file is rewritten even when the order is not in it.
        /// </summary>
        public void ReturnStoreOrder(Guid orderId)
        {
            try
            {
                // Uses a fixed folder under the roaming application-data folder, created on first
                // use.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"iiko\CashServer\fenvera-storage");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                // One file per calendar day, e.g. fenvera-store-05-03-2024.json, so orders stored
                // on an earlier day are not found here.
                var filePath = Path.Combine(path, string.Format("fenvera-store-{0:dd-MM-yyyy}.json", DateTime.Now));


                // Must run before FileMode.Open, which throws when the file is missing.
                NormilizeStoreFile(filePath);

                // The file stays open for the whole read, the return call and the rewrite.
                using (var file = new FileStream(filePath, FileMode.Open))
                {
                    var json = string.Empty;
                    var reader = new StreamReader(file, Encoding.UTF8);
                    json = reader.ReadToEnd();

                    // Rewinds the stream so the write below starts at the beginning of the file.
                    file.Position = 0;

                    var orderStore = JsonConvert.DeserializeObject<OrderStore>(json);

                    // Only the first entry with this order id is handled.
                    var item = orderStore.Items.FirstOrDefault(o => o.OrderId == orderId);
                    if (item != null)
                    {
                        // Removed only after a successful return call, so a failing call keeps the
                        // order in the file.
                        try
                        {
                            // The return request carries only a zero sum and the stored user.
                            var client = new ReturnPayment
                            {
                                Sum = 0,
                                User = item.User
                            };

                            var result = _client.OperationReturn(client);

                            var sc = result.StatusCode;
                            if (result.IsSuccessful)
                                orderStore.Items.Remove(item);
                        }
                        catch (Exception ex)
                        {
                            // A failing return call is written to the console, not to the plugin
                            // log, and the file is still rewritten.
                            Console.WriteLine(ex);
                        }
                    }

                    var auxJson = JsonConvert.SerializeObject(orderStore, Formatting.Indented);

                    var jsonBytes = Encoding.UTF8.GetBytes(auxJson);

                    // Truncating before writing stops a shorter JSON from leaving the old tail
                    // behind.
                    file.SetLength(0);
                    file.Write(jsonBytes, 0, jsonBytes.Length);
                    file.Flush();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка возврата оплаты", ex);
            }
        }

        /// <summary>
        /// Saves an entry in today's file, replacing any entry with the same order id.
        /// </summary>
        public void StoreOrder(OrderStoreItem item)
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"iiko\CashServer\fenvera-storage");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                // Uses the same daily file name as ReturnStoreOrder.
                var filePath = Path.Combine(path, string.Format("fenvera-store-{0:dd-MM-yyyy}.json", DateTime.Now));


                NormilizeStoreFile(filePath);

                using (var file = new FileStream(filePath, FileMode.Open))
                {
                    var json = string.Empty;
                    var reader = new StreamReader(file, Encoding.UTF8);
                    json = reader.ReadToEnd();

                    file.Position = 0;

                    var orderStore = JsonConvert.DeserializeObject<OrderStore>(json);

                    var orderStoreItem = orderStore.Items.FirstOrDefault(o => o.OrderId == item.OrderId);

                    // Removing and then adding moves a re-stored order to the end of the list. If
                    // the file already holds several entries for the id, only the first is
                    // replaced.
                    if (orderStoreItem != null)
                        orderStore.Items.Remove(orderStoreItem);

                    orderStore.Items.Add(item);

                    var auxJson = JsonConvert.SerializeObject(orderStore, Formatting.Indented);

                    var jsonBytes = Encoding.UTF8.GetBytes(auxJson);

                    // Truncating and then writing replaces the whole file content, as in
                    // ReturnStoreOrder.
                    file.SetLength(0);
                    file.Write(jsonBytes, 0, jsonBytes.Length);
                    file.Flush();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка сохранения заказа", ex);
            }
        }

        /// <summary>
        /// Creates the file holding an empty serialized OrderStore when it is missing. An existing
        /// file is left as it is, whatever it contains.
        /// </summary>
        private void NormilizeStoreFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                using (var fs = File.Create(filePath))
                {
                    var json = JsonConvert.SerializeObject(new OrderStore(), Formatting.Indented);
                    var bytes = Encoding.UTF8.GetBytes(json);

                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush();
                }
            }
        }
    }
}
