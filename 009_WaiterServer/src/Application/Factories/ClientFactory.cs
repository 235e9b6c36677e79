/*
 * Builds a domain Client from a front-API client, keeping the name, surname and comment.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Application.Factories
{
	public static class ClientFactory
	{
		public static Client Create(IClient client)
		{
			return new Client(client.Name)
			{
				Surname = client.Surname,
				Comment = client.Comment,
				Email = client.Emails.FirstOrDefault()?.Value,
				Phone = client.Phones.FirstOrDefault()?.Value
			};
		}
	}
}
