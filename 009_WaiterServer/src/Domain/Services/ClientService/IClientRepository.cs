/*
 * Looks up front clients by id, card string or phone string, and creates a client from names,
 * phone and card under the given credentials.
 */
using System;

namespace WaiterServer.Domain.Services.ClientService
{
    public interface IClientRepository
    {
        Brarovo.Front.Api.Data.Brd.IClient GetById(Guid id);
        Brarovo.Front.Api.Data.Brd.IClient GetByCard(string card);
        Brarovo.Front.Api.Data.Brd.IClient GetByPhone(string phone);
        Brarovo.Front.Api.Data.Brd.IClient Create(string firstName, string secondName, string phone, string card, Brarovo.Front.Api.Data.Security.ICredentials credentials);
    }
}
