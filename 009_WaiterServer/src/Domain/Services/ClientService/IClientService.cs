using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Extensions;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Domain.Services.ClientService
{
    public interface IClientService
    {
        Models.ClientV2 Create(string firstName, string secondName, string phone, string card, ICredentials credentials);
        Models.ClientV2 SearchByCard(string value);
        Models.ClientV2 SearchByPhone(string value);
    }
}
