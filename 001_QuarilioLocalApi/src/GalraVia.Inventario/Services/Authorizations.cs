/*
 * Immutable records hold a user's inventory rights and the values captured when a refund or a tab
 * discount is authorized.
 */
using System.Text.Json;
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed record InventoryIdentity(
    int UserId, string UserName, bool CanManageProducts, bool CanReceive,
    bool CanAdjust, bool CanOpenBottles);
/// <summary>
/// Pairs the resolved identity with the credential revision bytes read at login.
/// </summary>
internal sealed record InventoryLogin(InventoryIdentity Identity, byte[] CredentialRevision);
internal sealed record RefundAuthorization(
    Guid Key, long SaleId, int CashierId, decimal Cash, decimal Card, decimal Zelle,
    string Barcode, long SaleLineId);
internal sealed record DiscountAuthorization(
    Guid OperationKey, long TabId, int Version, long ShiftId, decimal Amount,
    string Method, decimal Paid, Guid CashierSession);
