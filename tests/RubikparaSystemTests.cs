using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telbeto.PaymentSystem.Sdk.Types;
using Telbeto.PaymentSystem.Sdk.Types.Bin;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.PaymentSystem.Sdk.Types.Reward;

namespace Telbeto.PaymentSystem.Rubikpara.Tests;

/// <summary>
/// Each job runs through RubikparaSystem as the host joins it, against the provider stand-in
/// hosted in memory; every test gets a stand-in of its own.
/// </summary>
public class RubikparaSystemTests : IDisposable
{
    private const string Card = "4111111111111111";
    private static readonly Currency Lira = new() {Iso4217 = "TRY"};
    private readonly WebApplicationFactory<Program> _api = new();

    public void Dispose() => _api.Dispose();

    private RubikparaSystem CreateSystem(string? privateKey = null)
    {
        var settings = _api.Services.GetRequiredService<IConfiguration>();
        var system = new RubikparaSystem(new RubikparaSystemClient(_api.CreateClient()), null);
        system.SetSystemParameters(new RubikparaSystemParameters
        {
            Host = _api.Server.BaseAddress.ToString(),
            PublicKey = settings["PublicKey"]!,
            PrivateKey = privateKey ?? settings["PrivateKey"]!,
            MerchantId = settings["MerchantId"]!
        });
        return system;
    }

    private static CreditCard CreditCard(string number = Card) =>
        new() {CardNumber = number, CardHolderName = "Ada Yilmaz", ExpireMonth = 7, ExpireYear = 2030, Cvv = "123"};

    private static OrderRequest Order(string orderId, decimal amount, OrderChargeType type = OrderChargeType.Pay,
        string card = Card) =>
        new() {OrderId = orderId, TotalAmount = amount, ChargeType = type, Currency = Lira, CreditCard = CreditCard(card)};

    [Fact]
    public async Task Installments_AreComputedFromTheAmount_OnEachOfTwoSignedCalls()
    {
        var system = CreateSystem();

        var visa = await system.GetInstallmentsAsync(new CommRateRequest {Amount = 1000m, Bin = new BinInfo {Number = "411111", Level = "Classic"}});
        var master = await system.GetInstallmentsAsync(new CommRateRequest {Amount = 200m, Bin = new BinInfo {Number = "540061", Level = "Gold"}});

        var three = Assert.Single(visa, r => r.Installment == 3);
        Assert.Equal((1000m, 965m, 0.035m, "Classic"), (three.PaidAmount, three.NetAmount, three.CommRate, three.CardProgram));
        Assert.Equal(200m - 200m * 0.035m, Assert.Single(master, r => r.Installment == 3).NetAmount);
    }

    [Fact]
    public async Task Sale_IsApprovedAndKeepsTheProvidersValues()
    {
        var result = await CreateSystem().PayAsync(Order("sale-1", 150m));

        Assert.True(result.Success, result.Content);
        Assert.Equal("sale-1", result.ResponseAsDictionary["OrderId"]);
        Assert.Equal("Auth 150", result.ResponseAsDictionary["Description"]);
        // The bank's nested reply is expected under a key that joins parent and child with a
        // slash.
        Assert.Equal("00", result.ResponseAsDictionary["BankResponse/BankReturnCode"]);
    }

    [Fact]
    public async Task PreAuthorisation_IsApproved_AndCapturedWithItsPaymentValues()
    {
        var system = CreateSystem();
        var preAuth = await system.PayAsync(Order("pre-1", 200m, OrderChargeType.PreAuth));

        var capture = await system.ProvisionCommitAsync(new ProvisionCommitModel
        {
            OrderId = "pre-1", Amount = 120m, Currency = Lira, PaymentValues = preAuth.ResponseAsDictionary
        });

        Assert.True(preAuth.Success, preAuth.Content);
        Assert.Equal("PreAuth 200", preAuth.ResponseAsDictionary["Description"]);
        Assert.True(capture.Success, capture.Content);
        Assert.Equal("PostAuth 120", capture.ResponseAsDictionary["Description"]);
    }

    [Fact]
    public async Task Refund_ReturnsTheAmountSent_RefusesMoreThanIsLeft_AndInquiryTellsPaidFromRefunded()
    {
        var system = CreateSystem();
        var payment = await system.PayAsync(Order("refund-1", 80m));
        var query = new OrderStatusQuery {OrderId = "refund-1", PaymentValues = payment.ResponseAsDictionary};

        // Queried before the refund, the amount comes back in minor units: 80 × 100 = 8000.
        var paid = await system.InquiryOrderAsync(query);
        var refund = await system.RefundAsync(new RefundRequest {OrderId = "refund-1", Amount = 30m});
        // After 30 of 80 has been returned only 50 remains, so 60 is refused with NothingToReturn.
        var tooMuch = await system.RefundAsync(new RefundRequest {OrderId = "refund-1", Amount = 60m});
        var refunded = await system.InquiryOrderAsync(query);

        Assert.True(paid.Success);
        Assert.Equal("8000", paid.ResponseAsDictionary["Amount"]);
        Assert.True(refund.Success, refund.Content);
        Assert.Equal("30 returned", refund.ResponseAsDictionary["ReturnMessage"]);
        Assert.False(tooMuch.Success);
        Assert.Equal("NothingToReturn", tooMuch.Error.Code);
        Assert.False(refunded.Success);
        Assert.Equal("Returned", refunded.ResponseAsDictionary["ReturnStatus"]);
    }

    [Fact]
    public async Task Void_CancelsTheWholeOrder_Once()
    {
        var system = CreateSystem();
        await system.PayAsync(Order("void-1", 100m));

        var first = await system.VoidAsync(new VoidRequest {OrderId = "void-1"});
        var second = await system.VoidAsync(new VoidRequest {OrderId = "void-1"});

        Assert.True(first.Success, first.Content);
        Assert.Equal("100 returned", first.ResponseAsDictionary["ReturnMessage"]);
        Assert.False(second.Success);
        Assert.Equal("NothingToReturn", second.Error.Code);
    }

    [Fact]
    public async Task Points_AreEarnedBySales_AndSpentAsReward()
    {
        var system = CreateSystem();
        await system.PayAsync(Order("points-1", 250m));
        var spending = Order("points-2", 100m);
        spending.Reward = new RewardDescription {Amount = 2m};
        await system.PayAsync(spending);

        var points = await system.RewardQueryAsync(new RewardQuery {CreditCard = CreditCard(), Currency = Lira});

        Assert.Equal(PointQueryResultType.Available, points.ResultType);
        Assert.Equal(2.5m + 1m - 2m, points.Reward.Amount);
    }

    [Fact]
    public async Task BadCardNumber_EndsInTheTokenizationError()
    {
        var system = CreateSystem();

        // Differs from Card in its last digit and fails the Luhn check, so tokenisation is refused
        // with InvalidCardNumber. An empty number fails the check too, and the points query is
        // expected to end in Error.
        var payment = await system.PayAsync(Order("bad-card", 10m, card: "4111111111111112"));
        var points = await system.RewardQueryAsync(new RewardQuery {CreditCard = CreditCard(""), Currency = Lira});

        Assert.False(payment.Success);
        Assert.Contains("InvalidCardNumber", payment.Error.Message);
        Assert.Equal(PointQueryResultType.Error, points.ResultType);
    }

    [Fact]
    public async Task SettingsWithAnotherPrivateKey_AreRefused()
    {
        var system = CreateSystem(Convert.ToBase64String(new byte[32]));

        var payment = await system.PayAsync(Order("wrong-key", 10m));
        var installments = await system.GetInstallmentsAsync(new CommRateRequest {Amount = 10m, Bin = new BinInfo {Number = "411111"}});

        Assert.False(payment.Success);
        Assert.Contains("Unauthorized", payment.Error.Message);
        Assert.Empty(installments);
    }
}
