/*
 * Immutable records carry plan, order, connection and store item data. The order and store item
 * records also work out a usability check and a display label from their own fields.
 */
using System;
using System.Linq;

namespace ValmeTo.Windows.Models;

public sealed record PlanInfo(bool Active, string PackageName, string OrderNo, string ExpireAt, long TotalBytes, long UsedBytes, long RemainingBytes, string State, string Message);

public sealed record OrderInfo(string OrderNo, string PlanName, string Status, string ExpireAt, long TotalBytes, long UsedBytes, long RemainingBytes, bool Active)
{
    public bool IsUsable
    {
        get
        {
            // Missing order numbers or exhausted traffic reject an order before its status or
            // active flag is consulted.
            if (string.IsNullOrWhiteSpace(OrderNo) || RemainingBytes <= 0)
            {
                return false;
            }

            var invalidMarkers = new[] { "expired", "exhausted", "disabled", "cancelled", "canceled", "failed", "refunded", "refund", "unpaid", "pending" };
            // Markers match as case-insensitive substrings, so a status like "Payment_Pending"
            // rejects the order even when Active is true.
            if (invalidMarkers.Any(x => Status.Contains(x, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // Unparseable dates are ignored rather than rejected, and whole days are compared, so
            // an order expiring today still counts.
            if (DateTime.TryParse(ExpireAt, out var expireAt) && expireAt.Date < DateTime.Today)
            {
                return false;
            }

            return Active || Status.Equals("ready", StringComparison.OrdinalIgnoreCase) || Status.Equals("active", StringComparison.OrdinalIgnoreCase) || Status.Equals("usable", StringComparison.OrdinalIgnoreCase);
        }
    }
}

public sealed record ConnectionProfile(string OrderNo, string PlanName, string ExpireAt, string VlessLink);

public sealed record StoreSku(long Id, string Code, string Title, string PriceAmount, string Currency, int Stock, bool Active, string FulfillmentType)
{
    public string DisplayText => ResolveDisplayText();

    private string ResolveDisplayText()
    {
        // Title "Basic", price "9.90" and currency "USD" give "Basic · 9.90 USD"; an empty or "--"
        // price leaves just the title.
        return string.IsNullOrWhiteSpace(PriceAmount) || PriceAmount == "--"
            ? Title
            : $"{Title} · {PriceAmount} {Currency}";
    }
}
