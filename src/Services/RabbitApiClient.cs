/*
 * Wraps the Rabbit API's HTTP endpoints as async methods over one HttpClient whose base address is
 * fixed when the client is built. Every public call except HealthAsync goes through SendAsync,
 * which adds an optional bearer token, writes an optional anonymous body as snake_case JSON, lets
 * the caller add headers, and reads the reply into the requested type. Calls that return only text
 * unwrap the server's MessageReply. Store calls pass the store token as the bearer, account calls
 * the login token, and ChangePasswordAsync sends both. ErrorMessage is internal so SingBoxService
 * can read the same {"message": ...} error shape.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ValmeTo.Windows.Models;

namespace ValmeTo.Windows.Services;

/// <summary>
/// The Rabbit API over one HttpClient. Bodies are the snake_case JSON of the model records; a
/// failed call throws InvalidOperationException with the server's message, so callers can show it.
/// </summary>
public sealed class RabbitApiClient
{
    private const string DefaultBaseAddress = "https://website.example";
    /// <summary>
    /// Names are lowercased snake_case both when writing bodies and when reading replies, so
    /// oldPassword goes out as old_password and a reply field must be spelled exactly so, as in
    /// "message" for MessageReply.Message, since matching stays case-sensitive.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http;

    public RabbitApiClient()
    {
        // VALMETO_API_BASE points the client at another server, such as the local stub.
        var baseAddress = Environment.GetEnvironmentVariable("VALMETO_API_BASE");
        // A variable that is set but blank counts as unset.
        if (string.IsNullOrWhiteSpace(baseAddress)) baseAddress = DefaultBaseAddress;
        _http = new HttpClient { BaseAddress = new Uri(baseAddress.Trim().TrimEnd('/') + "/") };
    }

    public Task<AuthResult> LoginAsync(string email, string password) =>
        SendAsync<AuthResult>(HttpMethod.Post, "api/auth/login", null, new { email, password });

    public async Task<string> SendRegisterCodeAsync(string email) =>
        (await SendAsync<MessageReply>(HttpMethod.Post, "api/auth/register/code", null, new { email })).Message;

    public Task<AuthResult> RegisterAsync(string email, string password, string code) =>
        SendAsync<AuthResult>(HttpMethod.Post, "api/auth/register", null, new { email, password, code });

    public async Task<string> SendResetCodeAsync(string email) =>
        (await SendAsync<MessageReply>(HttpMethod.Post, "api/auth/reset/code", null, new { email })).Message;

    public async Task<string> ResetPasswordAsync(string email, string code, string password) =>
        (await SendAsync<MessageReply>(HttpMethod.Post, "api/auth/reset", null, new { email, code, password })).Message;

    public async Task<string> ChangePasswordAsync(string storeToken, string token, string oldPassword, string newPassword)
    {
        // The login token is the bearer and the store token rides in its own header; the headers
        // callback runs after Authorization is set.
        var reply = await SendAsync<MessageReply>(HttpMethod.Post, "api/auth/password", token, new { oldPassword, newPassword },
            headers: request => request.Headers.Add("X-Store-Token", storeToken));
        return reply.Message;
    }

    public async Task<IReadOnlyList<OrderInfo>> GetOrdersAsync(string token) =>
        await SendAsync<List<OrderInfo>>(HttpMethod.Get, "api/client/orders", token);

    /// <summary>
    /// A null order number still sends the parameter, as "order_no=" with an empty value.
    /// </summary>
    public Task<PlanInfo> GetPlanAsync(string token, string? orderNo) =>
        SendAsync<PlanInfo>(HttpMethod.Get, "api/client/plan?order_no=" + Uri.EscapeDataString(orderNo ?? ""), token);

    /// <summary>
    /// The only SendAsync-based call here that can be cancelled.
    /// </summary>
    public Task<ConnectionProfile> GetConnectionProfileAsync(string token, string orderNo, CancellationToken ct) =>
        SendAsync<ConnectionProfile>(HttpMethod.Get, "api/client/profile?order_no=" + Uri.EscapeDataString(orderNo), token, ct: ct);

    public Task<AffiliateAttribution> GetAffiliateAttributionAsync(string token) =>
        SendAsync<AffiliateAttribution>(HttpMethod.Get, "api/affiliate/attribution", token);

    public Task<InviteInfo> GetInviteInfoAsync(string token) =>
        SendAsync<InviteInfo>(HttpMethod.Get, "api/invite", token);

    public async Task<string> CheckinAsync(string token) =>
        (await SendAsync<MessageReply>(HttpMethod.Post, "api/checkin", token)).Message;

    public async Task<bool> HealthAsync(CancellationToken ct)
    {
        // Unlike SendAsync, a failing status gives false rather than an exception; a connection
        // failure or cancellation still throws.
        using var response = await _http.GetAsync("api/health", ct);
        return response.IsSuccessStatusCode;
    }

    public async Task<IReadOnlyList<StoreProduct>> GetStoreProductsAsync() =>
        await SendAsync<List<StoreProduct>>(HttpMethod.Get, "api/store/products", null);

    public Task<StoreProduct> GetProductDetailAsync(string slug) =>
        SendAsync<StoreProduct>(HttpMethod.Get, "api/store/products/" + Uri.EscapeDataString(slug), null);

    public Task<CheckoutPreview> PreviewOrderAsync(string storeToken, long productId, long skuId, string fulfillmentType, string affCode, string visitorKey) =>
        SendAsync<CheckoutPreview>(HttpMethod.Post, "api/store/orders/preview", storeToken,
            new { productId, skuId, fulfillmentType, affCode, visitorKey });

    public async Task<IReadOnlyList<PaymentChannel>> GetPaymentChannelsAsync(string storeToken, string amount, string orderNo, long productId = 0, long skuId = 0, string fulfillmentType = "")
    {
        // Defaults are sent too, so an omitted product gives
        // "product_id=0&sku_id=0&fulfillment_type=".
        var query = $"amount={Uri.EscapeDataString(amount)}&order_no={Uri.EscapeDataString(orderNo)}"
            + $"&product_id={productId}&sku_id={skuId}&fulfillment_type={Uri.EscapeDataString(fulfillmentType)}";
        return await SendAsync<List<PaymentChannel>>(HttpMethod.Get, "api/store/payment-channels?" + query, storeToken);
    }

    public Task<PaymentResult> CreateOrderAndPayAsync(string storeToken, long productId, long skuId, string fulfillmentType, long channelId, string affCode, string visitorKey) =>
        SendAsync<PaymentResult>(HttpMethod.Post, "api/store/orders", storeToken,
            new { productId, skuId, fulfillmentType, channelId, affCode, visitorKey });

    public async Task<IReadOnlyList<StoreOrderSummary>> GetStoreOrdersAsync(string storeToken) =>
        await SendAsync<List<StoreOrderSummary>>(HttpMethod.Get, "api/store/orders", storeToken);

    public Task<PaymentResult> CreatePaymentAsync(string storeToken, string orderNo, long channelId) =>
        SendAsync<PaymentResult>(HttpMethod.Post, $"api/store/orders/{Uri.EscapeDataString(orderNo)}/payments", storeToken, new { channelId });

    public async Task<string> CancelOrderAsync(string storeToken, string orderNo) =>
        (await SendAsync<MessageReply>(HttpMethod.Post, $"api/store/orders/{Uri.EscapeDataString(orderNo)}/cancel", storeToken)).Message;

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? token, object? body = null,
        CancellationToken ct = default, Action<HttpRequestMessage>? headers = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // A null or blank token sends no Authorization header, which the public store and login
        // calls rely on.
        if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body, options: Json);
        // Runs last, so a callback could replace anything set above.
        headers?.Invoke(request);
        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so a failed call can carry the server's own
        // message.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // The status code stays in the fallback text because StoreAuthHint looks for "401".
            throw new InvalidOperationException(ErrorMessage(text) ?? $"请求失败（HTTP {(int)response.StatusCode}）");
        }

        // A literal JSON null reply becomes this error; an empty or non-JSON success body throws
        // JsonException instead.
        return JsonSerializer.Deserialize<T>(text, Json) ?? throw new InvalidOperationException("服务器返回了空数据。");
    }

    /// <summary>The message of a {"message": ...} error body, or null when it has none.</summary>
    internal static string? ErrorMessage(string text)
    {
        try
        {
            // An object without "message" yields a record whose Message is null, and a top-level
            // null yields no record; both fall to null below, as does a blank message.
            var message = JsonSerializer.Deserialize<MessageReply>(text, Json)?.Message;
            return string.IsNullOrWhiteSpace(message) ? null : message;
        }
        catch (JsonException)
        {
            // A proxy or gateway error page is not JSON; the status code tells more than its HTML.
            return null;
        }
    }

    /// <summary>
    /// Bound through its constructor, so a missing "message" field leaves Message null.
    /// </summary>
    private sealed record MessageReply(string Message);
}
