/*
 * Immutable records that carry store products, checkout price previews, payment channels and
 * payment results. Each money amount is kept as a string beside its currency text, and records
 * compare by value.
 */
namespace ValmeTo.Windows.Models;

public sealed record StoreProduct(
    long ProductId,
    string Title,
    string Slug,
    string PriceAmount,
    string Currency,
    string Description,
    string Content,
    IReadOnlyList<StoreSku> Skus);

/// <summary>
/// Subtotal, discount and payable amounts are separate strings, so this record does not check that
/// they add up.
/// </summary>
public sealed record CheckoutPreview(
    string SubtotalAmount,
    string DiscountAmount,
    string PayableAmount,
    string Currency,
    string Message);

public sealed record PaymentChannel(
    long Id,
    string Name,
    string ProviderType,
    string ChannelType,
    string InteractionMode,
    string Description,
    bool Enabled);

public sealed record PaymentResult(
    string OrderNo,
    bool OrderPaid,
    long PaymentId,
    string ProviderType,
    string ChannelType,
    string InteractionMode,
    string PayUrl,
    string QrCode,
    string Amount,
    string Currency,
    string ExpiresAt,
    string Message);
