/*
 * Returns the caller's personal sales for a date range, but only after the range passes
 * IsValidDateInterval.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using WaiterServer.Application.PersonalSales;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1;

[RoutePrefix("api/v1/personalSales")]
public class PersonalSalesController : RestApiController
{
    private readonly IPersonalSalesService _personalSalesService;

    public PersonalSalesController(IPersonalSalesService personalSalesService)
    {
        _personalSalesService = personalSalesService;
    }

    [HttpGet]
    [Route("")]
    public async Task<IHttpActionResult> GetPersonalSales(DateTime from, DateTime to)
    {
        if (!IsValidDateInterval(from, to, DateTime.Now))
            return BadRequest("Incorrect time interval");

        var personalSales = await _personalSalesService.GetPersonalSales(from, to, User.Id).ConfigureAwait(false);
        return Ok(personalSales);
    }

    public static bool IsValidDateInterval(DateTime from, DateTime to, DateTime now)
    {
        // Passes when to is at most 7 days after from and from lies within 90 days of now in
        // either direction. For example, from = now−10 days with to = from+8 days fails. A to
        // earlier than from is not rejected by this check.
        return to <= from.AddDays(7) && Math.Abs((now - from).TotalDays) <= 90;
    }
}
