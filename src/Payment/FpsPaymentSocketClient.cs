/*
 * Adds payment handling to the base client, using the single event name "payment" for both
 * incoming results and outgoing requests. Incoming payloads are deserialized into PaymentArg and
 * passed to PaymentEvent. SendPayment wraps a sale token in PaymentInfo and emits it through
 * SendAsync.
 */
using System;
using FpsSocketClients.Models;
using SocketIOClient;

namespace FpsSocketClients.Payment
{
    public class FpsPaymentSocketClient : FpsSocketClientBase, IFpsPaymentSocketClient
    {
        private const string PaymentEventName = "payment";

        public bool IsConnected => SocketClient.Connected;
        public Action<PaymentArg> PaymentEvent { get; set; }

        public FpsPaymentSocketClient(Serilog.ILogger logger, string socketServer, string accessToken) : base(logger, socketServer, accessToken)
        {
            SocketClient.On(
                PaymentEventName, 
                (SocketIOResponse resp) =>
                {
                    try
                    {
                        // If the payload fails to deserialize or a PaymentEvent subscriber throws,
                        // the exception is logged and not rethrown.
                        var data = resp.GetValue<PaymentArg>(0);
                        PaymentEvent?.Invoke(data);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, e.Message);
                    }
                });
        }
        public void SendPayment(string saleToken)
        {
            var paymentInfo = new PaymentInfo
            {
                SaleToken = saleToken
            };
            // The emit task is not awaited, so this method returns before the send completes.
            this.SendAsync(PaymentEventName, paymentInfo);
        }
    }
}
