namespace System.Runtime.CompilerServices
{
    /// <summary>Lets net48 compile the records and init-only setters the files use.</summary>
    internal static class IsExternalInit
    {
    }
}
