using WaiterServer.Application.Licensing.UserLicensing;

namespace WaiterServer.Application.UserLicensing;

/// <summary><see cref="IUserLicenseService"/> plus the remote kill switch.</summary>
public interface ILicenseService : IUserLicenseService
{
    void BlockPlugin();
}
