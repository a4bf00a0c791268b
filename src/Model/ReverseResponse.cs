/*
 * Extends RubikparaResponse with provision number, return message, approval status and a nested
 * BankResponse.
 */
namespace Telbeto.PaymentSystem.Rubikpara.Model;

public class ReverseResponse : RubikparaResponse
{
    public string ProvisionNumber { get; set; }
    public string ReturnMessage { get; set; }
    public string ApprovalStatus { get; set; }
    public BankResponse BankResponse { get; set; }
}
