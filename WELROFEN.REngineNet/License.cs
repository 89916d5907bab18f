/*
 * Licensing. A key is base64(licensee|yyyy-MM-dd|machine code).base64(RSA-SHA256 signature of the
 * first part), checked against the public key below; its private key is kept nowhere. A key that
 * is activated is saved per user, and every query reads it and checks it again.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WELROFEN.REngineNet;

/// <summary>
/// Checks, saves and reports the licence of this machine and user.
/// </summary>
[ComVisible(false)]
internal static class License
{
    private const string PublicKey =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEArJrAcJCzZ7vF5oAiEedydYrATFH6+DEGWfZ4DNfhx1siOHlpNrKQ84wWOFehZmP+" +
        "/qKin8WJ4tdNjLhzMm2mVVT+m7LpmcVVkzsIGSww4Ps85yw9hdCvlsVikwxEFBr0y79+hIRpAspR9GBDIHN9a8NDxeuekdXryjj1Cq3XNdC0" +
        "fT+uzrr12xlg8yLie42NSVn3EsLSInqz6A84qlWSigxP/2QYWIARjIQVAIgYdBrPGZ2Zo1DHh5GhuTrqWypdKQGsR4DyJ5zoX/9/j4EUR29W" +
        "yTriGP0RPnXG5tpRmQGa/9IA2ogyr1hVMFfmwwh00Cmpj5WZiAfVcg9p8aSixwIDAQAB";

    private static string KeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalnobexConsulting", "WELROFEN.REngineNet", "license.key");

    /// <summary>
    /// The first 16 hex digits of SHA-256 over the machine name and the user name, as XXXX-XXXX-XXXX-XXXX.
    /// </summary>
    internal static string MachineCode()
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)));
        return string.Join("-", hash[..16].Chunk(4).Select(digits => new string(digits)));
    }

    /// <summary>
    /// Saves a key that checks out for this machine and names its licensee; any other key gets a
    /// message that it is not valid.
    /// </summary>
    internal static string Activate(string key)
    {
        if (Check(key) is not { } license)
            return $"This key is not valid for machine code {MachineCode()}.";
        Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
        File.WriteAllText(KeyFile, key.Trim());
        return $"Thank you: WELROFEN.REngineNet is licensed to {license.Licensee} until {license.Expiry:yyyy-MM-dd}.";
    }

    internal static string Status()
        => Saved() is { } license
            ? $"Licensed to {license.Licensee} until {license.Expiry:yyyy-MM-dd}."
            : $"Not licensed. Machine code: {MachineCode()}";

    internal static int DaysRemaining()
        => Saved() is { } license ? (license.Expiry - DateTime.Today).Days : 0;

    internal static string Licensee()
        => Saved()?.Licensee ?? "";

    internal static bool IsLicensed()
        => Saved() != null;

    private static (string Licensee, DateTime Expiry)? Saved()
        => File.Exists(KeyFile) ? Check(File.ReadAllText(KeyFile)) : null;

    // The licensee and expiry of a key that is signed, made for this machine and not expired; else null.
    private static (string Licensee, DateTime Expiry)? Check(string? key)
    {
        var parts = (key ?? "").Trim().Split('.');
        if (parts.Length != 2)
            return null;
        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!rsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var fields = Encoding.UTF8.GetString(payload).Split('|');
            if (fields.Length != 3 || fields[2] != MachineCode()
                || !DateTime.TryParseExact(fields[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
                || expiry < DateTime.Today)
                return null;
            return (fields[0], expiry);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
