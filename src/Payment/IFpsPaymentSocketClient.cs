/*
 * Extends the base contract with payment operations: connection status, a callback for incoming
 * payments, and sending a sale token.
 */
using System;
using FpsSocketClients.Models;

namespace FpsSocketClients.Payment
{
    public interface IFpsPaymentSocketClient : IFpsSocketClientBase
    {
        bool IsConnected { get; }
        Action<PaymentArg> PaymentEvent { get; set; }
        void SendPayment(string saleToken);
    }
}
