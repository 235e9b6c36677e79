using Brarovo.Front.Api.Data.Organization.Sections;

namespace WaiterServer.Application.Orders
{
    /// <summary>
    /// Сервис, который подбирает столик для фастфуд заказа.
    /// </summary>
    public interface IFastFoodTable
    {
        /// <summary>
        /// Возващает столик для нового фастфуд заказа
        /// </summary>
        ITable Get();
    }
}
