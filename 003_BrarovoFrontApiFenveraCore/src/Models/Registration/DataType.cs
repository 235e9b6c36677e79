namespace Brarovo.Front.Api.Fenvera.Core.Models.Registration
{
    /// <summary>
    /// Kind of a registration form field; sent by the service as its name.
    /// </summary>
    public enum DataType
    {
        String,
        Number,
        Phone,
        Email,
        Date,
        ComboBox
    }
}
