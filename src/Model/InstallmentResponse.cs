/*
 * Extends RubikparaResponse with a merchant number and per-network installment pricing groups.
 */
namespace Telbeto.PaymentSystem.Rubikpara.Model;

public class InstallmentResponse : RubikparaResponse
{
    public string MerchantNumber { get; set; }

    public List<LoyaltyInstallmentPricing> LoyaltyInstallmentPricing { get; set; }
}
