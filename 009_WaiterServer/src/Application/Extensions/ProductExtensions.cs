/*
 * Gives a product's own scale, falls back to its template's scale, and gives null when neither
 * exists.
 */
using Brarovo.Front.Api.Data.Assortment;

namespace WaiterServer.Application.Extensions
{
    public static class ProductExtensions
    {
        public static IProductScale GetScale(this IProduct product)
        {
            return product.Scale ?? product.Template?.Scale;
        }
    }
}
