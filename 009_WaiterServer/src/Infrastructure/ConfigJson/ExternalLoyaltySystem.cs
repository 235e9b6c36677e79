/*
 * Settings record for an external loyalty system. Its Url setter normalizes the stored address,
 * and WaiterPin has a default value when none is configured.
 */
using System;
using System.Text.Json.Serialization;

namespace WaiterServer.Infrastructure.ConfigJson
{
	public record ExternalLoyaltySystem
	{
		private string _url;

		public ExternalLoyaltySystem() => _url = string.Empty;

		[NameInLog("Bonus payment type")]
		public Guid BonusPaymentTypeId { get; set; }

		[NameInLog("Deposit payment type")]
		public Guid DepositPaymentTypeId { get; set; }

		[NameInLog("State")]
		public bool Enabled { get; set; }

		public string WaiterPin { get; set; } = "12344321";

		[NameInLog("Url")]
		public string Url
		{
			get => _url;

			set
			{
				if (string.IsNullOrWhiteSpace(value))
				{
					_url = string.Empty;
					return;
				}

				_url = value.ToLower().Contains("http")
					? value
					: $"http://{value.ToLower()}";
			}
		}
	}
}
