/*
 * Extends RubikparaResponse with a single decimal available point balance.
 */
namespace Telbeto.PaymentSystem.Rubikpara.Model;

public class RewardInquiryResponse : RubikparaResponse
{
    public decimal AvailablePoint { get; set; }
}
