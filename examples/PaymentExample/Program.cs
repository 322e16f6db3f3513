// Sends each sale token to an FPS payment server and prints every result:
// dotnet run --project examples/PaymentExample -- <server-url> <access-token> <sale-token>...
using FpsSocketClients.Payment;
using Serilog;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: PaymentExample <server-url> <access-token> <sale-token>...");
    return 2;
}

var saleTokens = args.Skip(2).ToArray();
// Tokens still waiting for a result. A token given twice on the command line is counted once, and
// the first result for a token removes it.
var pending = new HashSet<string>(saleTokens);
// With RunContinuationsAsynchronously, the code after the await does not run inline on the thread
// that calls TrySetResult inside the lock.
var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

using IFpsPaymentSocketClient client = new FpsPaymentSocketClient(logger, args[0], args[1]);
client.ConnectedEvent = () =>
{
    foreach (var saleToken in saleTokens)
        client.SendPayment(saleToken);
};
client.DisconnectedEvent = () => Console.WriteLine("Disconnected");
client.ReconnectedEvent = () => Console.WriteLine("Reconnected");
// An error ends the wait early with false. Because TrySetResult is used, whichever comes first (an
// error or the last result) decides the outcome, and later calls are ignored.
client.ErrorEvent = () => done.TrySetResult(false);
client.PaymentEvent = payment =>
{
    var data = payment.DataPay;
    Console.WriteLine(data is null
        ? $"Payment {payment.SaleToken}: result {payment.Result}, data_pay missing"
        : $"Payment {payment.SaleToken}: result {payment.Result}, start cost {data.StartCost}, cost {data.Cost}, " +
          $"tips {data.Tips}, cashback spend {data.CashbackSpend}, cashback client {data.CashbackClient}, " +
          $"acquiring {data.Acquiring}, total cost {data.TotalCost}");
    // The payment callback and other callbacks share pending, so it is changed only under this
    // lock.
    lock (pending)
    {
        pending.Remove(payment.SaleToken);
        if (pending.Count == 0)
            done.TrySetResult(true);
    }
};

client.Connect();
// Waits for the last result or an error, with 30 seconds as the limit.
var finished = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(30)));
if (finished != done.Task)
    Console.WriteLine("Timed out before every sale token had its result");
else if (!done.Task.Result)
    await Task.Delay(TimeSpan.FromSeconds(1)); // the client logs the error just after ErrorEvent returns
// Exits with 0 only when every token got its result, and with 1 on a timeout or error. For
// example, with tokens a and b, results for both empty the set, so the task completes with true
// and the exit code is 0.
return finished == done.Task && done.Task.Result ? 0 : 1;
