// Stand-in for the host program's SDK: the module interfaces through which the host calls a
// payment system.
using Telbeto.PaymentSystem.Sdk.Types.Bin;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.PaymentSystem.Sdk.Types.Reward;

namespace Telbeto.PaymentSystem.Sdk.Module;

public interface ICardPaymentModule
{
    Task<OrderResponse> PayAsync(OrderRequest order);
}

public interface I3dSecureCardModule
{
    Task<RedirectionPaymentForm> Create3dPaymentAsync(OrderRequest model);

    Task<OrderResponse> Complete3dPaymentAsync(OrderRequest model, Dictionary<string, string> form);
}

public interface IInstallmentModule
{
    Task<CommRateResult[]> GetInstallmentsAsync(CommRateRequest query);
}

public interface ITransactionInquiryModule
{
    Task<OrderStatusResult> InquiryOrderAsync(OrderStatusQuery query);
}

public interface ICardProvisioningModule
{
    Task<ProvisionCommitResponse> ProvisionCommitAsync(ProvisionCommitModel model);
}

public interface IReversePaymentModule
{
    Task<RefundResponse> RefundAsync(RefundRequest model);

    Task<VoidResponse> VoidAsync(VoidRequest model);
}

public interface IRewardModule
{
    Task<RewardQueryResult> RewardQueryAsync(RewardQuery query);
}
