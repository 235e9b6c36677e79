/*
 * Creates and looks up guest records through the operation service and maps them to ClientV2
 * through a factory. Card search matches card numbers by suffix and takes the first result. Phone
 * search matches any fragment and prefers an exact match. Both searches return null when nothing
 * matches. Creation adds the client, sets the surname in a separate call, then reads the client
 * back by id before mapping it.
 */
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
	[Transient(typeof(IClientService))]
	public class ClientService : IClientService
	{
		private readonly IOperationService _operations;
		private readonly ILogger<ClientService> _logger = LogHost.GetLogger<ClientService>();

		public ClientService(IOperationService operations)
		{
			_operations = operations;
		}

		public Models.ClientV2 Create(string firstName, string secondName, string phone, string card, ICredentials credentials)
		{
			// The log entry is written only after creation and the surname update both return.
			var client = CreateForthClient(firstName, secondName, phone, card, credentials);
			_logger.LogInformation(
				"Brd client created: '{firstName} {secondName}' Phone: {phone}. Card: {card}.",
				firstName, secondName, phone, card);
			return Application.Factories.Client2Factory.Create(client);
		}

		public Models.ClientV2 SearchByCard(string value)
		{
			_logger.LogInformation("Searching '{0}' in brd by card.", value);
			// EndsWith means an input such as "1234" matches any card ending in those digits; only
			// the first result is used.
			var client = _operations.SearchClients(value, SearchType.EndsWith, ClientFields.CardNumbers).FirstOrDefault();

			if (client == null)
			{
				_logger.LogInformation("No brd clients found for card '{0}'.", value);
				return null;
			}

			LogFoundClient(client);

			return Application.Factories.Client2Factory.Create(client);
		}

		public Models.ClientV2 SearchByPhone(string value)
		{
			_logger.LogInformation("Searching '{0}' in brd by phone.", value);
			// Contains matches any fragment of a stored phone, so short inputs can hit an
			// unintended guest; a guest whose phone equals the input is preferred, else the first match.
			var clients = _operations.SearchClients(value, SearchType.Contains, ClientFields.Phones).ToList();
			// Example: input "555" with results holding "123555" and "555" picks the second. If
			// only "123555" is found, it is used. Null phone entries are skipped by the ?. check.
			var client = clients.FirstOrDefault(c => c.Phones != null && c.Phones.Any(p => p?.Value == value))
				?? clients.FirstOrDefault();
			if (client == null)
			{
				_logger.LogInformation("No brd clients found for phone '{0}'.", value);
				return null;
			}

			LogFoundClient(client);

			return Application.Factories.Client2Factory.Create(client);
		}

		private void LogFoundClient(IClient client)
		{
			_logger.LogInformation(
				"Brd guest found: {name} {surname}, CardNumber '{card}', Phone '{phone}'.",
				client.Name,
				client.Surname,
				client.CardNumber,
				client.Phones?.FirstOrDefault()?.Value ?? "No phone");
		}

		/// <summary>
		/// The surname is set after creation through its own call, and the mapped object comes from
		/// a fresh read by id made after that update.
		/// </summary>
		private IClient CreateForthClient(string firstName, string secondName, string phone, string card, ICredentials credentials)
		{
			// The single given phone is marked as the main one.
			var phones = new List<PhoneDto> { new PhoneDto { PhoneValue = phone, IsMain = true } };

			var client = _operations.CreateClient(
				Guid.NewGuid(),
				firstName,
				phones,
				card,
				DateTime.Now,
				credentials);

			_operations.ChangeClientSurname(secondName, client, credentials);

			return _operations.GetClientById(client.Id);
		}
	}
}
