/*
 * Validates a beta license key against a remote HTTP endpoint and stores the accepted key per user
 * in the Windows registry. Each instance computes a SHA-256 machine hash once at construction.
 * ValidateAsync normalizes the key, posts it with that hash as JSON, and turns the reply or any
 * failure into a LicenseResult instead of throwing. Save and Load pass keys through NormalizeKey,
 * so stored and sent keys share one form.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CyvoBex;

public sealed class LicenseManager
{
    private const string ApiUrl =
        "https://licensing.example/encoderbeta/api/activate.php";

    private const string RegistryPath =
        @"Software\SolviRia\Encoder";

    private const string LicenseValueName = "BetaLicenseKey";

    /// <summary>
    /// One client is shared by all instances; its 10-second timeout surfaces as
    /// TaskCanceledException, which maps to the timeout result below.
    /// </summary>
    private static readonly HttpClient Http =
        new()
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

    public string MachineHash { get; }

    public LicenseManager()
    {
        MachineHash = GenerateMachineHash();
    }

    public async Task<LicenseResult> ValidateAsync(string licenseKey)
    {
        try
        {
            // A null key throws here inside the try and ends as unknown_error, not empty_key.
            licenseKey = NormalizeKey(licenseKey);

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new LicenseResult
                {
                    Ok = false,
                    Code = "empty_key",
                    Message = "Ingresá una clave beta."
                };
            }

            var payload = JsonSerializer.Serialize(
                new
                {
                    license_key = licenseKey,
                    machine_hash = MachineHash
                });

            using var content = new StringContent(
                payload,
                Encoding.UTF8,
                "application/json");

            // A non-success HTTP status is not checked here; the body is still parsed and its own
            // ok/code decide the result. SOLVIRIA_LICENSE_URL, read at each call, points the check at
            // another server, such as the tests' stand-in.
            using var response = await Http.PostAsync(
                Environment.GetEnvironmentVariable("SOLVIRIA_LICENSE_URL") ?? ApiUrl,
                content);

            var text = await response.Content.ReadAsStringAsync();

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Matching is case-insensitive; a malformed or empty body throws JsonException and
            // falls to the last catch, while a literal JSON null body yields null here.
            var result = JsonSerializer.Deserialize<LicenseResult>(text, options);

            if (result is null)
            {
                return new LicenseResult
                {
                    Ok = false,
                    Code = "invalid_response",
                    Message = "El servidor de licencias devolvió una respuesta inválida."
                };
            }

            return result;
        }
        catch (TaskCanceledException)
        {
            return new LicenseResult
            {
                Ok = false,
                Code = "timeout",
                Message = "No se pudo contactar con el servidor de licencias."
            };
        }
        catch (HttpRequestException)
        {
            return new LicenseResult
            {
                Ok = false,
                Code = "network_error",
                Message = "No se pudo conectar con el servidor de licencias."
            };
        }
        catch
        {
            return new LicenseResult
            {
                Ok = false,
                Code = "unknown_error",
                Message = "Ocurrió un error al validar la licencia."
            };
        }
    }

    public static string NormalizeKey(string key)
    {
        // Trimming and upper-casing make keys typed with stray spaces or lower case compare equal,
        // e.g. " ab-12 " becomes "AB-12"; a null key throws.
        return key.Trim().ToUpperInvariant();
    }

    public static void SaveLicenseKey(string licenseKey)
    {
        licenseKey = NormalizeKey(licenseKey);

        // CreateSubKey opens the key if it already exists, so saving again overwrites the earlier
        // value.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        key.SetValue(LicenseValueName, licenseKey, RegistryValueKind.String);
    }

    public static string? LoadLicenseKey()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // A missing key or value gives null here, and the catch also reports read errors as
            // null.
            var value = key?.GetValue(LicenseValueName)?.ToString();

            if (string.IsNullOrWhiteSpace(value))
                return null;

            return NormalizeKey(value);
        }
        catch
        {
            return null;
        }
    }

    public static void DeleteLicenseKey()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            // Deleting an absent value is not an error, and other failures are ignored.
            key?.DeleteValue(LicenseValueName, throwOnMissingValue: false);
        }
        catch
        {
        }
    }

    private static string GenerateMachineHash()
    {
        var machineGuid = GetMachineGuid();
        // The "CyvoBex|" prefix ties the hash to this app, so the raw MachineGuid is never sent.
        var fingerprint = "CyvoBex|" + machineGuid;

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint));

        // The result is always 64 lower-case hex characters, whichever fingerprint source was
        // used.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string GetMachineGuid()
    {
        try
        {
            // Opening the 64-bit view reads the same MachineGuid whether the process runs as
            // 32-bit or 64-bit.
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);

            using var cryptoKey = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");

            var value = cryptoKey?.GetValue("MachineGuid");

            if (value is not null)
            {
                var guid = value.ToString();

                if (!string.IsNullOrWhiteSpace(guid))
                    return guid;
            }
        }
        catch
        {
        }

        // Fallback when the GUID cannot be read: machine and domain names, which change if the
        // computer is renamed or joins another domain, and that gives a different hash.
        return Environment.MachineName +
               "|" +
               Environment.UserDomainName;
    }
}
