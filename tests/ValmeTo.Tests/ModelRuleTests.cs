/*
 * Checks the derived flags on the model records and how SessionStore saves its state, with no
 * server involved. Order usability and store-order pending state are table-driven theories. The
 * session test creates several SessionStore instances in turn, and each one reads what the
 * previous one saved.
 */
using ValmeTo.Windows.Models;
using ValmeTo.Windows.Services;
using Xunit;

namespace ValmeTo.Tests;

public sealed class ModelRuleTests
{
    /// <summary>
    /// Both dates use the local date in yyyy-MM-dd form, so the "today" and "yesterday" rows fall
    /// on either side of the expiry rule.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");
    private static readonly string Yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");

    /// <summary>
    /// The rows show that a status of active or ready makes an order usable even when the active
    /// flag is false, and that an unparsable expiry does not block it. A pending or refund status,
    /// zero remaining, a past expiry or a blank order number each make it unusable.
    /// </summary>
    [Theory]
    [InlineData("active", 1L, "today", false, true)]
    [InlineData("ready", 1L, "", false, true)]
    [InlineData("whatever", 1L, "not a date", true, true)]
    [InlineData("whatever", 1L, "", false, false)]
    [InlineData("payment_pending", 1L, "", true, false)]
    [InlineData("AUTO_REFUND", 1L, "", true, false)]
    [InlineData("active", 0L, "", true, false)]
    [InlineData("active", 1L, "yesterday", true, false)]
    [InlineData("active", 1L, "", true, false, " ")]
    public void OrderInfo_IsUsable(string status, long remaining, string expire, bool active, bool usable, string orderNo = "NO1")
    {
        var expireAt = expire switch { "today" => Today, "yesterday" => Yesterday, _ => expire };
        // Of the numeric arguments, only remaining changes between rows: for example, remaining 0
        // gives 10, 10, 0.
        var order = new OrderInfo(orderNo, "plan", status, expireAt, 10, 10 - remaining, remaining, active);
        Assert.Equal(usable, order.IsUsable);
    }

    [Theory]
    [InlineData(" Pending ", true)]
    [InlineData("UNPAID", true)]
    [InlineData("created", true)]
    [InlineData("paid", false)]
    [InlineData("", false)]
    public void StoreOrderSummary_IsPending(string status, bool pending)
    {
        var order = new StoreOrderSummary("NO1", status, "t", "1.00", "CNY", "", "");
        // Every row expects CanCancel to match IsPending.
        Assert.Equal(pending, order.IsPending);
        Assert.Equal(pending, order.CanCancel);
    }

    [Fact]
    public void SessionStore_saves_reloads_and_clears()
    {
        var session = new SessionStore();
        // Because the store token is blank, EffectiveStoreToken falls back to the trimmed main
        // token.
        session.SetAuth(" token-1 ", "  ", "a@example.com");
        session.SelectOrder(" NO1 ");
        Assert.Equal("token-1", session.EffectiveStoreToken);

        // A fresh instance has to see the saved values, already trimmed.
        var reloaded = new SessionStore();
        Assert.True(reloaded.IsLoggedIn);
        Assert.Equal(("token-1", "a@example.com", "NO1"), (reloaded.Token, reloaded.Email, reloaded.SelectedOrderNo));
        reloaded.SetAuth("token-1", "store-1", "a@example.com");
        Assert.Equal("store-1", new SessionStore().EffectiveStoreToken);

        reloaded.ClearAuth();
        var cleared = new SessionStore();
        Assert.False(cleared.IsLoggedIn);
        Assert.Equal("", cleared.SelectedOrderNo + cleared.Email + cleared.EffectiveStoreToken);
    }
}
