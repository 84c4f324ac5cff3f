/*
 * Holds one inventory operation's key, product, kind, amount, operator and creation time as an
 * immutable positional record.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalraVia.Inventario.Domain;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// Record equality compares all six values, so duplicates match field by field.
/// </summary>
public sealed record InventoryPendingOperation(Guid OperationKey,int ProductId,string Kind,decimal Amount,int OperatorId,DateTimeOffset CreatedUtc);
