// Does the host program's part: creates the payment system, hands it its settings from
// rubikpara.json and calls its modules for the commands read from standard input, one a line.
using System.Globalization;
using System.Text.Json;
using Telbeto.PaymentSystem.Rubikpara;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.Types;
using Telbeto.PaymentSystem.Sdk.Types.Bin;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.PaymentSystem.Sdk.Types.Reward;

// Printed for an unknown command, for a known command with too few words, and when a number in the
// line can't be parsed. Words past those listed for a command are ignored.
const string usage = """
    usage: installments <bin> <amount>
           pay <orderId> <amount> <cardNumber> <month> <year> <cvv> [installments] [points]
           preauth <orderId> <amount> <cardNumber> <month> <year> <cvv>
           capture <orderId> <amount>
           inquiry <orderId>
           refund <orderId> <amount>
           void <orderId>
           points <cardNumber> <month> <year> <cvv>
    """;
var httpClient = new HttpClient();
var system = new RubikparaSystem(new RubikparaSystemClient(httpClient), null);
var settings = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rubikpara.json"));
// The settings are read as whatever type the system names in its attributes and then cast, so
// rubikpara.json must fit RubikparaSystemParameters. With no serializer options given, its
// property names must also match in case.
var parameters = (RubikparaSystemParameters) JsonSerializer.Deserialize(settings, system.Attributes.ParametersTypeDefinition)!;
// The base address is set only once the settings are known, and before any request goes out.
// HttpClient refuses changes to it after its first request has been sent.
httpClient.BaseAddress = new Uri(parameters.Host);
system.SetSystemParameters(parameters);

var lira = new Currency {Iso4217 = "TRY"};
// Filled only by successful pay and preauth commands and read back by capture and inquiry. Those
// send an empty dictionary for an order not in it. It lasts only as long as the process.
var payments = new Dictionary<string, Dictionary<string, string>>(); // order id -> its payment's values
while (Console.ReadLine() is { } line)
{
    // Runs of spaces count as one separator. A blank or all-space line therefore gives no words
    // and is skipped without being echoed.
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    Console.WriteLine($"> {line}");
    try
    {
        switch (a[0])
        {
            case "installments" when a.Length >= 3:
                var rows = await system.GetInstallmentsAsync(new CommRateRequest {Amount = Amount(a[2]), Bin = new BinInfo {Number = a[1]}});
                Console.WriteLine($"Success {rows.Length > 0}");
                foreach (var row in rows)
                    Console.WriteLine($"  {row.Installment} installments: paid {row.PaidAmount}, net {row.NetAmount}, rate {row.CommRate}");
                break;
            // The when guard covers both words, and a[3..] hands Card the card number, month, year
            // and cvv. For "pay o1 150 4111111111111111 7 2030 123 3 2" the order is for 150 in 3
            // installments, spending 2 points.
            case "pay" or "preauth" when a.Length >= 7:
                var order = new OrderRequest
                {
                    OrderId = a[1], TotalAmount = Amount(a[2]), CreditCard = Card(a[3..]), Currency = lira,
                    ChargeType = a[0] == "pay" ? OrderChargeType.Pay : OrderChargeType.PreAuth,
                    Installment = a.Length > 7 ? int.Parse(a[7]) : null,
                    Reward = a.Length > 8 ? new RewardDescription {Amount = Amount(a[8]), Name = "Point"} : null
                };
                var payment = await system.PayAsync(order);
                // A failed payment leaves any earlier values for the same order id in place; a
                // successful one replaces them.
                if (payment.Success) payments[a[1]] = payment.ResponseAsDictionary;
                Print(payment);
                break;
            case "capture" when a.Length >= 3:
                Print(await system.ProvisionCommitAsync(new ProvisionCommitModel
                {
                    OrderId = a[1], Amount = Amount(a[2]), Currency = lira, PaymentValues = payments.GetValueOrDefault(a[1], [])
                }));
                break;
            case "inquiry" when a.Length >= 2:
                var status = await system.InquiryOrderAsync(new OrderStatusQuery {OrderId = a[1], PaymentValues = payments.GetValueOrDefault(a[1], [])});
                // The status is copied into an OrderResponse only so that Print can show it. Its
                // error is not carried over, so no error line appears for an inquiry.
                Print(new OrderResponse {Success = status.Success, ResponseAsDictionary = status.ResponseAsDictionary});
                break;
            case "refund" when a.Length >= 3:
                Print(await system.RefundAsync(new RefundRequest {OrderId = a[1], Amount = Amount(a[2])}));
                break;
            case "void" when a.Length >= 2:
                Print(await system.VoidAsync(new VoidRequest {OrderId = a[1]}));
                break;
            case "points" when a.Length >= 5:
                var points = await system.RewardQueryAsync(new RewardQuery {CreditCard = Card(a[1..]), Currency = lira});
                // Success is printed as true only when points are Available. Reward may be null,
                // which prints an empty amount.
                Console.WriteLine($"Success {points.ResultType == PointQueryResultType.Available}");
                Console.WriteLine($"  {points.ResultType}: {points.Reward?.Amount} points");
                break;
            default:
                Console.WriteLine(usage);
                break;
        }
    }
    catch (FormatException)
    {
        Console.WriteLine(usage);
    }
}

// The invariant culture keeps the decimal point a dot whatever the machine's locale, so "12.5" is
// twelve and a half everywhere.
static decimal Amount(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

// Reads only the first four words it is given; the holder name is left unset.
static CreditCard Card(string[] a) =>
    new() {CardNumber = a[0], ExpireMonth = int.Parse(a[1]), ExpireYear = int.Parse(a[2]), Cvv = a[3]};

static void Print(SystemResponse response)
{
    Console.WriteLine($"Success {response.Success}");
    // The property pattern also fails when Error is null, so a response with no error object
    // prints no error line. A null dictionary prints no values.
    if (response.Error is {Code: not null} or {Message: not null})
        Console.WriteLine($"Error {response.Error.Code}: {response.Error.Message}");
    foreach (var (key, value) in response.ResponseAsDictionary ?? [])
        Console.WriteLine($"  {key} = {value}");
}
