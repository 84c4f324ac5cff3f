/*
 * Builds a CommercialLicenseService from an issuer fingerprint and the path of a public-key PEM
 * file beside the application binaries.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace GalraVia.Inventario.Services;

public static class LicenseIssuerConfiguration
{
    /// <summary>
    /// Used only when the assembly has no matching metadata entry or its value is null.
    /// </summary>
    public const string PinnedSha256 = "7E90AC36D5293A4C62DC3F49B6764F743ACF262BBC4E0A27B2A8517AD4ABF1DB";
    /// <summary>
    /// The first AssemblyMetadata entry keyed "QuarilioIssuerFingerprint" overrides the constant,
    /// so a build can change the fingerprint without editing code.
    /// </summary>
    public static CommercialLicenseService Open() => new(
        typeof(LicenseIssuerConfiguration).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false).OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "QuarilioIssuerFingerprint")?.Value ?? PinnedSha256,
        Path.Combine(AppContext.BaseDirectory, "QUARILIO_LICENSE_PUBLIC.pem"));
}
