using System.Runtime.CompilerServices;

namespace GalraVia.Inventario.Services
{
    public sealed record SignedLicensePayload(
        string Product,
        string InstallationId,
        string Mode,
        string Tier,
        DateTimeOffset IssuedUtc,
        DateTimeOffset ExpiresUtc,
        int MaxClients);
}

namespace GalraVia.Inventario.Services
{
    public sealed record LicenseStatus(
        string State,
        string InstallationId,
        string Mode,
        DateTimeOffset? ExpiresUtc,
        int MaxClients,
        string Message)
    {
        public bool Permitted => State is "TRIAL" or "ACTIVE";
    }
}

namespace GalraVia.Inventario.Services
{
    public sealed class LicenseValidityReductionException()
        : InvalidOperationException(
            "El serial vence antes que tu licencia actual. Conserva tu licencia y contacta con soporte.");
}
