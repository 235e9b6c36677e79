/*
 * Config record with a default section name and table number. Enabled is computed and not
 * serialized; it is true when the table number is non-zero and the section name is non-null, so an
 * empty section name still counts.
 */
using System.Text.Json.Serialization;

namespace WaiterServer.Infrastructure.ConfigJson
{
	public record QueueKiller
	{
		private string _sectionName;
		private int _freeTableNumber;

		public QueueKiller() => _sectionName = string.Empty;

		[NameInLog("Default section name")]
		public string SectionName { get => _sectionName; set => _sectionName = value; }

		[NameInLog("Default table number")]
		public int TableNumber { get => _freeTableNumber; set => _freeTableNumber = value; }

		[JsonIgnore]
		public bool Enabled => TableNumber != 0 && SectionName != null;
	}
}
