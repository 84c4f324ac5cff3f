using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>Token de aprobación de descuento.</summary>
internal sealed record DiscountApproval(Guid Token);
