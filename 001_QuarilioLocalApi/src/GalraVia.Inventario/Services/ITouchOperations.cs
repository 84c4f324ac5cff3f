/*
 * Declares the asynchronous operations for touch terminals: PIN login and logout, draft lines,
 * tables and their customer alias, bottle scans, the menu, table detail, payment requests, adding
 * touch orders, looking up order outcomes and transfers by receiver PIN. Apart from login and
 * logout, every method takes the acting TouchOperator, and each method accepts an optional
 * CancellationToken.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using GalraVia.Inventario.Domain;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public interface ITouchOperations
{
    Task<TouchOperator> LoginByPinAsync(string terminalId, string pin, CancellationToken ct = default);
    Task LogoutAsync(Guid token, CancellationToken ct = default);
    Task ConfirmDraftsAsync(TouchOperator op, CancellationToken ct = default);
    /// <summary>
    /// Like AddTouchAsync and TransferByReceiverPinAsync, this takes a Guid operation key together
    /// with an expected int version, and it returns an int.
    /// </summary>
    Task<int> RemoveDraftAsync(Guid key, TouchOperator op, long tabId, long lineId, int version, CancellationToken ct = default);
    Task<IReadOnlyList<TouchTable>> AvailableAsync(TouchOperator op, CancellationToken ct = default);
    Task<long> OpenTableAsync(TouchOperator op, string label, string alias, CancellationToken ct = default);
    Task SetCustomerAliasAsync(TouchOperator op, long tabId, string alias, CancellationToken ct = default);
    Task<TouchBottleLink> ScanBottleAsync(TouchOperator op, long tabId, int version, string input, bool detach, CancellationToken ct = default);
    Task<IReadOnlyList<TouchProduct>> MenuAsync(TouchOperator op, CancellationToken ct = default);
    Task<IReadOnlyList<TableOrderLine>> DetailAsync(TouchOperator op, long tabId, CancellationToken ct = default);
    Task<MiniCloseReceipt> RequestPaymentAsync(TouchOperator op, long tabId, int version, CancellationToken ct = default);
    Task<int> AddTouchAsync(Guid key, TouchOperator op, long tabId, int version, int productId, int quantity, decimal serving, CancellationToken ct = default);
    /// <summary>
    /// Takes the same kind of Guid operation key that the keyed methods take.
    /// </summary>
    Task<TouchOrderOutcome> OrderOutcomeAsync(TouchOperator op, Guid operationKey, CancellationToken ct = default);
    Task<int> TransferByReceiverPinAsync(Guid operationKey, TouchOperator sender, long tabId, int expectedVersion, string receiverPin, string terminalId, CancellationToken ct = default);
}
