/*
 * Creates and finds clients through the operation service and logs each step. Creation runs in an
 * edit session: it gives the client a new id, stores the given phone as the main phone and uses
 * the current local time, then sets the surname. The session is then submitted with the caller's
 * credentials. Lookups by card or phone run an exact-match search on that field and return the
 * first hit, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Domain.Services.ClientService
{
	[Transient(typeof(IClientRepository))]
	public class ClientRepository : IClientRepository
	{
		private readonly IOperationService _operations;
		private readonly ILogger<ClientRepository> _logger;
		
		public ClientRepository(IOperationService operations)
		{
			_operations = operations;
			_logger = LogHost.GetLogger<ClientRepository>();
		}
		
		public IClient Create(string firstName, string secondName, string phone, string card,
			ICredentials credentials)
		{
			var session = _operations.CreateEditSession();
			var client = session.CreateClient(
				Guid.NewGuid(),
				firstName,
				new List<PhoneDto> { new PhoneDto { PhoneValue = phone, IsMain = true } },
				card,
				DateTime.Now);
			session.ChangeClientSurname(secondName, client);
			// Returns the client taken from the submit result, not the object built inside the
			// session.
			var result = _operations.SubmitChanges(session, credentials).Get(client);
			_logger.LogInformation("BRD client created: '{FirstName} {SecondName}' Phone: {Phone}. Card: {Card}.",
				firstName, secondName, phone, card);
			return result;
		}

		public IClient GetById(Guid id)
		{
			return _operations.TryGetClientById(id);
		}

		public IClient GetByCard(string card)
		{
			_logger.LogInformation("Searching '{0}' in brd by card.", card);
			// Uses credentials from AuthenticateGod rather than the caller's. If several clients
			// share the card, only the first is returned.
			var client = _operations
				.SearchClients(card, _operations.AuthenticateGod(), SearchType.Equals, ClientFields.CardNumber)
				.FirstOrDefault();
			if (client == null)
			{
				_logger.LogInformation("No brd clients client for card '{0}'.", card);
				return null;
			}
			LogFoundClient(client);
			return client;
		}
		public IClient GetByPhone(string phone)
		{
			_logger.LogInformation("Searching '{0}' in brd by phone.", phone);
			// Same search as by card, but on the Phone field.
			var client = _operations
				.SearchClients(phone, _operations.AuthenticateGod(), SearchType.Equals, ClientFields.Phone)
				.FirstOrDefault();
			if (client == null)
			{
				_logger.LogInformation("No brd clients client for phone '{0}'.", phone);
				return null;
			}
			LogFoundClient(client);
			return client;
		}

		private void LogFoundClient(IClient client)
		{
			// Logs "No phone" when Phones is null or empty.
			_logger.LogInformation("Brd guest found: {Name} {Surname}, CardNumber '{Card}', Phone '{Phone}'.",
				client.Name, client.Surname, client.CardNumber, client.Phones?.FirstOrDefault()?.Value ?? "No phone");
		}
	}
}
