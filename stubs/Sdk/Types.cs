// Stand-in for the host program's SDK: the requests that the host hands to a payment system and
// the results that it reads back.
using System.Net;
using Telbeto.PaymentSystem.Sdk.Types.Reward;

namespace Telbeto.PaymentSystem.Sdk.Types
{
    public class CreditCard
    {
        public string CardNumber { get; set; }
        public string CardHolderName { get; set; }
        public int ExpireMonth { get; set; }
        public int ExpireYear { get; set; }
        public string Cvv { get; set; }
    }

    public class Currency
    {
        public string Iso4217 { get; set; }
    }

    public class SystemError
    {
        public SystemError()
        {
        }

        public SystemError(string code, string message)
        {
            Code = code;
            Message = message;
        }

        public string Code { get; set; }
        public string Message { get; set; }
        public HttpStatusCode? HttpStatusCode { get; set; }
    }

    public enum ResultType
    {
        Successful,
        Error
    }

    /// <summary>
    /// What every payment operation answers: its outcome, the provider's reply and its values.
    /// </summary>
    public abstract class SystemResponse
    {
        public bool Success { get; set; }
        public string Content { get; set; }
        public SystemError Error { get; set; }
        public Dictionary<string, string> ResponseAsDictionary { get; set; }
    }
}

namespace Telbeto.PaymentSystem.Sdk.Types.Bin
{
    public class BinInfo
    {
        public string Number { get; set; }
        public string Level { get; set; }
    }

    public class CommRateRequest
    {
        public decimal Amount { get; set; }
        public BinInfo Bin { get; set; }
    }

    public class CommRateResult
    {
        public string CardProgram { get; set; }
        public decimal CommRate { get; set; }
        public int Installment { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal NetAmount { get; set; }
    }
}

namespace Telbeto.PaymentSystem.Sdk.Types.Order
{
    public enum OrderChargeType
    {
        Pay,
        PreAuth
    }

    public class OrderRequest
    {
        public string OrderId { get; set; }
        public OrderChargeType ChargeType { get; set; }
        public decimal TotalAmount { get; set; }
        public Currency Currency { get; set; }
        public int? Installment { get; set; }
        public CreditCard CreditCard { get; set; }
        public RewardDescription Reward { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Explanation { get; set; }
        public string TwoLetterLanguage { get; set; }
        public string IP { get; set; }
    }

    public class OrderResponse : SystemResponse
    {
    }

    public class RedirectionPaymentForm
    {
    }
}

namespace Telbeto.PaymentSystem.Sdk.Types.OrderCheck
{
    public class OrderStatusQuery
    {
        public string OrderId { get; set; }
        public Dictionary<string, string> PaymentValues { get; set; }
        public string IP { get; set; }
    }

    public class OrderStatusResult
    {
        public static OrderStatusResult ErrorOnQuery => new() {ResultType = ResultType.Error};

        public ResultType ResultType { get; set; }
        public bool Success { get; set; }
        public Dictionary<string, string> ResponseAsDictionary { get; set; }
    }
}

namespace Telbeto.PaymentSystem.Sdk.Types.Provision
{
    public class ProvisionCommitModel
    {
        public string OrderId { get; set; }
        public decimal Amount { get; set; }
        public Currency Currency { get; set; }
        public Dictionary<string, string> PaymentValues { get; set; }
        public string TwoLetterLanguage { get; set; }
        public string IP { get; set; }
    }

    public class ProvisionCommitResponse : SystemResponse
    {
    }
}

namespace Telbeto.PaymentSystem.Sdk.Types.ReversePayment
{
    public class RefundRequest
    {
        public string OrderId { get; set; }
        public decimal Amount { get; set; }
        public string IP { get; set; }
    }

    public class RefundResponse : SystemResponse
    {
    }

    public class VoidRequest
    {
        public string OrderId { get; set; }
        public string IP { get; set; }
    }

    public class VoidResponse : SystemResponse
    {
    }
}

namespace Telbeto.PaymentSystem.Sdk.Types.Reward
{
    public enum PointQueryResultType
    {
        Available,
        Unavailable,
        Error
    }

    public class RewardDescription
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
    }

    public class RewardQuery
    {
        public CreditCard CreditCard { get; set; }
        public Currency Currency { get; set; }
        public string IP { get; set; }
    }

    public class RewardQueryResult
    {
        public static RewardQueryResult QueryError => new() {ResultType = PointQueryResultType.Error};

        public PointQueryResultType ResultType { get; set; }
        public RewardDescription Reward { get; set; }
    }
}
