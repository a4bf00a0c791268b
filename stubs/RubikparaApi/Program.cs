// Stand-in for the provider's HTTP API, which can't be had here. It keeps its state in memory and
// computes every answer from the requests it was sent: card tokens, installment pricing,
// payments, pre-authorisations and their capture, inquiry, reversal, return and reward points.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

var app = WebApplication.CreateBuilder(args).Build();
var settings = app.Configuration;
var cards = new Dictionary<string, string>(); // card token -> card number
var orders = new Dictionary<string, Order>(); // order id -> order
(int Count, decimal Rate)[] commissionRates = [(1, 0.0125m), (3, 0.035m), (6, 0.06m), (9, 0.085m)];

// Signature = Base64(HMAC(key, PrivateKey + Nonce + ConversationId + Base64(HMAC(key, PublicKey +
// ConversationId)))), key being the Base64-decoded private key.
IResult? Refuse(Func<string, string?> value)
{
    var key = Convert.FromBase64String(settings["PrivateKey"]!);
    string Sign(string text) => Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text)));
    var conversationId = value("ConversationId");
    var expected = Sign(settings["PrivateKey"] + value("Nonce") + conversationId + Sign(settings["PublicKey"] + conversationId));
    return value("PublicKey") == settings["PublicKey"] && value("MerchantNumber") == settings["MerchantId"] && value("Signature") == expected
        ? null
        : Fail(conversationId, "Unauthorized", "The keys or the signature do not match.", 401);
}

IResult? RefuseHeaders(HttpRequest request, out string conversationId)
{
    conversationId = request.Headers["ConversationId"].ToString();
    return Refuse(name => request.Headers[name].ToString());
}

static IResult Fail(string? conversationId, string code, string message, int status = 200) =>
    Results.Json(new {IsSucceed = false, ConversationId = conversationId, ErrorCode = code, ErrorMessage = message}, statusCode: status);

static string Digits(int length) => RandomNumberGenerator.GetString("0123456789", length);

static object Bank() => new {BankRrnNo = Digits(12), BankTansId = Digits(10), BankAuthCode = Digits(6), BankReturnCode = "00"};

static int Minor(decimal amount) => (int) Math.Round(amount * 100);

// Every second digit from the right is doubled; a two-digit product counts as the sum of its digits.
static bool Luhn(string number) => number.Length > 0 && number.All(char.IsAsciiDigit) && number.Reverse()
    .Select((c, i) => (c - '0') * (i % 2 + 1)).Sum(d => d / 10 + d % 10) % 10 == 0;

app.MapPost("v1/tokens", async (HttpRequest request) =>
{
    // The form fields arrive as one form-encoded part of a multipart body.
    var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value!;
    var section = await new MultipartReader(boundary, request.Body).ReadNextSectionAsync();
    var form = await new FormReader(section!.Body).ReadFormAsync();
    string? Field(string name) => form.TryGetValue(name, out var value) ? value.ToString() : null;
    if (Refuse(Field) is { } refused) return refused;
    var cardNumber = Field("CardNumber") ?? "";
    if (!Luhn(cardNumber)) return Fail(Field("ConversationId"), "InvalidCardNumber", "The card number is not valid.", 400);
    var token = Guid.NewGuid().ToString("N");
    lock (orders) cards[token] = cardNumber;
    return Results.Json(new {IsSucceed = true, ConversationId = Field("ConversationId"), CardToken = token});
});

app.MapPost("v1/payments/provision", (HttpRequest request, Body body) =>
{
    if (RefuseHeaders(request, out var id) is { } refused) return refused;
    if (body.TransactionType == null)
    {
        // Installment pricing: one row per installment count, under the card network of the BIN.
        var network = body.Bin?.FirstOrDefault() switch {'4' => "Visa", '5' => "MasterCard", '9' => "Troy", _ => "Unknown"};
        var rows = commissionRates.Select(r => new
        {
            ProfileCardType = network, InstallmentNumber = r.Count, InstallmentNumberEnd = r.Count, CommissionRate = r.Rate,
            body.Amount, CommissionAmount = Math.Round(body.Amount * r.Rate, 2), TotalAmount = body.Amount, IsActive = true
        });
        return Results.Json(new
        {
            IsSucceed = true, ConversationId = id, MerchantNumber = settings["MerchantId"],
            LoyaltyInstallmentPricing = new[] {new {CardNetwork = network, InstallmentPricings = rows}}
        });
    }

    lock (orders)
    {
        Order? order;
        if (body.TransactionType is "Auth" or "PreAuth")
        {
            if (body.CardToken == null || !cards.ContainsKey(body.CardToken) || body.OrderId == null)
                return Fail(id, "CardTokenNotFound", "The card token is unknown.");
            order = orders[body.OrderId] = new Order(body.OrderId, body.TransactionType, body.Amount, body.LoyaltyAmount,
                body.CardToken, id, body.InstallmentNumber, body.Currency);
            if (body.TransactionType == "Auth") order.Paid = body.Amount;
        }
        else if (body.TransactionType == "PostAuth")
        {
            if (!orders.TryGetValue(body.OrderId ?? "", out order) || order.CardToken != body.CardToken)
                return Fail(id, "OrderNotFound", "No order has that id and card token.");
            var left = order is {Type: "PreAuth", Paid: 0, ReturnStatus: "NoAction"} ? order.Amount : 0;
            if (body.Amount <= 0 || body.Amount > left)
                return Fail(id, "NothingToCapture", $"{left} can be captured.");
            order.Paid = body.Amount;
        }
        else
        {
            return Fail(id, "InvalidTransactionType", "The transaction type is unknown.");
        }

        order.Provisions.Add(new Provision(body.Amount, body.TransactionType));
        return Results.Json(new
        {
            IsSucceed = true, ConversationId = id, order.OrderId, ProvisionNumber = Digits(9),
            Description = $"{body.TransactionType} {body.Amount}", BankResponse = Bank()
        });
    }
});

app.MapPost("v1/payments/inquire", (HttpRequest request, Body body) =>
{
    if (RefuseHeaders(request, out var id) is { } refused) return refused;
    lock (orders)
    {
        if (!orders.TryGetValue(body.OrderId ?? "", out var order) || order.ConversationId != body.ConversationId)
            return Fail(id, "OrderNotFound", "No order has that id and conversation id.");
        var card = cards[order.CardToken];
        return Results.Json(new
        {
            IsSucceed = true, ConversationId = id, PaymentConversationId = order.ConversationId, order.OrderId,
            TransactionType = order.Type, TransactionStatus = "Success", Amount = Minor(order.Amount),
            PointAmount = Minor(order.LoyaltyAmount), order.Currency, InstallmentCount = order.Installments,
            BinNumber = card[..Math.Min(6, card.Length)], CardNumber = "****" + card[^Math.Min(4, card.Length)..],
            ProvisionList = order.Provisions.Select(p => new
            {
                Amount = Minor(p.Amount), TransactionStatus = "Success", p.TransactionType, p.TransactionDate
            }),
            order.ReturnStatus
        });
    }
});

// Reverse cancels the whole order; return gives back the amount sent, at most what is left.
app.MapPost("v1/payments/reverse", (HttpRequest request, Body body) => Reverse(request, body, true));
app.MapPost("v1/payments/return", (HttpRequest request, Body body) => Reverse(request, body, false));

IResult Reverse(HttpRequest request, Body body, bool whole)
{
    if (RefuseHeaders(request, out var id) is { } refused) return refused;
    lock (orders)
    {
        if (!orders.TryGetValue(body.OrderId ?? "", out var order))
            return Fail(id, "OrderNotFound", "No order has that id.");
        var left = order.ReturnStatus == "Reversed" ? 0 : order.Paid - order.Returned;
        var amount = whole ? left : body.Amount;
        if (order.ReturnStatus == "Reversed" || !whole && (amount <= 0 || amount > left))
            return Fail(id, "NothingToReturn", $"{left} can be returned.");
        order.Returned += amount;
        order.ReturnStatus = whole ? "Reversed" : "Returned";
        order.Provisions.Add(new Provision(amount, whole ? "Reverse" : "Return"));
        return Results.Json(new
        {
            IsSucceed = true, ConversationId = id, ProvisionNumber = Digits(9), ReturnMessage = $"{amount} returned",
            ApprovalStatus = "Approved", BankResponse = Bank()
        });
    }
}

// Points: 1% of the card's approved payments, less the loyalty amount it spent.
app.MapPost("v1/payments/pointInquiry", (HttpRequest request, Body body) =>
{
    if (RefuseHeaders(request, out var id) is { } refused) return refused;
    lock (orders)
    {
        if (body.CardToken == null || !cards.TryGetValue(body.CardToken, out var card))
            return Fail(id, "CardTokenNotFound", "The card token is unknown.");
        var points = orders.Values.Where(o => cards[o.CardToken] == card)
            .Sum(o => Math.Round((o.Paid - o.Returned) / 100, 2) - o.LoyaltyAmount);
        return Results.Json(new {IsSucceed = true, ConversationId = id, AvailablePoint = points});
    }
});

app.Run();

record Body(decimal Amount, string? Bin, string? CardToken, string? TransactionType, string? OrderId,
    string? ConversationId, decimal LoyaltyAmount, int InstallmentNumber, string? Currency);

record Provision(decimal Amount, string TransactionType)
{
    public string TransactionDate { get; } = DateTime.UtcNow.ToString("s");
}

record Order(string OrderId, string Type, decimal Amount, decimal LoyaltyAmount, string CardToken,
    string ConversationId, int Installments, string? Currency)
{
    public decimal Paid { get; set; }
    public decimal Returned { get; set; }
    public string ReturnStatus { get; set; } = "NoAction";
    public List<Provision> Provisions { get; } = [];
}
