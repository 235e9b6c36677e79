/*
 * Holds a refill amount, serialized as DataContract refill with a required sum, and printed in
 * invariant culture, e.g. 12.5 prints as 12.5 in any locale.
 */
using System.Globalization;
using System.Runtime.Serialization;

namespace WaiterServer.Application.Integrations.Card5.Entities;

/// <summary>
/// Пополнение
/// </summary>
[DataContract(Name = "refill")]
public sealed class Refill
{
    /// <summary>
    /// .ctor
    /// </summary>
    public Refill(decimal sum)
    {
        Sum = sum;
    }

    /// <summary>
    /// Сумма пополнения
    /// </summary>
    [DataMember(Name = "sum", IsRequired = true)]
    public decimal Sum { get; private set; }

    /// <inheritdoc />
    public override string ToString() => Sum.ToString(CultureInfo.InvariantCulture);
}
