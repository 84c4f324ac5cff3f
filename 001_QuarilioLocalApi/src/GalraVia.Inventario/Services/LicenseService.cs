/*
 * Defines the license data shapes: the fields of a signed license payload, a status record that
 * reports whether use is permitted, and an exception for a new serial that would shorten the
 * license's validity.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace GalraVia.Inventario.Services;

public sealed record SignedLicensePayload(
    string Product,
    string InstallationId,
    string Mode,
    string Tier,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    int MaxClients
);

public sealed record LicenseStatus(
    string State,
    string? InstallationId,
    string? Mode,
    DateTimeOffset? ExpiresUtc,
    int MaxClients,
    string Message
)
{
    /// <summary>
    /// The match is exact and case-sensitive, so only TRIAL or ACTIVE permit use; "active" or any
    /// other state gives false.
    /// </summary>
    public bool Permitted => State is "TRIAL" or "ACTIVE";
}

public sealed class LicenseValidityReductionException : InvalidOperationException
{
    public LicenseValidityReductionException()
        : base("El serial vence antes que tu licencia actual. Conserva tu licencia y contacta con soporte.")
    {
    }
}
