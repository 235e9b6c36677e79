namespace Waiter.Shared.Enums
{
    /// <summary>Kitchen course of an order item. Default means "no course chosen".</summary>
    public enum CourseNumber
    {
        Default = 0,
        First = 1,
        Second = 2,
        Third = 3,
        Fourth = 4
    }

    /// <summary>How the waiter's app reads a guest's loyalty identifier at check-in.</summary>
    public enum CheckinReaderType
    {
        Camera,
        Keyboard,
        Nfc
    }
}
