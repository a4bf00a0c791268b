/*
 * Sends POST requests through one injected HttpClient and wraps the status code and raw body text
 * in an ExecuteResponse, implementing ISystemClient for two body kinds. Object bodies are
 * serialized to camelCase JSON with nulls omitted and are timed, so Elapsed is filled; key-value
 * bodies are form-url-encoded inside a multipart wrapper and are not timed, leaving Elapsed at its
 * default. Each two-argument overload forwards with no extra headers. Non-success status codes do
 * not throw; callers must check IsSuccessStatusCode.
 */
using Telbeto.PaymentSystem.Sdk;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telbeto.PaymentSystem.Rubikpara;

public class RubikparaSystemClient : ISystemClient<object>, ISystemClient<IEnumerable<KeyValuePair<string, string>>>
{
    /// <summary>
    /// Shared across calls; extra headers go on each call's own request, not on its defaults.
    /// </summary>
    private readonly HttpClient _httpClient;

    public RubikparaSystemClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<ExecuteResponse> ExecuteAsync(string resourceUri, object req)
    {
        return ExecuteAsync(resourceUri, req, null);
    }

    public async Task<ExecuteResponse> ExecuteAsync(string resourceUri, object req, Dictionary<string, string>? additionalHeaders)
    {
        // Extra headers go on this request alone, so each call sends only its own values.
        var request = new HttpRequestMessage(HttpMethod.Post, resourceUri);
        if (additionalHeaders != null)
        {
            foreach (var (key, value) in additionalHeaders)
            {
                // The return value is ignored, so a header that this collection rejects, such as a
                // content header, is skipped silently.
                request.Headers.TryAddWithoutValidation(key, value);
            }
        }

        var (elapsed, response) = await StopwatchUtility.ElapsedAsync(async () =>
        {
            // Serialization runs inside the timed delegate, so Elapsed covers it together with the
            // send.
            request.Content = new StringContent(JsonSerializer.Serialize(req, JsonOptions), Encoding.UTF8, "application/json");
            return await _httpClient.SendAsync(request);
        });

        // The body is read after timing stops, so Elapsed does not include this step.
        var content = await response.Content.ReadAsStringAsync();

        return new ExecuteResponse()
        {
            StatusCode = (int)response.StatusCode,
            IsSuccessStatusCode = response.IsSuccessStatusCode,
            ResponseContent = content,
            Elapsed = elapsed,
        };
    }

    public Task<ExecuteResponse> ExecuteAsync(string resourceUri, IEnumerable<KeyValuePair<string, string>> req)
    {
        return ExecuteAsync(resourceUri, req, null);
    }

    public async Task<ExecuteResponse> ExecuteAsync(string resourceUri, IEnumerable<KeyValuePair<string, string>> req, Dictionary<string, string> additionalHeaders)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, resourceUri);
        if (additionalHeaders != null)
        {
            foreach (var (key, value) in additionalHeaders)
            {
                request.Headers.TryAddWithoutValidation(key, value);
            }
        }

        // The form content becomes the multipart's single part rather than the body itself.
        request.Content = new MultipartContent
        {
            new FormUrlEncodedContent(req)
        };
        var response = await _httpClient.SendAsync(request);

        var content = await response.Content.ReadAsStringAsync();

        return new ExecuteResponse()
        {
            StatusCode = (int)response.StatusCode,
            IsSuccessStatusCode = response.IsSuccessStatusCode,
            ResponseContent = content
        };
    }

    /// <summary>
    /// Shared by every JSON call: a property such as OrderId is written as orderId, and null-valued
    /// properties are left out.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
