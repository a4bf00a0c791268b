/*
 * Connection settings for this payment system: Host is marked not editable, PrivateKey sensitive
 * and editable, MerchantId editable, while PublicKey carries no SystemParameter attribute.
 */
using Telbeto.PaymentSystem.Sdk;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Telbeto.PaymentSystem.Rubikpara;

public class RubikparaSystemParameters : SystemParametersBase
{
    [SystemParameter(Editable = false)]
    public string Host { get; set; }

    public string PublicKey { get; set; }

    [SystemParameter(Sensetive = true, Editable = true)]
    public string PrivateKey { get; set; }

    [SystemParameter(Editable = true)]
    public string MerchantId { get; set; }
}
