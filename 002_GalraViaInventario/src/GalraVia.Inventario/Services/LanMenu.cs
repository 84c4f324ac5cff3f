using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalraVia.Inventario.Domain;

namespace GalraVia.Inventario.Services;

// Login result returned to a remote terminal. Portrait is optional and set
// separately from the constructor.
public sealed record LanLogin(string Token, string DisplayName, string Role, int UserId,
    DateTimeOffset ExpiresUtc)
{
    public byte[]? Portrait { get; init; }
}
public sealed record LanStaff(int Id, string Name);
/// <summary>
/// HasPhoto only flags that a photo exists and carries no image bytes. Barcode defaults to null, so
/// positional callers may leave it out.
/// </summary>
public sealed record LanTouchMenuProduct(int Id, string Name, string Category, decimal Price,
    decimal SizeMl, bool HasPhoto, string? Barcode = null);
public sealed record LanMenuProduct(int Id, string Name, decimal Price, decimal SizeMl);
public sealed record LanTable(long Id, string Table, int Version, decimal Total);
