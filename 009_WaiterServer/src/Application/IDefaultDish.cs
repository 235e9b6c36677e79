/*
 * Declares one read-only property through which implementers supply a default dish product.
 */
using Brarovo.Front.Api.Data.Assortment;

namespace WaiterServer.Application
{
    public interface IDefaultDish
    {
        IProduct DefaultDishProduct { get; }
    }
}
