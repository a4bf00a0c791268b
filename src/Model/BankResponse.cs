/*
 * Holds four bank-side string values that PaymentResponse and ReverseResponse each carry as
 * BankResponse.
 */
namespace Telbeto.PaymentSystem.Rubikpara.Model
{
    public class BankResponse
    {
        public string BankRrnNo { get; set; }
        public string BankTansId { get; set; }
        public string BankAuthCode { get; set; }
        public string BankReturnCode { get; set; }
    }
}
