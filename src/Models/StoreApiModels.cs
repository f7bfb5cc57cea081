/*
 * Immutable records carrying store orders, invite details, affiliate attribution and VLESS node
 * settings; only the order summary adds logic, deriving pending and cancellable state from its
 * status text.
 */
using System;
using System.Collections.Generic;

namespace ValmeTo.Windows.Models;

public sealed record StoreOrderSummary(
    string OrderNo,
    string Status,
    string Title,
    string TotalAmount,
    string Currency,
    string CreatedAt,
    string PaidAt)
{
    /// <summary>
    /// Status is trimmed and lowercased before matching, so " Pending_Payment " counts as pending;
    /// a null Status would throw here.
    /// </summary>
    public bool IsPending => Status.Trim().ToLowerInvariant() is "pending" or "pending_payment" or "unpaid" or "created";

    public bool CanCancel => IsPending;
}

public sealed record InviteInfo(
    string InviteCode,
    string InviteUrl,
    string Commission,
    bool CheckedIn);

public sealed record AffiliateAttribution(
    string Code,
    string VisitorKey);

public sealed record VlessNode(
    string Uuid,
    string Server,
    int ServerPort,
    string Security,
    string TransportType,
    string Flow,
    string ServerName,
    string Fingerprint,
    string PublicKey,
    string ShortId,
    string Path,
    string HostHeader,
    string ServiceName,
    bool AllowInsecure,
    string PacketEncoding,
    IReadOnlyList<string> Alpn,
    string Name);
