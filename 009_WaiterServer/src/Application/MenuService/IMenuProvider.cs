using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FoodPairings.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Sentry;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;
using Waiter.Shared.Marking;
using ProductGroup = Waiter.Shared.Domain.MenuAggregate.ProductGroup;
using ProductSize = Waiter.Shared.Domain.MenuAggregate.ProductSize;
using QuickMenuItem = Waiter.Shared.Domain.MenuAggregate.QuickMenuItem;
using QuickMenuPage = Waiter.Shared.Domain.MenuAggregate.QuickMenuPage;
using Modifier = Waiter.Shared.Domain.MenuAggregate.Modifier;
using ModifierGroup = Waiter.Shared.Domain.MenuAggregate.ModifierGroup;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.Application.MenuService
{
    public interface IMenuProvider
    {
        Waiter.Shared.Domain.MenuAggregate.Menu Menu { get; }
        IProduct GetProductByBarcode(string barcode);
        ProductDescription GetProductDescription(Guid id);
        bool TryUpdateMenu();
        bool TryStartUpdateMenuInBackground();
    }
}
