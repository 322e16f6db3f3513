/*
 * Tests drive FpsPaymentSocketClient against the node stub server. Each test starts its own
 * StubServer and a client that logs into a ListSink. Helpers turn the client's event callbacks
 * into TaskCompletionSources and wait on them for at most 10 seconds, so a missing event fails the
 * test instead of hanging it. Log checks go through ListSink.WaitFor, which waits for an entry
 * rather than reading the list once. The cases are a payment round trip, a rejected token, a
 * throwing subscriber, losing the server and getting it back, losing it for good, and a double
 * Dispose.
 */
using FpsSocketClients.Models;
using FpsSocketClients.Payment;
using Serilog;
using Serilog.Events;
using Xunit;

namespace FpsSocketClients.Tests
{
    public class FpsPaymentSocketClientTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test has its own sink and its
        /// log entries do not mix with another test's.
        /// </summary>
        private readonly ListSink sink = new();

        /// <summary>
        /// The default token is the one the stub server accepts. Passing any other token exercises
        /// the rejection path.
        /// </summary>
        private FpsPaymentSocketClient NewClient(StubServer server, string accessToken = StubServer.AccessToken)
        {
            return new FpsPaymentSocketClient(new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger(), server.Url, accessToken);
        }

        private static void ConnectAndWait(FpsPaymentSocketClient client)
        {
            var connected = new TaskCompletionSource();
            // Only ConnectedEvent is replaced here, so tests set their other callbacks before
            // calling this.
            client.ConnectedEvent = () => connected.TrySetResult();
            client.Connect();
            Assert.True(connected.Task.Wait(Timeout), "ConnectedEvent did not fire");
        }

        private static PaymentArg Pay(FpsPaymentSocketClient client, string saleToken)
        {
            var result = new TaskCompletionSource<PaymentArg>();
            // Each call replaces PaymentEvent, so only one payment should be in flight. The
            // returned value is the first result delivered after subscribing.
            client.PaymentEvent = payment => result.TrySetResult(payment);
            client.SendPayment(saleToken);
            Assert.True(result.Task.Wait(Timeout), $"no payment result for {saleToken}");
            return result.Task.Result;
        }

        [Fact]
        public void PaymentRoundTrip_ReadsEveryAmountAndRefusesAnUnknownSale()
        {
            using var server = new StubServer();
            using var client = NewClient(server);

            ConnectAndWait(client);
            Assert.True(client.IsConnected);

            var paid = Pay(client, "sale-1");
            Assert.True(paid.Result);
            Assert.Equal("sale-1", paid.SaleToken);
            // The expected amounts are the sale-1 entry of StubServer.Sales. Acquiring 27.77 comes
            // from that entry's "eqv" field.
            Assert.Equal(1234.56m, paid.DataPay.StartCost);
            Assert.Equal(1100.5m, paid.DataPay.Cost);
            Assert.Equal(134.06m, paid.DataPay.Tips);
            Assert.Equal(0.01m, paid.DataPay.CashbackSpend);
            Assert.Equal(12.34m, paid.DataPay.CashbackClient);
            Assert.Equal(27.77m, paid.DataPay.Acquiring);
            Assert.Equal(1234.55m, paid.DataPay.TotalCost);

            // This token is not in Sales, so the server answers with Result false, and the token
            // is still echoed back.
            var unknown = Pay(client, "no-such-sale");
            Assert.False(unknown.Result);
            Assert.Equal("no-such-sale", unknown.SaleToken);

            sink.WaitFor(LogEventLevel.Information, "Send \"payment\"");
            sink.WaitFor(LogEventLevel.Information, "On \"payment\"");
        }

        [Fact]
        public void WrongAccessToken_ReportsTheErrorAndNeverConnects()
        {
            using var server = new StubServer();
            using var client = NewClient(server, "wrong-token");
            var connected = false;
            var error = new TaskCompletionSource();
            // The flag shows that ConnectedEvent never fired after the token was rejected.
            client.ConnectedEvent = () => connected = true;
            client.ErrorEvent = () => error.TrySetResult();

            client.Connect();

            Assert.True(error.Task.Wait(Timeout), "ErrorEvent did not fire");
            sink.WaitFor(LogEventLevel.Error, "unauthorized");
            Assert.False(connected);
        }

        [Fact]
        public void ThrowingPaymentSubscriber_IsLoggedAndTheNextResultStillArrives()
        {
            using var server = new StubServer();
            using var client = NewClient(server);
            ConnectAndWait(client);

            // The subscriber throws. The test expects an error entry carrying that exception, and
            // then a later payment that is still delivered.
            client.PaymentEvent = _ => throw new InvalidOperationException("subscriber failed");
            client.SendPayment("sale-1");
            var entry = sink.WaitFor(LogEventLevel.Error, "subscriber failed");
            Assert.IsType<InvalidOperationException>(entry.Exception);

            Assert.True(Pay(client, "sale-1").Result);
        }

        [Fact]
        public void ServerLostAndBack_ReportsDisconnectAndReconnect()
        {
            using var server = new StubServer();
            using var client = NewClient(server);
            var disconnected = new TaskCompletionSource();
            var reconnected = new TaskCompletionSource();
            client.DisconnectedEvent = () => disconnected.TrySetResult();
            client.ReconnectedEvent = () => reconnected.TrySetResult();
            ConnectAndWait(client);

            // Killing the node process drops the connection.
            server.Dispose();
            Assert.True(disconnected.Task.Wait(Timeout), "DisconnectedEvent did not fire");

            // The new server listens on the same port, so the client's reconnection attempts can
            // reach it.
            using var restarted = new StubServer(server.Port);
            Assert.True(reconnected.Task.Wait(Timeout), "ReconnectedEvent did not fire");
            sink.WaitFor(LogEventLevel.Warning, "Reconnected");
        }

        [Fact]
        public void ServerLostForGood_ReportsAnErrorOnceTheAttemptsRunOut()
        {
            using var server = new StubServer();
            using var client = NewClient(server);
            var error = new TaskCompletionSource();
            client.ErrorEvent = () => error.TrySetResult();
            ConnectAndWait(client);

            server.Dispose();

            // The wait is longer than the usual 10-second limit because the client must use up all
            // its reconnection attempts first.
            Assert.True(error.Task.Wait(TimeSpan.FromSeconds(60)), "ErrorEvent did not fire");
            sink.WaitFor(LogEventLevel.Error, "Реконнект не удался");
        }

        [Fact]
        public void Dispose_DisposesTheSocketOnce()
        {
            using var server = new StubServer();
            var client = NewClient(server);
            ConnectAndWait(client);

            client.Dispose();
            // Dispose clears SocketClient. Calling Dispose a second time must not throw.
            Assert.Null(client.SocketClient);
            client.Dispose();
        }
    }
}
