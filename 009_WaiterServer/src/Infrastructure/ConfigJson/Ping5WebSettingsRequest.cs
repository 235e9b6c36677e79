// ReSharper disable once CheckNamespace
namespace WaiterServer.Infrastructure.ConfigJson
{
    public class Ping5WebSettingsRequest
    {
        #region Props

        /// <summary>
        /// Has no initializer, so it stays null until set.
        /// </summary>
        public string Address { get; set; }

        #endregion
    }
}
