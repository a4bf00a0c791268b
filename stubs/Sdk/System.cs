// Stand-in for the host program's SDK: the contracts through which the host loads and calls a
// payment system.
using System.Diagnostics;

namespace Telbeto.PaymentSystem.Sdk;

public abstract class SystemBase
{
    public abstract SystemAttributes Attributes { get; }

    public abstract void SetSystemParameters(SystemParametersBase parameters);
}

public class SystemAttributes
{
    public bool DirectPayment { get; set; }
    public bool SecurePayment { get; set; }
    public bool AllowChangeCommApplyType { get; set; }
    public bool SupportTransferPayment { get; set; }
    public bool SupportWebhook { get; set; }
    public Type ParametersTypeDefinition { get; set; }
    public bool RewardQuery { get; set; }
    public bool TransactionStatusQuery { get; set; }
    public bool SupportCommonPaymentPage { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class SystemDefinitionAttribute : Attribute
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Key { get; set; }
}

public abstract class SystemParametersBase
{
}

[AttributeUsage(AttributeTargets.Property)]
public class SystemParameterAttribute : Attribute
{
    public bool Editable { get; set; }
    public bool Sensetive { get; set; }
}

public interface ISystemClient<T>
{
    Task<ExecuteResponse> ExecuteAsync(string resourceUri, T req);

    Task<ExecuteResponse> ExecuteAsync(string resourceUri, T req, Dictionary<string, string> additionalHeaders);
}

public class ExecuteResponse
{
    public int StatusCode { get; set; }
    public bool IsSuccessStatusCode { get; set; }
    public string ResponseContent { get; set; }
    public TimeSpan Elapsed { get; set; }
}

public static class StopwatchUtility
{
    public static async Task<(TimeSpan Elapsed, T Result)> ElapsedAsync<T>(Func<Task<T>> action)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = await action();
        return (stopwatch.Elapsed, result);
    }
}
