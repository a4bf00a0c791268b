/*
 * Extends RubikparaResponse with payment result fields, a nested BankResponse for bank-side codes,
 * and a card token.
 */
namespace Telbeto.PaymentSystem.Rubikpara.Model
{
    public class PaymentResponse : RubikparaResponse
    {
        public string OrderId { get; set; }
        public string ProvisionNumber { get; set; }
        public string Description { get; set; }
        public BankResponse BankResponse { get; set; }
        public string CardToken { get; set; }

    }
}
