namespace Brarovo.Front.Api.Fenvera.Core.WPF
{
    /// <summary>
    /// Answer of UserInfoWindow. The window returns the first three; the other names are the ones
    /// the plug-in's callers test, each standing for the button with that meaning for the caller.
    /// </summary>
    public enum UserInfoResult
    {
        /// <summary>"Подтвердить": go on with the shown client.</summary>
        ConfirmClient,
        /// <summary>"Другой клиент": look for another client.</summary>
        OtherClient,
        /// <summary>"Удалить": drop the client from the order.</summary>
        DeleteClient,

        Approve = ConfirmClient,
        Close = ConfirmClient,
        Back = OtherClient,
        Cancel = DeleteClient,
        Clear = DeleteClient,
        OK = DeleteClient
    }
}
