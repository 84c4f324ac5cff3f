/*
 * Decides whether this machine may run the paid or trial modes. A serial is verified with an RSA
 * key from a PEM file: the SHA-256 of the key's SubjectPublicKeyInfo must equal the pinned hash,
 * and the payload must name a device id derived from the Windows machine GUID, or pass a legacy
 * installation-id migration check. Check tries the stored serial first. Without one, it falls back
 * to a trial whose start comes from the registry or from trial.state in the licensing directory.
 * Activate verifies a new serial and, while holding a lock file, replaces the stored one through a
 * temp file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace GalraVia.Inventario.Services;

public sealed class CommercialLicenseService
{
    /// <summary>
    /// Folder for installation.id, trial.state, activation.serial and the lock file: the override
    /// when given, otherwise a fixed path under common application data.
    /// </summary>
    private readonly string directory;
    /// <summary>
    /// Expected hex SHA-256 of the issuer key's SubjectPublicKeyInfo; Verify refuses to run unless
    /// it is exactly 64 hex digits and the PEM file exists.
    /// </summary>
    private readonly string pinnedIssuerKeySha256;
    private readonly string publicPemPath;
    private readonly TimeProvider clock;
    /// <summary>
    /// True only when no override directory was given; ReadMachineTrialStart ignores the
    /// machine-wide registry trial date otherwise.
    /// </summary>
    private readonly bool useMachineTrial;
    /// <summary>
    /// Supplies the device id and optional legacy fingerprint; the public constructor reads the
    /// registry, while the internal one accepts any substitute.
    /// </summary>
    private readonly Func<(string DeviceId, string? LegacyId)> readDevice;
    /// <summary>
    /// Trial length counted from the first trial start; expiry is judged by local calendar date in
    /// EndedBeforeToday.
    /// </summary>
    private const int TrialDays = 10;

    public CommercialLicenseService(string pinnedIssuerKeySha256, string publicPemPath, string? overrideDirectory = null, TimeProvider? timeProvider = null)
        : this(pinnedIssuerKeySha256, publicPemPath, overrideDirectory, timeProvider, ReadWindowsDevice) { }

    internal CommercialLicenseService(string pinnedIssuerKeySha256, string publicPemPath, string? overrideDirectory, TimeProvider? timeProvider, Func<(string DeviceId,string? LegacyId)> readDevice)
    {
        this.pinnedIssuerKeySha256 = pinnedIssuerKeySha256;
        this.publicPemPath = publicPemPath;
        clock = timeProvider ?? TimeProvider.System;
        useMachineTrial = overrideDirectory is null;
        this.readDevice = readDevice;
        directory = overrideDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QUARILIO", "Licensing");
    }

    private string InstallationPath => Path.Combine(directory, "installation.id");
    private string TrialPath => Path.Combine(directory, "trial.state");
    private string LicensePath => Path.Combine(directory, "activation.serial");

    /// <summary>
    /// Accepts only the base64url alphabet, up to 10,000 chars, maps it to standard base64 and
    /// restores padding. For example, length 6 pads to (6+3)/4*4 = 8 with two '='. Empty input or
    /// any other char throws ArgumentException.
    /// </summary>
    private static byte[] Decode64Url(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > 10_000 || text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
            throw new ArgumentException("Serial inválido.");
        string normal = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(normal.PadRight((normal.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// Hashes a fixed versioned label plus the GUID in 32-digit N form and keeps the first 16
    /// bytes, giving a 32-char uppercase hex id.
    /// </summary>
    internal static string DeriveDeviceId(Guid windowsId)
        => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes($"QUARILIO:DEVICE:1:{windowsId:N}")).AsSpan()[..16]);

    private static (string DeviceId, string? LegacyId) ReadWindowsDevice()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("La activación de QUARILIO requiere Windows.");
        using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing, unparsable or empty-GUID MachineGuid throws instead of yielding a shared or
        // meaningless id.
        if (key?.GetValue("MachineGuid") is not string raw || !Guid.TryParse(raw, out var id) || id == Guid.Empty)
            throw new InvalidDataException("No se pudo identificar esta instalación de Windows. Contacta con soporte.");
        using RegistryKey? quarilio = hive.OpenSubKey(@"SOFTWARE\RENTATRO\QUARILIO\Licensing");
        // The legacy fingerprint is optional; when the key or value is absent it is null, which
        // makes IsMigratedLicense return false.
        return (DeriveDeviceId(id), quarilio?.GetValue("LegacyActivationFingerprint") as string);
    }

    /// <summary>
    /// Full 64-hex-char SHA-256 over device id, legacy id and trimmed serial; IsMigratedLicense
    /// compares it with the registry value.
    /// </summary>
    internal static string LegacyFingerprint(string deviceId, string legacyId, string serial)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"QUARILIO:LEGACY:1:{deviceId}:{legacyId}:{serial.Trim()}")));

    /// <summary>
    /// CreateNew fails with IOException when the file already exists, so racing first writers never
    /// overwrite each other, and Flush(true) forces the data to disk before returning.
    /// </summary>
    private static void WriteOnce(string path, string text)
    {
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        byte[] data = Encoding.UTF8.GetBytes(text);
        file.Write(data);
        file.Flush(true);
    }

    /// <summary>
    /// Returns the hashed machine id, not the contents of installation.id.
    /// </summary>
    public string GetInstallationId() => readDevice().DeviceId;

    private void EnsureLicenseDirectory()
    {
        Directory.CreateDirectory(directory);
        // Rejects a directory that is a reparse point (symlink or junction), so licence files
        // cannot be redirected elsewhere.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Directorio de licencia inseguro.");
    }

    private string GetTrialInstallationId()
    {
        if (!File.Exists(InstallationPath))
        {
            // A random 32-char uppercase hex id is written once; if another process created the
            // file first, the IOException is swallowed and both read that winner's value.
            try { WriteOnce(InstallationPath, Guid.NewGuid().ToString("N").ToUpperInvariant()); }
            catch (IOException) when (File.Exists(InstallationPath)) { }
        }
        return ReadLegacyInstallationId();
    }

    private string ReadLegacyInstallationId()
    {
        if ((File.GetAttributes(InstallationPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Identificador de instalación inseguro.");
        string id = File.ReadAllText(InstallationPath).Trim();
        // Must be exactly 32 uppercase hex digits, the shape GetTrialInstallationId writes;
        // lowercase or edited content throws.
        if (id.Length != 32 || id.Any(c => !((c is >= '0' and <= '9') || (c is >= 'A' and <= 'F'))))
            throw new InvalidDataException("Identificador de instalación modificado; requiere soporte.");
        return id;
    }

    /// <summary>
    /// Checks run in order: provisioning, serial shape and size, key strength and pin, signature,
    /// and only then JSON parsing, so a payload is deserialized only after its signature verifies.
    /// </summary>
    private SignedLicensePayload Verify(string serial, string expectedMode, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(pinnedIssuerKeySha256) || pinnedIssuerKeySha256.Length != 64
            || pinnedIssuerKeySha256.Any(c => !Uri.IsHexDigit(c)) || !File.Exists(publicPemPath))
            throw new InvalidOperationException("Clave publica comercial no aprovisionada.");
        // A serial is payload.signature, each part base64url; for example "AAA.BBB" splits into
        // two parts, while a second dot makes three and throws.
        string[] parts = serial.Trim().Split('.');
        if (parts.Length != 2) throw new ArgumentException("Serial inválido.");
        byte[] raw = Decode64Url(parts[0]), sig = Decode64Url(parts[1]);
        if (raw.Length > 4096 || sig.Length > 1024) throw new ArgumentException("Serial demasiado grande.");
        string publicPem = File.ReadAllText(publicPemPath);
        if (publicPem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("La clave publica contiene un secreto prohibido.");
        using RSA rsa = RSA.Create(); rsa.ImportFromPem(publicPem);
        if (rsa.KeySize < 3072) throw new InvalidDataException("Clave de emision comercial insuficiente.");
        // Convert.ToHexString yields uppercase, hence ToUpperInvariant on the pin; FixedTimeEquals
        // compares without an early exit.
        string actualFingerprint = Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actualFingerprint), Encoding.ASCII.GetBytes(pinnedIssuerKeySha256.ToUpperInvariant())))
            throw new UnauthorizedAccessException("Clave publica no coincide con la huella comercial aprobada.");
        if (!rsa.VerifyData(raw, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new UnauthorizedAccessException("Firma de activacion no valida.");
        SignedLicensePayload p = JsonSerializer.Deserialize<SignedLicensePayload>(raw) ?? throw new InvalidDataException("Serial sin datos.");
        // IssuedUtc may lead the clock by up to five minutes. Expiry is not compared with now
        // here: Check reports it as EXPIRED and Activate rejects it separately.
        bool invalid = p.Product != "QUARILIO" || p.Mode != expectedMode || p.IssuedUtc > now.AddMinutes(5) || p.ExpiresUtc <= p.IssuedUtc || p.Tier is not ("STANDARD" or "BASIC" or "EXTENDED");
        // STANDARD needs tier STANDARD with 0 clients; SERVER accepts only BASIC with 2 or
        // EXTENDED with 5. For example, SERVER with BASIC and 5 fails both pairs and throws.
        if (invalid || (expectedMode == "STANDARD" && (p.Tier != "STANDARD" || p.MaxClients != 0))
            || (expectedMode == "SERVER" && (p.Tier != "BASIC" || p.MaxClients != 2) && (p.Tier != "EXTENDED" || p.MaxClients != 5)))
            throw new UnauthorizedAccessException("Licencia caducada o de modalidad/cupo incompatible.");
        return p;
    }

    /// <summary>
    /// Accepts a serial issued to the old installation.id only when the registry holds a 64-hex
    /// fingerprint equal to LegacyFingerprint of this device, that id and this serial, binding it
    /// to both machine and file.
    /// </summary>
    private bool IsMigratedLicense(SignedLicensePayload signed, string serial, (string DeviceId, string? LegacyId) device)
    {
        string? expectedFingerprint = device.LegacyId;
        if (expectedFingerprint is null || expectedFingerprint.Length != 64 || !expectedFingerprint.All(Uri.IsHexDigit) || !File.Exists(InstallationPath)) return false;
        string legacyId = ReadLegacyInstallationId();
        if (signed.InstallationId != legacyId) return false;
        byte[] expected = Convert.FromHexString(LegacyFingerprint(device.DeviceId, legacyId, serial));
        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedFingerprint), expected);
    }

    private SignedLicensePayload? ReadStoredLicense(string mode, DateTimeOffset now, (string DeviceId, string? LegacyId) device)
    {
        // No stored serial yields null; Activate then has nothing to compare the new expiry
        // against.
        if (!File.Exists(LicensePath)) return null;
        if ((File.GetAttributes(LicensePath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Serial en ruta insegura.");
        try
        {
            string serial = File.ReadAllText(LicensePath);
            SignedLicensePayload payload = Verify(serial, mode, now);
            // A valid signature alone is not enough: the payload must name this device id or pass
            // the migration check.
            return payload.InstallationId == device.DeviceId || IsMigratedLicense(payload, serial, device) ? payload : null;
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            // The listed verification failures map to null, which Check reports as BLOCKED; other
            // exceptions, such as I/O errors, still propagate.
            return null;
        }
    }

    public void Activate(string serial, string expectedMode)
    {
        // CLIENT terminals take their quota from the server's licence, so only the two licensed
        // modes can be activated.
        if (expectedMode is not ("STANDARD" or "SERVER")) throw new ArgumentException("La terminal CLIENT no requiere serial propio.");
        EnsureLicenseDirectory();
        var device = readDevice();
        DateTimeOffset now = clock.GetUtcNow();
        SignedLicensePayload payload = Verify(serial, expectedMode, now);
        // New activations must match the current device id; the legacy migration route only keeps
        // an already stored serial valid.
        if (payload.InstallationId != device.DeviceId) throw new UnauthorizedAccessException("El serial no corresponde a este equipo.");
        // Unlike Check, this compares against the exact instant, not the local calendar date.
        if (payload.ExpiresUtc <= now) throw new UnauthorizedAccessException("El serial de renovación ya venció. Solicita uno vigente.");
        string lockPath = Path.Combine(directory, "activation.lock");
        if (File.Exists(lockPath) && (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Bloqueo de activación en ruta insegura.");
        // An exclusive handle on activation.lock stops a concurrent Activate, which gets an
        // IOException instead of waiting, and the read-compare-replace below runs while it is
        // held.
        using var activationLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        SignedLicensePayload? current = ReadStoredLicense(expectedMode, now, device);
        // A serial that expires earlier than the stored one is refused, and an equal expiry is
        // allowed. A stored serial that fails validation counts as absent, so any valid serial
        // replaces it.
        if (current is not null && payload.ExpiresUtc < current.ExpiresUtc) throw new LicenseValidityReductionException();
        // The serial goes to a uniquely named, flushed temp file, and Move with overwrite replaces
        // activation.serial. The finally block deletes the temp file if the move did not happen.
        string temp = Path.Combine(directory, "license." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] data = Encoding.UTF8.GetBytes(serial.Trim());
                file.Write(data);
                file.Flush(true);
            }
            File.Move(temp, LicensePath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public LicenseStatus Check(string mode)
    {
        // CLIENT returns at once without touching the directory or the registry.
        if (mode == "CLIENT") return new("CLIENT", "", "CLIENT", null, 0, "Terminal sin licencia; el cupo depende de la licencia del servidor.");
        if (mode is not ("STANDARD" or "SERVER")) throw new ArgumentException("Modalidad no valida.");
        EnsureLicenseDirectory();
        // hadLegacyInstallation is sampled before GetTrialInstallationId may create
        // installation.id, so it records whether the file existed before this call.
        var device = readDevice(); bool hadLegacyInstallation = File.Exists(InstallationPath); string id = device.DeviceId; DateTimeOffset now = clock.GetUtcNow();
        if (File.Exists(LicensePath))
        {
            SignedLicensePayload? licensed = ReadStoredLicense(mode, now, device);
            if (licensed is null) return new("BLOCKED", id, mode, null, 0, "La licencia guardada no se pudo validar. Ingresa un serial válido o solicita ayuda.");
            // EndedBeforeToday lets a licence run to the end of its expiry day in local time; an
            // expiry of 10:00 still reports ACTIVE at 23:00 that same day.
            if (EndedBeforeToday(licensed.ExpiresUtc, now)) return new("EXPIRED", id, mode, licensed.ExpiresUtc, 0, "La licencia venció. Ingresa un serial vigente para continuar.");
            return new("ACTIVE", id, mode, licensed.ExpiresUtc, licensed.MaxClients, "Licencia firmada y vigente.");
        }
        string trialInstallation = GetTrialInstallationId();
        // A registry trial start, when present, overrides the FirstUtc stored in trial.state.
        var (trialStart, hadMachineTrial) = ReadMachineTrialStart();
        if (!File.Exists(TrialPath))
        {
            // If trial.state is missing, no registry start is known, and an earlier
            // installation.id or registry mode value exists, the call blocks instead of starting a
            // fresh trial.
            if (!trialStart.HasValue && (hadLegacyInstallation || hadMachineTrial)) return new("BLOCKED", id, mode, null, 0, "No se pudo recuperar la prueba original. Ingresa un serial válido o solicita ayuda.");
            // The seed uses the registry start if present, otherwise now; if a concurrent Check
            // created the file first, its content wins.
            var seed = new TrialRecord(trialInstallation, trialStart ?? now, now);
            try { WriteOnce(TrialPath, JsonSerializer.Serialize(seed)); }
            catch (IOException) when (File.Exists(TrialPath)) { }
        }
        if ((File.GetAttributes(TrialPath) & FileAttributes.ReparsePoint) != 0) throw new IOException("Estado de prueba inseguro.");
        TrialRecord record = JsonSerializer.Deserialize<TrialRecord>(File.ReadAllText(TrialPath)) ?? throw new InvalidDataException("Estado de prueba no válido.");
        DateTimeOffset first = trialStart ?? record.FirstUtc;
        // Five minutes of clock skew is tolerated. A LastUtc beyond that in the future means the
        // clock went back, and an id mismatch means trial.state belongs to a different
        // installation.id.
        if (record.InstallationId != trialInstallation || first > now.AddMinutes(5) || record.LastUtc > now.AddMinutes(5) || record.LastUtc < first)
            return new("BLOCKED", id, mode, null, 0, "Reloj o estado de prueba inconsistente. Revisar activacion.");
        // For example, a first start on day 0 at 09:00 expires on day 10 at 09:00, and EXPIRED is
        // reported from day 11 by local date.
        DateTimeOffset expires = first.AddDays(TrialDays);
        if (EndedBeforeToday(expires, now)) return new("EXPIRED", id, mode, expires, 0, $"Finalizó la prueba gratuita de {TrialDays} días.");
        // LastUtc only moves forward, so a later rolled-back clock trips the check above; it is
        // rewritten through a temp file and Move.
        if (now > record.LastUtc)
        {
            string candidate = JsonSerializer.Serialize(record with { LastUtc = now });
            string tempPath = Path.Combine(directory, "trial." + Guid.NewGuid().ToString("N") + ".tmp");
            try { File.WriteAllText(tempPath, candidate); File.Move(tempPath, TrialPath, true); }
            finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        }
        // A trial grants 2 clients in SERVER mode, the same as the BASIC tier, and 0 in STANDARD.
        return new("TRIAL", id, mode, expires, mode == "SERVER" ? 2 : 0, "Prueba temporal. No equivale a serial comercial firmado.");
    }

    private (DateTimeOffset? Start, bool Exists) ReadMachineTrialStart()
    {
        // Exists reports whether an earlier install left a licensed mode value even when no start
        // date is stored.
        if (!useMachineTrial || !OperatingSystem.IsWindows()) return (null, false);
        using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? quarilio = hive.OpenSubKey(@"SOFTWARE\RENTATRO\QUARILIO");
        using RegistryKey? licensing = quarilio?.OpenSubKey("Licensing");
        if (licensing?.GetValue("TrialFirstUtc") is not string raw)
        {
            return (null, quarilio?.GetValue("Mode") is "STANDARD" or "SERVER");
        }

        // Only the round-trip "o" format is accepted; any other text throws rather than being
        // treated as absent, so Check fails with an exception.
        if (!DateTimeOffset.TryParseExact(raw, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed))
            throw new InvalidDataException("No se pudo leer la fecha original de instalación.");
        return (parsed, true);
    }

    /// <summary>
    /// Compares calendar dates in the clock's local time zone, so a moment on the expiry day itself
    /// never counts as ended.
    /// </summary>
    private bool EndedBeforeToday(DateTimeOffset expires, DateTimeOffset now) =>
        TimeZoneInfo.ConvertTime(expires, clock.LocalTimeZone).Date
        < TimeZoneInfo.ConvertTime(now, clock.LocalTimeZone).Date;

    /// <summary>
    /// Shape of trial.state as serialized JSON.
    /// </summary>
    private sealed record TrialRecord(string InstallationId, DateTimeOffset FirstUtc, DateTimeOffset LastUtc);
}
