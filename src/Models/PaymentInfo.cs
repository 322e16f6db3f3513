/*
 * Holds the body of an outgoing payment event, which carries only the sale token.
 */
using Newtonsoft.Json;

namespace FpsSocketClients.Models
{
    public class PaymentInfo
    {
        [JsonProperty("sale_token")]
        public string SaleToken { get; set; } = null!;
    }
}
