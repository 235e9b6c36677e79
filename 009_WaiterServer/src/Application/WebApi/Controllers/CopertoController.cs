/*
 * Returns the app's coperto settings from the coperto service as JSON, or a not-found response
 * when there is nothing to offer.
 */
using Nancy;
using System;
using System.Linq;
using System.Threading.Tasks;
using Waiter.Shared.Dto;
using WaiterServer.Infrastructure.Coperto;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
namespace WaiterServer.Application.WebApi.Controllers
{
  public class CopertoController : PluginController
  {
    private readonly ICopertoService _copertoService;

    public CopertoController(ICopertoService copertoService)
    {
      _copertoService = copertoService;
    }

    public Task<Response> GetCoperto()
    {
      CopertoSettingsDto copertoSettingsForApp = _copertoService.GetCopertoSettingsForApp();

      // The null check runs first, so AvailableCoperto is only enumerated on a non-null result,
      // and an empty list is answered the same way as no settings.
      if (copertoSettingsForApp != null && copertoSettingsForApp.AvailableCoperto.Any())
      {
        return AsJson(copertoSettingsForApp).AsTask();
      }

      return NotFound("Not found", "No coperto found").AsTask();
    }
  }
}
