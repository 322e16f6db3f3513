/*
 * Holds the payment event payload received from the server: a result flag, the sale token it
 * refers to, and the cost breakdown in DataPay.
 */
using Newtonsoft.Json;

namespace FpsSocketClients.Models
{
    public class PaymentArg
    {
        [JsonProperty("result")]
        public bool Result { get; set; }

        [JsonProperty("sale_token")]
        public string SaleToken { get; set; } = null!;

        [JsonProperty("data_pay")]
        public PaymentData DataPay { get; set; } = null!;
    }
}
