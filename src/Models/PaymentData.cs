/*
 * Holds the cost breakdown carried inside a payment event, read by Newtonsoft.Json from snake_case
 * keys into decimal properties.
 */
using Newtonsoft.Json;

namespace FpsSocketClients.Models
{
    public class PaymentData
    {
        [JsonProperty("start_cost")]
        public decimal StartCost { get; set; }

        [JsonProperty("cost")]
        public decimal Cost { get; set; }

        [JsonProperty("tips")]
        public decimal Tips { get; set; }

        [JsonProperty("cashback_spend")]
        public decimal CashbackSpend { get; set; }

        [JsonProperty("cashback_client")]
        public decimal CashbackClient { get; set; }

        /// <summary>
        /// The JSON key eqv maps onto the Acquiring property, so the wire name and the property
        /// name differ.
        /// </summary>
        [JsonProperty("eqv")]
        public decimal Acquiring { get; set; }

        [JsonProperty("total_cost")]
        public decimal TotalCost { get; set; }
    }
}
