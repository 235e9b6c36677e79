/*
 * Client whose identity is its Id alone: Equals and GetHashCode look only at Id, so instances with
 * different names but the same Id are equal.
 */
using System;

namespace WaiterServer.Domain.Models
{
	public class ClientV2
	{
		public Guid Id { get; }
		/// <summary>
		/// Example: FirstName "Ann" (trimmed in the constructor) and SecondName " Lee " give "Ann
		/// Lee". A blank second name gives just "Ann".
		/// </summary>
		public string Name => string.IsNullOrWhiteSpace(SecondName) ? FirstName : $"{FirstName} {SecondName.Trim()}";
		public string FirstName { get; }
		public string? SecondName { get; set; }
		public string? Comment { get; set; }
		public string? Card { get; set; }
		public string? Phone { get; set; }

		public ClientV2(Guid id, string firstName)
		{
			Id = id;
			FirstName = firstName.Trim();
		}

		public override bool Equals(object? obj)
		{
			if (obj is ClientV2 client)
			{
				if (client.Id.Equals(Id))
				{
					return true;
				}
			}

			return false;
		}

		public override int GetHashCode() => Id.GetHashCode();
	}
}
