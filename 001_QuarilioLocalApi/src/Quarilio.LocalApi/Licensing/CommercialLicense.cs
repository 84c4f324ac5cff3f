using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace GalraVia.Inventario.Services;

public sealed class CommercialLicenseService
{
    private const int TrialDays = 10;
    private readonly string directory;
    private readonly string pinnedIssuerKeySha256; private readonly string publicPemPath;
    private readonly TimeProvider clock; private readonly bool useMachineTrial;
    private readonly Func<(string DeviceId, string? LegacyFingerprint)> readDevice;

    public CommercialLicenseService(string pinnedIssuerKeySha256, string publicPemPath, string? overrideDirectory = null, TimeProvider? timeProvider = null)
        : this(pinnedIssuerKeySha256, publicPemPath, overrideDirectory, timeProvider, ReadWindowsDevice) { }

    internal CommercialLicenseService(string pinnedIssuerKeySha256, string publicPemPath, string? overrideDirectory, TimeProvider? timeProvider, Func<(string DeviceId, string? LegacyFingerprint)> readDevice)
    { this.pinnedIssuerKeySha256 = pinnedIssuerKeySha256; this.publicPemPath = publicPemPath; clock = timeProvider ?? TimeProvider.System; useMachineTrial = overrideDirectory is null; this.readDevice = readDevice;
        directory = overrideDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QUARILIO", "Licensing"); }
    private string InstallationPath => Path.Combine(directory, "installation.id"); private string TrialPath => Path.Combine(directory, "trial.state"); private string LicensePath => Path.Combine(directory, "activation.serial");
    private static byte[] Decode64Url(string text) { if (string.IsNullOrEmpty(text) || text.Length > 10_000 || text.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) throw new ArgumentException("Serial inválido."); string s = text.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '=')); }
    internal static string DeriveDeviceId(Guid windowsId) { byte[] hash = SHA256.HashData(Encoding.ASCII.GetBytes($"QUARILIO:DEVICE:1:{windowsId:N}")); return Convert.ToHexString(hash.AsSpan(0, 16)); }
    private static (string DeviceId, string? LegacyFingerprint) ReadWindowsDevice()
    { if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("La activación de QUARILIO requiere Windows.");
      using var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
      using var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
      string? machineText = cryptography?.GetValue("MachineGuid") as string;
      if (machineText == null || !Guid.TryParse(machineText, out Guid windowsId) || windowsId == Guid.Empty) throw new InvalidDataException("No se pudo identificar esta instalación de Windows. Contacta con soporte.");
      using var installation = machine.OpenSubKey(@"SOFTWARE\RENTATRO\QUARILIO\Licensing");
      return (DeriveDeviceId(windowsId), installation?.GetValue("LegacyActivationFingerprint") as string); }
    internal static string LegacyFingerprint(string deviceId, string legacyId, string serial) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"QUARILIO:LEGACY:1:{deviceId}:{legacyId}:{serial.Trim()}")));
    private static void WriteOnce(string path, string text) { using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); byte[] data = Encoding.UTF8.GetBytes(text); stream.Write(data); stream.Flush(flushToDisk: true); }
    public string GetInstallationId() => readDevice().DeviceId;
    private void EnsureLicenseDirectory()
    { Directory.CreateDirectory(directory); if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Directorio de licencia inseguro."); }
    private string GetTrialInstallationId()
    { if (!File.Exists(InstallationPath))
        { try { WriteOnce(InstallationPath, Guid.NewGuid().ToString("N").ToUpperInvariant()); }
          catch (IOException) { if (!File.Exists(InstallationPath)) throw; } }
      return ReadLegacyInstallationId(); }
    private string ReadLegacyInstallationId() {
        if ((File.GetAttributes(InstallationPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Identificador de instalación inseguro.");
        string id = File.ReadAllText(InstallationPath).Trim(); if (id.Length != 32 || id.Any(c => !char.IsAsciiHexDigitUpper(c))) throw new InvalidDataException("Identificador de instalación modificado; requiere soporte."); return id; }
    private SignedLicensePayload Verify(string serial, string expectedMode, DateTimeOffset now)
    { if (string.IsNullOrWhiteSpace(pinnedIssuerKeySha256) || pinnedIssuerKeySha256.Length != 64 || pinnedIssuerKeySha256.Any(c => !Uri.IsHexDigit(c)) || !File.Exists(publicPemPath)) throw new InvalidOperationException("Clave publica comercial no aprovisionada.");
      string[] parts = serial.Trim().Split('.'); if (parts.Length != 2) throw new ArgumentException("Serial inválido.");
      byte[] payload = Decode64Url(parts[0]), signature = Decode64Url(parts[1]); if (payload.Length > 4096 || signature.Length > 1024) throw new ArgumentException("Serial demasiado grande.");
      string publicPem = File.ReadAllText(publicPemPath); if (publicPem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("La clave publica contiene un secreto prohibido.");
      using RSA rsa = RSA.Create(); rsa.ImportFromPem(publicPem); if (rsa.KeySize < 3072) throw new InvalidDataException("Clave de emision comercial insuficiente."); byte[] spki = rsa.ExportSubjectPublicKeyInfo(); string observed = Convert.ToHexString(SHA256.HashData(spki));
      if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(observed), Encoding.ASCII.GetBytes(pinnedIssuerKeySha256.ToUpperInvariant()))) throw new UnauthorizedAccessException("Clave publica no coincide con la huella comercial aprobada.");
      if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new UnauthorizedAccessException("Firma de activacion no valida.");
      SignedLicensePayload signed = JsonSerializer.Deserialize<SignedLicensePayload>(payload) ?? throw new InvalidDataException("Serial sin datos.");
      if (signed.Product != "QUARILIO" || signed.Mode != expectedMode || signed.IssuedUtc > now.AddMinutes(5) || signed.ExpiresUtc <= signed.IssuedUtc || (signed.Tier is not ("STANDARD" or "BASIC" or "EXTENDED")) || (expectedMode == "STANDARD" && (signed.Tier != "STANDARD" || signed.MaxClients != 0) || expectedMode == "SERVER" && ((signed.Tier != "BASIC" || signed.MaxClients != 2) && (signed.Tier != "EXTENDED" || signed.MaxClients != 5)))) throw new UnauthorizedAccessException("Licencia caducada o de modalidad/cupo incompatible.");
      return signed;
    }
    private bool IsMigratedLicense(SignedLicensePayload signed, string serial, (string DeviceId, string? LegacyFingerprint) device)
    {
        string? legacy = device.LegacyFingerprint;
        if (legacy is not (not null and { Length: 64 }) || !legacy.All(Uri.IsHexDigit) || !File.Exists(InstallationPath)) return false;
        string legacyId = ReadLegacyInstallationId();
        if (signed.InstallationId != legacyId) return false;
        byte[] observed = Convert.FromHexString(legacy);
        byte[] expected = Convert.FromHexString(LegacyFingerprint(device.DeviceId, legacyId, serial));
        return CryptographicOperations.FixedTimeEquals(observed, expected);
    }
    private SignedLicensePayload? ReadStoredLicense(string mode, DateTimeOffset now, (string DeviceId, string? LegacyFingerprint) device)
    { if (!File.Exists(LicensePath)) return null; if ((File.GetAttributes(LicensePath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Serial en ruta insegura.");
      try { string serial = File.ReadAllText(LicensePath); SignedLicensePayload signed = Verify(serial, mode, now); return signed.InstallationId == device.DeviceId || IsMigratedLicense(signed, serial, device) ? signed : null; }
      catch (Exception ex) when (ex is ArgumentException or CryptographicException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or JsonException) { return null; } }

    public void Activate(string serial, string expectedMode)
    {
        if (expectedMode is not "STANDARD" and not "SERVER") throw new ArgumentException("La terminal CLIENT no requiere serial propio.");
        EnsureLicenseDirectory(); var device = readDevice(); DateTimeOffset now = clock.GetUtcNow();
        SignedLicensePayload signed = Verify(serial, expectedMode, now);
        if (signed.InstallationId != device.DeviceId) throw new UnauthorizedAccessException("El serial no corresponde a este equipo.");
        if (signed.ExpiresUtc <= now) throw new UnauthorizedAccessException("El serial de renovación ya venció. Solicita uno vigente.");
        string activationLock = Path.Combine(directory, "activation.lock");
        if (File.Exists(activationLock) && (File.GetAttributes(activationLock) & FileAttributes.ReparsePoint) != 0) throw new IOException("Bloqueo de activación en ruta insegura.");
        using var exclusive = new FileStream(activationLock, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        SignedLicensePayload? stored = ReadStoredLicense(expectedMode, now, device);
        if (stored is not null && signed.ExpiresUtc < stored.ExpiresUtc) throw new LicenseValidityReductionException();
        string temporaryPath = Path.Combine(directory, "license." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { byte[] data = Encoding.UTF8.GetBytes(serial.Trim()); stream.Write(data); stream.Flush(flushToDisk: true); }
            File.Move(temporaryPath, LicensePath, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
    public LicenseStatus Check(string mode)
    {
        if (mode == "CLIENT") return new LicenseStatus("CLIENT", "", "CLIENT", null, 0, "Terminal sin licencia; el cupo depende de la licencia del servidor.");
        if (mode is not "STANDARD" and not "SERVER") throw new ArgumentException("Modalidad no valida.");
        EnsureLicenseDirectory(); var device = readDevice(); bool installationExisted = File.Exists(InstallationPath); string id = device.DeviceId; DateTimeOffset now = clock.GetUtcNow();
        if (File.Exists(LicensePath))
        {
            SignedLicensePayload? signed = ReadStoredLicense(mode, now, device);
            if (signed is null) return new LicenseStatus("BLOCKED", id, mode, null, 0, "La licencia guardada no se pudo validar. Ingresa un serial válido o solicita ayuda.");
            if (EndedBeforeToday(signed.ExpiresUtc, now)) return new LicenseStatus("EXPIRED", id, mode, signed.ExpiresUtc, 0, "La licencia venció. Ingresa un serial vigente para continuar.");
            return new LicenseStatus("ACTIVE", id, mode, signed.ExpiresUtc, signed.MaxClients, "Licencia firmada y vigente.");
        }
        string trialId = GetTrialInstallationId();
        (DateTimeOffset? machineInitial, bool machineTrialWasLost) = ReadMachineTrialStart();
        if (!File.Exists(TrialPath))
        {
            if (machineInitial is null && (installationExisted || machineTrialWasLost)) return new LicenseStatus("BLOCKED", id, mode, null, 0, "No se pudo recuperar la prueba original. Ingresa un serial válido o solicita ayuda.");
            var created = new TrialRecord(trialId, machineInitial ?? now, now);
            try { WriteOnce(TrialPath, JsonSerializer.Serialize(created)); }
            catch (IOException) { if (!File.Exists(TrialPath)) throw; }
        }
        if ((File.GetAttributes(TrialPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Estado de prueba inseguro.");
        TrialRecord trial = JsonSerializer.Deserialize<TrialRecord>(File.ReadAllText(TrialPath)) ?? throw new InvalidDataException("Estado de prueba no válido.");
        DateTimeOffset firstUtc = machineInitial ?? trial.FirstUtc;
        if (trial.InstallationId != trialId || firstUtc > now.AddMinutes(5) || trial.LastUtc > now.AddMinutes(5) || trial.LastUtc < firstUtc) return new LicenseStatus("BLOCKED", id, mode, null, 0, "Reloj o estado de prueba inconsistente. Revisar activacion.");
        DateTimeOffset expires = firstUtc.AddDays(TrialDays);
        if (EndedBeforeToday(expires, now)) return new LicenseStatus("EXPIRED", id, mode, expires, 0, $"Finalizó la prueba gratuita de {TrialDays} días.");
        if (now > trial.LastUtc)
        {
            string text = JsonSerializer.Serialize(trial with { LastUtc = now }); string temporaryTrialPath = Path.Combine(directory, "trial." + Guid.NewGuid().ToString("N") + ".tmp");
            try { File.WriteAllText(temporaryTrialPath, text); File.Move(temporaryTrialPath, TrialPath, overwrite: true); }
            finally { if (File.Exists(temporaryTrialPath)) File.Delete(temporaryTrialPath); }
        }
        return new LicenseStatus("TRIAL", id, mode, expires, mode == "SERVER" ? 2 : 0, "Prueba temporal. No equivale a serial comercial firmado.");
    }
    private (DateTimeOffset? FirstUseUtc, bool LostExistingTrial) ReadMachineTrialStart()
    {
        if (!useMachineTrial || !OperatingSystem.IsWindows()) return (null, false);
        using var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var product = machine.OpenSubKey(@"SOFTWARE\RENTATRO\QUARILIO");
        using var licensing = product?.OpenSubKey("Licensing");
        string? text = licensing?.GetValue("TrialFirstUtc") as string;
        if (text is null) return (null, product?.GetValue("Mode") is "STANDARD" or "SERVER");
        if (!DateTimeOffset.TryParseExact(text, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset result)) throw new InvalidDataException("No se pudo leer la fecha original de instalación.");
        return (result, true);
    }
    private bool EndedBeforeToday(DateTimeOffset expires, DateTimeOffset now)
        => TimeZoneInfo.ConvertTime(expires, clock.LocalTimeZone).Date <
           TimeZoneInfo.ConvertTime(now, clock.LocalTimeZone).Date;
    private sealed record TrialRecord(string InstallationId, DateTimeOffset FirstUtc, DateTimeOffset LastUtc);
}

public static class LicenseIssuerConfiguration
{
    public const string PinnedSha256 = "7E90AC36D5293A4C62DC3F49B6764F743ACF262BBC4E0A27B2A8517AD4ABF1DB";
    public static CommercialLicenseService Open() => new(
        typeof(LicenseIssuerConfiguration).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false).OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "QuarilioIssuerFingerprint")?.Value ?? PinnedSha256,
        Path.Combine(AppContext.BaseDirectory, "QUARILIO_LICENSE_PUBLIC.pem"));
}
