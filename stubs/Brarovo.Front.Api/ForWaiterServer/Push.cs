// Stands in for the front's plug-in API: the members WaiterServer (009) calls for the mobile push of
// ready modifiers (kitchen area, not declared elsewhere yet): the order modifier a kitchen modifier is
// cooked for, and the same kitchen modifier's equality across kitchen order snapshots.
using System;

namespace Brarovo.Front.Api.Data.Kitchen
{
    public partial interface IKitchenOrderModifierItem
    {
        Guid BaseOrderModifierId { get; }
    }
}

namespace Brarovo.Front.Api.Host
{
    public sealed partial class KitchenModifier
    {
        /// <summary>The in-memory host gives a kitchen modifier the id of the order modifier it is made from.</summary>
        public Guid BaseOrderModifierId => Id;

        // The same modifier in two snapshots of a kitchen order is equal (009 compares the ready ones with Except).
        public override bool Equals(object obj) => obj is KitchenModifier other && other.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }
}
