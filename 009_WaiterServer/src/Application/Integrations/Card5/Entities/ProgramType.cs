namespace WaiterServer.Application.Integrations.Card5.Entities;

/// <summary>
/// Вид программы для расчетов по ней с гостем
/// </summary>
public enum ProgramType
{
    /// <summary>
    /// Денежная программа лояльности
    /// </summary>
    Money,

    /// <summary>
    /// Бонусная программа
    /// </summary>
    Bonus,

    /// <summary>
    /// Подарочный продукт
    /// </summary>
    Product,

    /// <summary>
    /// Скидочная программа
    /// </summary>
    Discount
}
