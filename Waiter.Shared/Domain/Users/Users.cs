namespace Waiter.Shared.Domain.Users
{
    /// <summary>Front permission codes the waiter's app needs; the names are the front's codes.</summary>
    [Flags]
    public enum UserPermission
    {
        None = 0,
        /// <summary>Print the guest bill.</summary>
        F_CPB = 1,
        /// <summary>Print the fiscal cheque before payment.</summary>
        F_FISC_BP = 2,
        All = F_CPB | F_FISC_BP
    }

    public record User(Guid Id, string Name, string Code)
    {
        public UserPermission Permissions { get; set; }
    }
}
