// Replacement for the Rabbit API server, which can't be had here. It serves what RabbitApiClient
// calls from memory (all is lost when it stops), prints the mail codes on its console in place of
// the mail service, and stands in for the payment provider without ever confirming a payment:
// only POST /test/orders/{order_no}/paid does, for tests and for a person trying it by hand.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValmeTo.Windows.Models;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var catalogText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
var catalog = JsonSerializer.Deserialize<Catalog>(catalogText, json)!;
// Traffic and days stay on the server: StoreSku has no place for them, so they are read apart.
var skuTerms = JsonNode.Parse(catalogText)!["products"]!.AsArray()
    .SelectMany(p => p!["skus"]!.AsArray())
    .ToDictionary(s => (long)s!["id"]!, s => (TrafficGb: (long)s!["traffic_gb"]!, Days: (int)s!["days"]!));

var gate = new object();
var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var tokens = new Dictionary<string, Account>();
var storeTokens = new Dictionary<string, Account>();
var codes = new Dictionary<string, (string Code, DateTime Expires)>(StringComparer.OrdinalIgnoreCase);
var payments = new Dictionary<long, (string OrderNo, string Amount, string Currency)>();
long lastPaymentId = 0, lastOrderSeq = 0;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
app.Use(async (ctx, next) =>
{
    try { await next(ctx); }
    catch (ApiError e)
    {
        ctx.Response.StatusCode = e.Status;
        await ctx.Response.WriteAsJsonAsync(new { message = e.Message }, json);
    }
});

app.MapPost("/api/auth/register/code", (EmailBody body) => Locked(() =>
{
    SendCode(body.Email, "register");
    return Message("验证码已发送，请查收邮件。");
}));

app.MapPost("/api/auth/register", (RegisterBody body) => Locked(() =>
{
    if (accounts.ContainsKey(body.Email.Trim())) throw new ApiError(400, "该邮箱已注册");
    CheckPassword(body.Password);
    UseCode(body.Email, "register", body.Code);
    var account = new Account(body.Email.Trim(), body.Password, Hex(4), Guid.NewGuid().ToString("N"));
    accounts[account.Email] = account;
    return Results.Json(Issue(account), json);
}));

app.MapPost("/api/auth/reset/code", (EmailBody body) => Locked(() =>
{
    Existing(body.Email);
    SendCode(body.Email, "reset");
    return Message("验证码已发送，请查收邮件。");
}));

app.MapPost("/api/auth/reset", (ResetBody body) => Locked(() =>
{
    var account = Existing(body.Email);
    CheckPassword(body.Password);
    UseCode(body.Email, "reset", body.Code);
    account.Password = body.Password;
    return Message("密码已重置");
}));

app.MapPost("/api/auth/login", (LoginBody body) => Locked(() =>
{
    if (!accounts.TryGetValue(body.Email.Trim(), out var account) || account.Password != body.Password)
        throw new ApiError(401, "邮箱或密码错误");
    return Results.Json(Issue(account), json);
}));

app.MapPost("/api/auth/password", (HttpRequest req, PasswordBody body) => Locked(() =>
{
    var account = Caller(req, tokens);
    if (account.Password != body.OldPassword) throw new ApiError(400, "当前密码错误");
    CheckPassword(body.NewPassword);
    account.Password = body.NewPassword;
    return Message("密码已修改");
}));

app.MapGet("/api/client/orders", (HttpRequest req) => Locked(() =>
    Results.Json(Caller(req, tokens).Plans.Select(p => Reported(p.Order)).ToList(), json)));

app.MapGet("/api/client/plan", (HttpRequest req, string? order_no) => Locked(() =>
    Results.Json(Plan(Caller(req, tokens), order_no), json)));

app.MapGet("/api/client/profile", (HttpContext ctx, string? order_no) => Locked(() =>
{
    var account = Caller(ctx.Request, tokens);
    var plan = Plan(account, order_no);
    if (!plan.Active) throw new ApiError(400, "套餐不可用：" + plan.Message);
    var order = account.Plans.First(p => p.Order.OrderNo == plan.OrderNo);
    // The node is this stub's own address, so a connection to it succeeds.
    var link = $"vless://{order.Uuid}@{ctx.Request.Host.Host}:{ctx.Connection.LocalPort}?security=none&type=tcp#{Uri.EscapeDataString(plan.PackageName)}";
    return Results.Json(new ConnectionProfile(plan.OrderNo, plan.PackageName, plan.ExpireAt, link), json);
}));

app.MapGet("/api/affiliate/attribution", (HttpRequest req) => Locked(() =>
    Results.Json(new AffiliateAttribution("", Caller(req, tokens).VisitorKey), json)));

app.MapGet("/api/invite", (HttpRequest req) => Locked(() =>
{
    var account = Caller(req, tokens);
    var url = $"{BaseOf(req)}/register?aff={account.InviteCode}";
    return Results.Json(new InviteInfo(account.InviteCode, url, "0.00", account.CheckedInOn == DateTime.Today), json);
}));

app.MapPost("/api/checkin", (HttpRequest req) => Locked(() =>
{
    var account = Caller(req, tokens);
    if (account.CheckedInOn == DateTime.Today) throw new ApiError(400, "今日已签到");
    account.CheckedInOn = DateTime.Today;
    return Message("签到成功");
}));

app.MapGet("/api/health", () => Results.Json(new { status = "ok" }));

app.MapGet("/api/store/products", () => Results.Json(catalog.Products.Where(p => p.Skus.Any(s => s.Active)).ToList(), json));

app.MapGet("/api/store/products/{slug}", (string slug) =>
    Results.Json(catalog.Products.FirstOrDefault(p => p.Slug == slug) ?? throw new ApiError(404, "商品不存在"), json));

app.MapPost("/api/store/orders/preview", (HttpRequest req, OrderBody body) => Locked(() =>
{
    Caller(req, storeTokens);
    return Results.Json(Preview(body).Preview, json);
}));

app.MapGet("/api/store/payment-channels", (HttpRequest req, string? order_no) => Locked(() =>
{
    var account = Caller(req, storeTokens);
    if (!string.IsNullOrWhiteSpace(order_no)) PendingOrder(account, order_no, "订单当前状态不可支付");
    return Results.Json(catalog.Channels.Where(c => c.Enabled).ToList(), json);
}));

app.MapPost("/api/store/orders", (HttpRequest req, OrderBody body) => Locked(() =>
{
    var account = Caller(req, storeTokens);
    var (product, sku, preview) = Preview(body);
    var channel = Channel(body.ChannelId);
    var orderNo = $"VT{DateTime.Now:yyyyMMdd}{++lastOrderSeq:D6}";
    var summary = new StoreOrderSummary(orderNo, "pending", product.Title + " " + sku.Title, preview.PayableAmount,
        preview.Currency, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "");
    account.Orders.Add(new StoreOrder(summary, sku.Id));
    return Results.Json(Pay(req, summary, channel, "订单已创建，请在 15 分钟内完成支付。"), json);
}));

// Newest first: orders are kept in the order they were made.
app.MapGet("/api/store/orders", (HttpRequest req) => Locked(() =>
    Results.Json(Caller(req, storeTokens).Orders.Select(o => o.Summary).Reverse().ToList(), json)));

app.MapPost("/api/store/orders/{orderNo}/payments", (HttpRequest req, string orderNo, PaymentBody body) => Locked(() =>
{
    var order = PendingOrder(Caller(req, storeTokens), orderNo, "订单当前状态不可支付");
    return Results.Json(Pay(req, order.Summary, Channel(body.ChannelId), "请在 15 分钟内完成支付。"), json);
}));

app.MapPost("/api/store/orders/{orderNo}/cancel", (HttpRequest req, string orderNo) => Locked(() =>
{
    var order = PendingOrder(Caller(req, storeTokens), orderNo, "订单当前状态不可取消");
    order.Summary = order.Summary with { Status = "cancelled" };
    return Message("订单已取消");
}));

// The provider's own page: this stub never takes money, so an order here always waits.
app.MapGet("/pay/{paymentId:long}", (long paymentId) => Locked(() =>
{
    if (!payments.TryGetValue(paymentId, out var p)) throw new ApiError(404, "支付不存在");
    var page = $"<html><body><p>订单：{WebUtility.HtmlEncode(p.OrderNo)}</p><p>金额：{p.Amount} {p.Currency}</p><p>待支付</p></body></html>";
    return Results.Content(page, "text/html; charset=utf-8");
}));

// Stands in for the provider's confirmation; tests and a person trying the stub call it.
app.MapPost("/test/orders/{orderNo}/paid", (string orderNo) => Locked(() =>
{
    var account = accounts.Values.FirstOrDefault(a => a.Orders.Any(o => o.Summary.OrderNo == orderNo))
        ?? throw new ApiError(404, "订单不存在");
    var order = PendingOrder(account, orderNo, "订单当前状态不可支付");
    order.Summary = order.Summary with { Status = "completed", PaidAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
    var terms = skuTerms[order.SkuId];
    var bytes = terms.TrafficGb * 1024L * 1024 * 1024;
    var plan = new OrderInfo(orderNo, order.Summary.Title, "active", DateTime.Today.AddDays(terms.Days).ToString("yyyy-MM-dd"),
        bytes, 0, bytes, true);
    account.Plans.Add(new PlanOrder(plan, Guid.NewGuid()));
    return Message("支付已确认");
}));

app.Run();

IResult Locked(Func<IResult> handler)
{
    lock (gate) return handler();
}

IResult Message(string message) => Results.Json(new { message }, json);

static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

static string BaseOf(HttpRequest req) => $"{req.Scheme}://{req.Host}";

static void CheckPassword(string password)
{
    if (string.IsNullOrEmpty(password) || password.Length < 6) throw new ApiError(400, "密码至少需要 6 位");
}

void SendCode(string email, string purpose)
{
    if (string.IsNullOrWhiteSpace(email)) throw new ApiError(400, "请输入邮箱");
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    codes[purpose + ":" + email.Trim()] = (code, DateTime.Now.AddMinutes(10));
    // Stands in for the mail: whoever runs the stub reads the code here.
    Console.WriteLine($"code for {email.Trim()} ({purpose}): {code}");
}

void UseCode(string email, string purpose, string code)
{
    var key = purpose + ":" + email.Trim();
    if (!codes.TryGetValue(key, out var sent) || sent.Code != code.Trim() || sent.Expires < DateTime.Now)
        throw new ApiError(400, "验证码错误或已过期");
    codes.Remove(key);
}

Account Existing(string email) =>
    accounts.TryGetValue(email.Trim(), out var account) ? account : throw new ApiError(404, "账号不存在");

AuthResult Issue(Account account)
{
    var result = new AuthResult(Hex(16), Hex(16), account.Email);
    tokens[result.Token] = account;
    storeTokens[result.StoreToken] = account;
    return result;
}

static Account Caller(HttpRequest req, Dictionary<string, Account> issued)
{
    var header = req.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    return issued.TryGetValue(token, out var account) ? account : throw new ApiError(401, "登录已失效，请重新登录");
}

static OrderInfo Reported(OrderInfo order) =>
    DateTime.ParseExact(order.ExpireAt, "yyyy-MM-dd", CultureInfo.InvariantCulture) < DateTime.Today
        ? order with { Status = "expired", Active = false }
        : order;

static PlanInfo Plan(Account account, string? orderNo)
{
    if (string.IsNullOrWhiteSpace(orderNo))
        return new PlanInfo(false, "", "", "", 0, 0, 0, "", "当前没有可用套餐，请前往商城购买。");
    var plan = account.Plans.FirstOrDefault(p => p.Order.OrderNo == orderNo) ?? throw new ApiError(404, "订单不存在");
    var o = Reported(plan.Order);
    var active = o.Status == "active" && o.RemainingBytes > 0;
    var message = active ? "" : o.Status == "expired" ? "套餐已到期" : "套餐流量已用尽";
    return new PlanInfo(active, o.PlanName, o.OrderNo, o.ExpireAt, o.TotalBytes, o.UsedBytes, o.RemainingBytes, o.Status, message);
}

(StoreProduct Product, StoreSku Sku, CheckoutPreview Preview) Preview(OrderBody body)
{
    var product = catalog.Products.FirstOrDefault(p => p.ProductId == body.ProductId);
    var sku = product?.Skus.FirstOrDefault(s => s.Id == body.SkuId);
    if (product == null || sku == null || !sku.Active || sku.Stock <= 0) throw new ApiError(400, "该规格暂不可购买");
    var subtotal = decimal.Parse(sku.PriceAmount, CultureInfo.InvariantCulture);
    const decimal discount = 0m;
    string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    return (product, sku, new CheckoutPreview(Amount(subtotal), Amount(discount), Amount(subtotal - discount), sku.Currency, ""));
}

PaymentChannel Channel(long id) =>
    catalog.Channels.FirstOrDefault(c => c.Id == id && c.Enabled) ?? throw new ApiError(400, "支付方式不可用");

static StoreOrder PendingOrder(Account account, string orderNo, string notPending)
{
    var order = account.Orders.FirstOrDefault(o => o.Summary.OrderNo == orderNo) ?? throw new ApiError(404, "订单不存在");
    return order.Summary.Status == "pending" ? order : throw new ApiError(400, notPending);
}

PaymentResult Pay(HttpRequest req, StoreOrderSummary order, PaymentChannel channel, string message)
{
    var id = ++lastPaymentId;
    payments[id] = (order.OrderNo, order.TotalAmount, order.Currency);
    var url = $"{BaseOf(req)}/pay/{id}";
    var qr = channel.InteractionMode == "qrcode";
    return new PaymentResult(order.OrderNo, false, id, channel.ProviderType, channel.ChannelType, channel.InteractionMode,
        qr ? "" : url, qr ? url : "", order.TotalAmount, order.Currency, DateTime.Now.AddMinutes(15).ToString("yyyy-MM-dd HH:mm:ss"), message);
}

sealed record Catalog(IReadOnlyList<StoreProduct> Products, IReadOnlyList<PaymentChannel> Channels);
sealed record EmailBody(string Email);
sealed record LoginBody(string Email, string Password);
sealed record RegisterBody(string Email, string Password, string Code);
sealed record ResetBody(string Email, string Code, string Password);
sealed record PasswordBody(string OldPassword, string NewPassword);
sealed record OrderBody(long ProductId, long SkuId, string FulfillmentType, long ChannelId, string AffCode, string VisitorKey);
sealed record PaymentBody(long ChannelId);
sealed record PlanOrder(OrderInfo Order, Guid Uuid);

sealed class Account(string email, string password, string inviteCode, string visitorKey)
{
    public string Email { get; } = email;
    public string Password { get; set; } = password;
    public string InviteCode { get; } = inviteCode;
    public string VisitorKey { get; } = visitorKey;
    public DateTime? CheckedInOn { get; set; }
    public List<PlanOrder> Plans { get; } = new();
    public List<StoreOrder> Orders { get; } = new();
}

sealed class StoreOrder(StoreOrderSummary summary, long skuId)
{
    public StoreOrderSummary Summary { get; set; } = summary;
    public long SkuId { get; } = skuId;
}

sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
