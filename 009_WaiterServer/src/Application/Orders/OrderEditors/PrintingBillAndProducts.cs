/*
 * Prints an order's kitchen items and, on request, the guest bill. Items are printed only when
 * some are given, while the terminal group's print-on-exit setting only adds log output. The guest
 * bill goes through an order editor resolved from the application's service container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using System.Collections.Generic;
using System.Linq;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.Orders.OrderEditors
{
    /// <summary>
    /// Класс печатает блюда с модификаторами и гостевой чек
    /// </summary>
    public static class PrintingBillAndProducts
    {
	    public static void PrintBillAndProductsV5(ILogger logger, ICredentials credentials, List<IOrderCookingItem> productsToPrint, IOrder finalOrder, bool needPrintBillCheque)
	    {
		    //Печать модификаторов и блюд
		    var printOnOrderExit = PluginContext.Operations.GetHostTerminalsGroup().ServicePrintOnOrderExit;

		    // With printOnOrderExit set but no items, only log lines are written and nothing is
		    // sent to the printer.
		    if (productsToPrint.Count > 0 || printOnOrderExit)
		    {
			    logger.LogInformation($"Print {productsToPrint.Count()} products.");
			    if (printOnOrderExit)
			    {
				    logger.LogInformation("Service print from office.");
			    }

			    // Names come from the product item's product or from the compound item's primary
			    // component; a null name is logged as an empty string.
			    foreach (var p in productsToPrint)
				    logger.LogInformation((p is IOrderProductItem ? ((IOrderProductItem)p).Product.Name : ((IOrderCompoundItem)p).PrimaryComponent.Product.Name) ?? "");
			    if (productsToPrint.Count > 0)
			    {
				    PluginContext.Operations.PrintOrderItems(finalOrder, productsToPrint, credentials);
				    logger.LogInformation($"Products printed.");
			    }
		    }

		    //Печать чека
		    if (needPrintBillCheque)
		    {
			    logger.LogInformation("Print guest bill.");
			    // Bill printing does not depend on item printing and runs even when there were no
			    // items to print.
			    Program.Services.GetRequiredService<IOrderEditorFactory>().Create(new PluginOrder(finalOrder), credentials).PrintGuestBill();
			    logger.LogInformation($"Printing bill cheque for order №{finalOrder.Number} {finalOrder.Id}");
		    }
	    }
    }
}
