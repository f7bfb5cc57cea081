/*
 * Drives each account, plan, store, invite and health call of RabbitApiClient against the
 * RabbitApi process started by the shared RabbitStub fixture. The fixture's constructor sets
 * VALMETO_API_BASE, so every client built here talks to that process. Mailed codes are read back
 * from its console through CodeFor. Each test signs up its own random account, so tests share no
 * server state. Error cases check that the InvalidOperationException carries the server's message
 * text.
 */
using ValmeTo.Windows.Models;
using ValmeTo.Windows.Services;
using Xunit;

namespace ValmeTo.Tests;

/// <summary>Each job of the window, through RabbitApiClient against stubs/RabbitApi.</summary>
[Collection("rabbit")]
public sealed class RabbitApiClientTests(RabbitStub stub)
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own client.
    /// </summary>
    private readonly RabbitApiClient _api = new();

    private Task<AuthResult> SignUpAsync() => stub.SignUpAsync(_api);

    [Fact]
    public async Task Account_registers_logs_in_resets_and_changes_the_password()
    {
        // The mixed-case address comes back exactly as given, yet the lowercase login below still
        // succeeds.
        var email = $"User{Guid.NewGuid():N}@Example.com";
        Assert.False(string.IsNullOrWhiteSpace(await _api.SendRegisterCodeAsync(email)));
        var registered = await _api.RegisterAsync(email, "secret1", await stub.CodeFor(email, "register"));
        Assert.Equal(email, registered.Email);
        // The account token and the store token are separate credentials, and ChangePasswordAsync
        // below needs both.
        Assert.NotEqual(registered.Token, registered.StoreToken);

        var login = await _api.LoginAsync(email.ToLowerInvariant(), "secret1");
        Assert.False(string.IsNullOrWhiteSpace(login.Token));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.LoginAsync(email, "wrong-password"));
        Assert.Equal("邮箱或密码错误", refused.Message);

        await _api.SendResetCodeAsync(email);
        Assert.False(string.IsNullOrWhiteSpace(await _api.ResetPasswordAsync(email, await stub.CodeFor(email, "reset"), "secret2")));
        // Once the password is reset, the old one has to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.LoginAsync(email, "secret1"));
        var afterReset = await _api.LoginAsync(email, "secret2");

        Assert.Equal("密码已修改", await _api.ChangePasswordAsync(afterReset.StoreToken, afterReset.Token, "secret2", "secret3"));
        await _api.LoginAsync(email, "secret3");
    }

    [Fact]
    public async Task Account_errors_carry_the_server_message()
    {
        var email = $"user{Guid.NewGuid():N}@example.com";
        await _api.SendRegisterCodeAsync(email);
        // The stub prints six-digit codes (the pattern CodeFor matches), so a code made of letters
        // can never be right.
        var wrongCode = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.RegisterAsync(email, "secret1", "abcdef"));
        Assert.Equal("验证码错误或已过期", wrongCode.Message);

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.SendResetCodeAsync($"nobody{Guid.NewGuid():N}@example.com"));
        Assert.Equal("账号不存在", unknown.Message);

        var user = await SignUpAsync();
        var wrongOld = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.ChangePasswordAsync(user.StoreToken, user.Token, "not-it", "secret9"));
        Assert.Equal("当前密码错误", wrongOld.Message);

        // A token the server never issued gets the signed-out message.
        var signedOut = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.GetOrdersAsync("stale-token"));
        Assert.Equal("登录已失效，请重新登录", signedOut.Message);

        // A reply with no message keeps its status code, which StoreAuthHint looks for.
        var bare = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.CancelOrderAsync(user.StoreToken, ""));
        Assert.Equal("请求失败（HTTP 404）", bare.Message);
    }

    [Fact]
    public async Task Plans_a_paid_order_becomes_the_usable_active_plan()
    {
        var user = await SignUpAsync();
        Assert.False(string.IsNullOrWhiteSpace((await _api.GetAffiliateAttributionAsync(user.Token)).VisitorKey));
        // With no order selected and none bought, the plan comes back inactive and carries the
        // prompt to buy one.
        var none = await _api.GetPlanAsync(user.Token, null);
        Assert.False(none.Active);
        Assert.Equal("当前没有可用套餐，请前往商城购买。", none.Message);

        // The arguments are product 2, SKU 21, fulfilment "auto" and channel 1, in the same order
        // the store test passes its ids. The order stays unpaid until MarkPaid posts to the stub's
        // test route.
        var payment = await _api.CreateOrderAndPayAsync(user.StoreToken, 2, 21, "auto", 1, "", "");
        await stub.MarkPaid(payment.OrderNo);

        var order = Assert.Single(await _api.GetOrdersAsync(user.Token));
        Assert.True(order.IsUsable);
        // Expects a quota of 300 GiB for that SKU, which is 300 × 1024³ = 322,122,547,200 bytes.
        Assert.Equal(300L * 1024 * 1024 * 1024, order.RemainingBytes);
        var plan = await _api.GetPlanAsync(user.Token, order.OrderNo);
        Assert.True(plan.Active);
        Assert.Equal(order.OrderNo, plan.OrderNo);
        Assert.Equal(order.PlanName, plan.PackageName);
    }

    [Fact]
    public async Task Store_buys_continues_and_cancels_an_order()
    {
        var user = await SignUpAsync();
        var products = await _api.GetStoreProductsAsync();
        Assert.Equal(2, products.Count);
        var product = await _api.GetProductDetailAsync(products[0].Slug);
        // Picks the first SKU that is active and still in stock, so the preview and the order both
        // go through.
        var sku = product.Skus.First(s => s.Active && s.Stock > 0);

        var preview = await _api.PreviewOrderAsync(user.StoreToken, product.ProductId, sku.Id, sku.FulfillmentType, "", "");
        Assert.Equal(sku.PriceAmount, preview.PayableAmount);
        // With the last two arguments empty, there is no discount and the payable amount equals
        // the SKU price.
        Assert.Equal("0.00", preview.DiscountAmount);
        var channels = await _api.GetPaymentChannelsAsync(user.StoreToken, preview.PayableAmount, "", product.ProductId, sku.Id, sku.FulfillmentType);
        // The channel list must hold exactly one redirect channel and one qrcode channel; Single
        // throws on none or several.
        var redirect = channels.Single(c => c.InteractionMode == "redirect");

        var payment = await _api.CreateOrderAndPayAsync(user.StoreToken, product.ProductId, sku.Id, sku.FulfillmentType, redirect.Id, "", "");
        Assert.False(payment.OrderPaid);
        // A redirect payment leaves the order unpaid and returns a pay URL on the stub's own
        // address.
        Assert.StartsWith(stub.BaseAddress + "/pay/", payment.PayUrl);
        var pending = Assert.Single(await _api.GetStoreOrdersAsync(user.StoreToken));
        Assert.True(pending.IsPending);
        Assert.Equal(payment.OrderNo, pending.OrderNo);

        // Channels can also be listed for an existing order, using its total and order number.
        Assert.NotEmpty(await _api.GetPaymentChannelsAsync(user.StoreToken, pending.TotalAmount, pending.OrderNo));
        var qrcode = channels.Single(c => c.InteractionMode == "qrcode");
        // Paying the same pending order again creates a new payment instead of reusing the first
        // one.
        var again = await _api.CreatePaymentAsync(user.StoreToken, pending.OrderNo, qrcode.Id);
        Assert.NotEqual(payment.PaymentId, again.PaymentId);
        Assert.False(string.IsNullOrWhiteSpace(again.QrCode));

        await _api.CancelOrderAsync(user.StoreToken, pending.OrderNo);
        Assert.False(Assert.Single(await _api.GetStoreOrdersAsync(user.StoreToken)).IsPending);
        // Cancelling works only once: the second call on the now-cancelled order is refused.
        var twice = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.CancelOrderAsync(user.StoreToken, pending.OrderNo));
        Assert.Equal("订单当前状态不可取消", twice.Message);
    }

    [Fact]
    public async Task Invite_checkin_once_a_day_and_health()
    {
        var user = await SignUpAsync();
        var invite = await _api.GetInviteInfoAsync(user.Token);
        Assert.False(string.IsNullOrWhiteSpace(invite.InviteCode));
        Assert.Contains(invite.InviteCode, invite.InviteUrl);
        Assert.False(invite.CheckedIn);

        Assert.Equal("签到成功", await _api.CheckinAsync(user.Token));
        Assert.True((await _api.GetInviteInfoAsync(user.Token)).CheckedIn);
        // Check-in is allowed once per day, so a second call within the same test is refused.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.CheckinAsync(user.Token));
        Assert.Equal("今日已签到", again.Message);

        Assert.True(await _api.HealthAsync(CancellationToken.None));
    }
}
