/*
 * Extends RubikparaResponse with one transaction's details: identifiers, type and status, amounts,
 * currency, installment count, card attributes, issuer bank code, a 3DS flag and a list of
 * provision entries.
 */
namespace Telbeto.PaymentSystem.Rubikpara.Model;

public class TransactionInquiryResponse : RubikparaResponse
{
    public string PaymentConversationId { get; set; }
    public string OrderId { get; set; }
    public string TransactionType { get; set; }
    public string TransactionStatus { get; set; }
    /// <summary>
    /// Amount and PointAmount are integers here, unlike the decimal amounts in InstallmentPricing.
    /// </summary>
    public int Amount { get; set; }
    public int PointAmount { get; set; }
    public string Currency { get; set; }
    public int InstallmentCount { get; set; }
    public string BinNumber { get; set; }
    public string CardNumber { get; set; }
    public string CardBrand { get; set; }
    public string CardNetwork { get; set; }
    public string CardType { get; set; }
    public int IssuerBankCode { get; set; }
    public bool Is3ds { get; set; }
    public List<ProvisionList> ProvisionList { get; set; }
    public string ReturnStatus { get; set; }
}

/// <summary>
/// Shares its name with the list property that holds it.
/// </summary>
public class ProvisionList
{
    public int Amount { get; set; }
    public string TransactionStatus { get; set; }
    public string TransactionType { get; set; }
    public string TransactionDate { get; set; }
}
