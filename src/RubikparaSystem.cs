/*
 * Connects the SDK's card payment, pre-authorization, refund, void, installment, transaction
 * inquiry and loyalty point modules to the Rubikpara HTTP API, and declares that 3D Secure
 * payments are not supported. Every operation builds a fresh signature from the merchant keys in
 * _parameters. It passes that signature and the merchant number to RubikparaSystemClient as an
 * argument dictionary beside the request body, then deserializes the JSON reply into SDK result
 * types. PayAsync and RewardQueryAsync send card details only to the token endpoint and use the
 * returned token after that. SetSystemParameters must run before any other call, because each
 * request reads keys from _parameters.
 */
using System.Net;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Telbeto.PaymentSystem.Rubikpara.Model;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.Module;
using Telbeto.PaymentSystem.Sdk.Types;
using Telbeto.PaymentSystem.Sdk.Types.Bin;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.PaymentSystem.Sdk.Types.Reward;
using Telbeto.PaymentSystem.Sdk.Utility;
using Telbeto.System.Types;
using Telbeto.Utility.Security;
using Telbeto.Utility.Xml;
using Microsoft.Extensions.Logging;

namespace Telbeto.PaymentSystem.Rubikpara;

/// <summary>
/// Identifies this system by a fixed Id, a display name and a key.
/// </summary>
[SystemDefinition(Id = "4fa32ad3-9abc-4991-b658-ec38157185c8", Name = "Rubikpara", Key = "rubikpara")]
public class RubikparaSystem : SystemBase, ICardPaymentModule, IReversePaymentModule, IInstallmentModule,
    I3dSecureCardModule, ITransactionInquiryModule, ICardProvisioningModule, IRewardModule
{
    private readonly RubikparaSystemClient _sender;
    private readonly ILogger? _logger;
    /// <summary>
    /// Stays null until SetSystemParameters assigns it, so any request made before then throws a
    /// NullReferenceException when it reads PublicKey or PrivateKey.
    /// </summary>
    private RubikparaSystemParameters _parameters = null!;

    public RubikparaSystem(RubikparaSystemClient sender, ILoggerFactory? loggerFactory)
    {
        _sender = sender;
        _logger = loggerFactory?.CreateLogger<RubikparaSystem>();
    }

    /// <summary>
    /// Builds a new SystemAttributes object on every read; the flags describe what this system
    /// offers, for example reward and transaction status queries but no webhooks, transfer payments
    /// or common payment page.
    /// </summary>
    public override SystemAttributes Attributes
        => new()
        {
            DirectPayment = true,
            SecurePayment = true,
            AllowChangeCommApplyType = false,
            SupportTransferPayment = false,
            SupportWebhook = false,
            ParametersTypeDefinition = typeof(RubikparaSystemParameters),
            RewardQuery = true,
            TransactionStatusQuery = true,
            SupportCommonPaymentPage = false
        };

    /// <summary>
    /// Produces a one-time authentication triple in two HMAC-SHA256 rounds keyed with the
    /// Base64-decoded private key. The first round hashes the public key followed by the
    /// millisecond timestamp. The second round hashes the private key, the random string, the
    /// timestamp and the first hash, concatenated in that order. The random string, the second hash
    /// and the timestamp text are returned together. Because the timestamp and the random part
    /// change on each call, every request creates its own signature.
    /// </summary>
    private RubikparaSignature createAuthSignature()
    {
        var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A 32-character random value made URL friendly, so it can travel as a plain string
        // argument.
        var random = RandomString.MakeUrlFriendly(RandomString.Create(32));
        var signature = (_parameters.PublicKey + ms).HMACSHA256(new Base64HmacKey(_parameters.PrivateKey))
            .ToBase64();
        // The concatenation order here is part of what the second hash covers, so changing it
        // changes every signature.
        var authString = _parameters.PrivateKey + random + ms + signature;
        var auth = authString.HMACSHA256(new Base64HmacKey(_parameters.PrivateKey)).ToBase64();

        return new RubikparaSignature(random, auth, ms.ToString());
    }

    /// <summary>
    /// Both 3D Secure entry points throw NotSupportedException, so callers must use PayAsync for
    /// card payments.
    /// </summary>
    public Task<OrderResponse> Complete3dPaymentAsync(OrderRequest model, Dictionary<string, string> form)
    {
        throw new NotSupportedException();
    }

    public Task<RedirectionPaymentForm> Create3dPaymentAsync(OrderRequest model)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Sends the amount and the card BIN, then flattens the installment pricings of every loyalty
    /// group into one array. NetAmount is the total minus the commission. For example, a
    /// TotalAmount of 110 with a CommissionAmount of 10 gives PaidAmount 110 and NetAmount 100. The
    /// card's BIN level is copied into each row as its CardProgram.
    /// </summary>
    public async Task<CommRateResult[]> GetInstallmentsAsync(CommRateRequest query)
    {
        var auth = createAuthSignature();

        var args = new Dictionary<string, string>
        {
            ["PublicKey"] = _parameters.PublicKey,
            ["Nonce"] = auth.Nonce,
            ["Signature"] = auth.Signature,
            ["ConversationId"] = auth.ConversationId,
            ["MerchantNumber"] = _parameters.MerchantId
        };
        var result = await _sender.ExecuteAsync("v1/payments/provision",
            new
            {
                Amount = query.Amount,
                Bin = query.Bin.Number
            },
            args);

        if (!result.IsSuccessStatusCode)
        {
            // A failed HTTP status yields an empty list rather than an error, so callers cannot
            // tell a failure apart from a card with no installment options.
            return Array.Empty<CommRateResult>();
        }

        var response = JsonSerializer.Deserialize<InstallmentResponse>(result.ResponseContent, JsonOptions.Default);
        return response.LoyaltyInstallmentPricing.SelectMany(x => x.InstallmentPricings)
            .Select(x => new CommRateResult
            {
                CardProgram = query.Bin.Level,
                CommRate = x.CommissionRate,
                Installment = x.InstallmentNumber,
                PaidAmount = x.TotalAmount,
                NetAmount = x.TotalAmount - x.CommissionAmount
            })
            .ToArray();
    }

    /// <summary>
    /// Reports ResultType Successful whenever the inquiry itself got a reply. Success is true only
    /// when ReturnStatus is "NoAction" and TransactionStatus is "Success"; any other pair marks the
    /// order as not paid.
    /// </summary>
    public async Task<OrderStatusResult> InquiryOrderAsync(OrderStatusQuery query)
    {
        var auth = createAuthSignature();
        var args = new Dictionary<string, string>
        {
            ["PublicKey"] = _parameters.PublicKey,
            ["Nonce"] = auth.Nonce,
            ["Signature"] = auth.Signature,
            ["ConversationId"] = auth.ConversationId,
            ["MerchantNumber"] = _parameters.MerchantId,
            ["ClientIpAddress"] = query.IP
        };

        // The inquiry needs the ConversationId stored with the earlier payment values; without it
        // the method returns ErrorOnQuery and makes no HTTP call.
        if (!query.PaymentValues.TryGetXmlNodePath("ConversationId", out var conversationId))
        {
            return OrderStatusResult.ErrorOnQuery;
        }

        var result = await _sender.ExecuteAsync("v1/payments/inquire",
            new
            {
                ConversationId = conversationId.Value,
                OrderId = query.OrderId,
                Currency = "TR"
            },
            args);

        if (!result.IsSuccessStatusCode)
        {
            return OrderStatusResult.ErrorOnQuery;
        }

        var response = JsonSerializer.Deserialize<TransactionInquiryResponse>(
            result.ResponseContent, JsonOptions.Default);

        return new OrderStatusResult
        {
            ResultType = ResultType.Successful,
            ResponseAsDictionary = XmlSerialize.Serialize(response).Convert(),
            Success = response.ReturnStatus == "NoAction" && response.TransactionStatus == "Success"
        };
    }

    /// <summary>
    /// Exchanges the raw card for a token. Unlike the other calls, the card fields and the
    /// signature values go together in one dictionary body. The month and year are sent as
    /// two-digit strings.
    /// </summary>
    private async Task<Response<string>> createCardTokenAsync(CreditCard card)
    {
        var auth = createAuthSignature();
        var result = await _sender.ExecuteAsync("v1/tokens",
            new Dictionary<string, string>
            {
                ["CardNumber"] = card.CardNumber,
                ["ExpireMonth"] = card.ExpireMonth.TwoDigitExpireMonth(),
                ["ExpireYear"] = card.ExpireYear.TwoDigitExpireYear(),
                ["Cvv"] = card.Cvv,
                ["PublicKey"] = _parameters.PublicKey,
                ["Nonce"] = auth.Nonce,
                ["Signature"] = auth.Signature,
                ["ConversationId"] = auth.ConversationId,
                ["MerchantNumber"] = _parameters.MerchantId
            });

        if (!result.IsSuccessStatusCode)
        {
            // On failure the raw reply body is placed both in the HTTP error and in Value, so
            // callers can show it.
            return new Response<string> {Error = HttpError.New(result.ResponseContent, (HttpStatusCode) result.StatusCode), Value = result.ResponseContent};
        }
        
        // A successful reply must contain a "cardToken" property; if it is missing, GetProperty
        // throws KeyNotFoundException.
        using var document = JsonDocument.Parse(result.ResponseContent);
        return new Response<string>
        {
            Value = document.RootElement.GetProperty("cardToken")
                .GetString()
        };
        
    }

    /// <summary>
    /// Runs two signed requests in order, first the card token and then the provision. If
    /// tokenization fails, the method returns the tokenization error and its body without charging
    /// anything.
    /// </summary>
    public async Task<OrderResponse> PayAsync(OrderRequest order)
    {
        var cardTokenResult = await createCardTokenAsync(order.CreditCard);
        if (!cardTokenResult.Success)
        {
            return new OrderResponse{Error = new SystemError {Message = cardTokenResult.Error.Summary}, Content = cardTokenResult.Value};
        }
        
        // Takes a new signature here, separate from the one used for the token request.
        var auth = createAuthSignature();
        var args = new Dictionary<string, string>
        {
            ["PublicKey"] = _parameters.PublicKey,
            ["Nonce"] = auth.Nonce,
            ["Signature"] = auth.Signature,
            ["ConversationId"] = auth.ConversationId,
            ["MerchantNumber"] = _parameters.MerchantId,
            ["ClientIpAddress"] = order.IP
        };

        var result = await _sender.ExecuteAsync("v1/payments/provision",
            new
            {
                Amount = order.TotalAmount,
                LoyaltyAmount = order.Reward.TryGetRewardAmount(out var rewardAmount) ? rewardAmount : decimal.Zero,
                CardToken = cardTokenResult.Value,
                Currency = order.Currency.Iso4217,
                TransactionType = (order.ChargeType == OrderChargeType.Pay) ? "Auth" : "PreAuth",
                Mode = "Unknown",
                InstallmentNumber = order.Installment ?? 0,
                OrderId = order.OrderId,
                Language = order.TwoLetterLanguage,
                BuyerName = order.Name,
                BuyerSurname = string.Empty,
                BuyerPhone = order.Phone,
                OrderDescription = order.Explanation,
                NameOnCard = order.CreditCard.CardHolderName
            }, args);

        if (!result.IsSuccessStatusCode)
        {
            return new OrderResponse {Error = new SystemError {Message = result.ResponseContent}, Content = result.ResponseContent};
        }

        var response = JsonSerializer.Deserialize<PaymentResponse>(result.ResponseContent, JsonOptions.Default);
        // Copies the token onto the response before it is serialized into ResponseAsDictionary. In
        // this way the token is kept with the payment result, and ProvisionCommitAsync later looks
        // up a "CardToken" node in the payment values.
        response.CardToken = cardTokenResult.Value;
        return new OrderResponse
        {
            Success = response.IsSucceed,
            Content = result.ResponseContent,
            ResponseAsDictionary = XmlSerialize.Serialize(response).Convert()
        };
    }

    /// <summary>
    /// Completes an earlier pre-authorization with a "PostAuth" provision for the given amount. It
    /// reuses the stored card token, so no card data is needed at this step.
    /// </summary>
    public async Task<ProvisionCommitResponse> ProvisionCommitAsync(ProvisionCommitModel model)
    {
        var auth = createAuthSignature();
        var args = new Dictionary<string, string>
        {
            ["PublicKey"] = _parameters.PublicKey,
            ["Nonce"] = auth.Nonce,
            ["Signature"] = auth.Signature,
            ["ConversationId"] = auth.ConversationId,
            ["MerchantNumber"] = _parameters.MerchantId,
            ["ClientIpAddress"] = model.IP
        };

        // If no "CardToken" is found, the method returns an error before signing or sending
        // anything.
        if (!model.PaymentValues.TryGetXmlNodePath("CardToken", out var cardToken))
        {
            return new ProvisionCommitResponse {Error = new SystemError {Message = "The payment values hold no CardToken."}};
        }
        var result = await _sender.ExecuteAsync("v1/payments/provision",
            new
            {
                Amount = model.Amount,
                CardToken = cardToken.Value,
                Currency = model.Currency.Iso4217,
                TransactionType = "PostAuth",
                OrderId = model.OrderId,
                Language = model.TwoLetterLanguage
            }, args);

        if (!result.IsSuccessStatusCode)
        {
            return new ProvisionCommitResponse {Error = new SystemError {Message = result.ResponseContent}, Content = result.ResponseContent};
        }

        var response = JsonSerializer.Deserialize<PaymentResponse>(result.ResponseContent, JsonOptions.Default);
        return new ProvisionCommitResponse
        {
            Success = response.IsSucceed,
            Content = result.ResponseContent,
            ResponseAsDictionary = XmlSerialize.Serialize(response).Convert()
        };
    }

    /// <summary>
    /// Returns the amount passed in the model for the given order. A non-success HTTP status puts
    /// the raw body into both Error and Content.
    /// </summary>
    public async Task<RefundResponse> RefundAsync(RefundRequest model)
    {
        var auth = createAuthSignature();

        var args = new Dictionary<string, string>
        {
            ["PublicKey"] = _parameters.PublicKey,
            ["Nonce"] = auth.Nonce,
            ["Signature"] = auth.Signature,
            ["ConversationId"] = auth.ConversationId,
            ["MerchantNumber"] = _parameters.MerchantId,
            ["ClientIpAddress"] = model.IP
        };

        // Refund and void use different endpoints, "return" and "reverse"; only the refund call
        // sends an amount, since a void cancels the whole order.
        var result = await _sender.ExecuteAsync("v1/payments/return",
            new
            {
                OrderId = model.OrderId,
                Amount = model.Amount,
                Currency = "TR"
            },
            args);

        if (!result.IsSuccessStatusCode)
        {
            return new RefundResponse {Error = new SystemError {Message = result.ResponseContent}, Content = result.ResponseContent};
        }

        // Error is filled from the reply's code and message even when IsSucceed is true, so
        // Success is the field to check.
        var response = JsonSerializer.Deserialize<ReverseResponse>(result.ResponseContent, JsonOptions.Default);
        return new RefundResponse
        {
            Content = result.ResponseContent,
            Error = new SystemError(response.ErrorCode, response.ErrorMessage),
            ResponseAsDictionary = XmlSerialize.Serialize(response).Convert(),
            Success = response.IsSucceed
        };
    }

    /// <summary>
    /// Must be called before any request; the cast throws InvalidCastException if the parameters
    /// are not RubikparaSystemParameters.
    /// </summary>
    public override void SetSystemParameters(SystemParametersBase parameters)
    {
        _parameters = (RubikparaSystemParameters) parameters;
    }

    /// <summary>
    /// Cancels the order by its id. On an HTTP failure the status code is also copied into the
    /// error, which RefundAsync does not do.
    /// </summary>
    public async Task<VoidResponse> VoidAsync(VoidRequest model)
    {
        var auth = createAuthSignature();

        var args = new Dictionary<string, string>
        {
            ["PublicKey"] = _parameters.PublicKey,
            ["Nonce"] = auth.Nonce,
            ["Signature"] = auth.Signature,
            ["ConversationId"] = auth.ConversationId,
            ["MerchantNumber"] = _parameters.MerchantId,
            ["ClientIpAddress"] = model.IP
        };

        var result = await _sender.ExecuteAsync("v1/payments/reverse",
            new
            {
                OrderId = model.OrderId,
                Currency = "TR"
            },
            args);

        if (!result.IsSuccessStatusCode)
        {
            return new VoidResponse
            {
                Error = new SystemError
                {
                    Message = result.ResponseContent,
                    HttpStatusCode = (HttpStatusCode) result.StatusCode
                },
                Content = result.ResponseContent
            };
        }

        var response = JsonSerializer.Deserialize<ReverseResponse>(result.ResponseContent, JsonOptions.Default);

        return new VoidResponse
        {
            Content = result.ResponseContent,
            Error = new SystemError {Code = response.ErrorCode, Message = response.ErrorMessage},
            ResponseAsDictionary = XmlSerialize.Serialize(response).Convert(),
            Success = response.IsSucceed
        };
    }

    /// <summary>
    /// Tokenizes the card first, then asks for its point balance. A failure in either step returns
    /// RewardQueryResult.QueryError.
    /// </summary>
    public async Task<RewardQueryResult> RewardQueryAsync(RewardQuery query)
    {
        var cardToken = await createCardTokenAsync(query.CreditCard);
        if (!cardToken.Success)
        {
            return RewardQueryResult.QueryError;
        }
        
        var auth = createAuthSignature();

        var args = new Dictionary<string, string>
        {
            ["PublicKey"] = _parameters.PublicKey,
            ["Nonce"] = auth.Nonce,
            ["Signature"] = auth.Signature,
            ["ConversationId"] = auth.ConversationId,
            ["MerchantNumber"] = _parameters.MerchantId,
            ["ClientIpAddress"] = query.IP
        };

        var result = await _sender.ExecuteAsync("v1/payments/pointInquiry",
            new
            {
                CardToken = cardToken.Value,
                Currency = "TR",
                PointType = query.Currency.Iso4217
            },
            args);

        if (!result.IsSuccessStatusCode)
        {
            return RewardQueryResult.QueryError;
        }

        var response = JsonSerializer.Deserialize<RewardInquiryResponse>(result.ResponseContent, JsonOptions.Default);

        // IsSucceed chooses between Available and Unavailable. AvailablePoint is reported under
        // the name "Point" in both cases.
        return new RewardQueryResult
        {
            ResultType = response.IsSucceed ? PointQueryResultType.Available : PointQueryResultType.Unavailable,
            Reward = new RewardDescription {Amount = response.AvailablePoint, Name = "Point"}
        };
    }
}
