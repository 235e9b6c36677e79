/*
 * Carries a terminal's id and current shift details plus two feature flags, serialized with
 * Newtonsoft.Json under the camelCase names set in the attributes.
 */
using System;
using Newtonsoft.Json;

namespace Service.Sdk.Models
{
    public class TerminalData
    {
        /// <summary>
        /// The parameterless constructor lets Newtonsoft.Json create the object before filling
        /// properties from JSON.
        /// </summary>
        public TerminalData()
        {

        }

        public TerminalData(Guid terminalId, string shiftNumber, string shiftOpenDate)
        {
            TerminalId = terminalId;
            ShiftNumber = shiftNumber;
            ShiftOpenDate = shiftOpenDate;
            AutosaveGtinEnabled = false;
        }
        
        [JsonProperty("terminal")]
        public Guid TerminalId { get; set; }

        [JsonProperty("shiftNumber")]
        public string ShiftNumber { get; set; }

        /// <summary>
        /// Kept as the raw string, so no date format is checked or parsed here.
        /// </summary>
        [JsonProperty("shiftOpenDate")]
        public string ShiftOpenDate { get; set; }

        [JsonProperty("autosaveGtinEnabled")]
        public bool AutosaveGtinEnabled { get; set; }

        [JsonProperty("workWithPackagesEnabled")]
        public bool WorkWithPackagesEnabled { get; set; }
    }
}
