namespace System.Runtime.CompilerServices
{
    /// <summary>Lets records and init accessors compile for net48.</summary>
    internal static class IsExternalInit { }
}
