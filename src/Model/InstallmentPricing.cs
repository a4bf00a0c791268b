/*
 * InstallmentPricing holds one pricing row: card type, installment numbers, commission rate and
 * amounts, blocked day count and an active flag. LoyaltyInstallmentPricing groups such rows under
 * a card network string.
 */
namespace Telbeto.PaymentSystem.Rubikpara.Model;

public class InstallmentPricing
{
    public string ProfileCardType { get; set; }
    public int InstallmentNumber { get; set; }
    public int InstallmentNumberEnd { get; set; }
    public decimal CommissionRate { get; set; }
    public decimal Amount { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public int BlockedDayNumber { get; set; }
    public bool IsActive { get; set; }
}

public class LoyaltyInstallmentPricing
{
    public string CardNetwork { get; set; }
    public List<InstallmentPricing> InstallmentPricings { get; set; }
}
