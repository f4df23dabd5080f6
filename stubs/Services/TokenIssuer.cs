// Part of the server stand-in: signs and reads the JSON web tokens it hands out (RS256 with a key made at start, HS256 with a secret).
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services;

public class TokenIssuer
{
    private readonly byte[] _secret;

    public TokenIssuer(string secret)
    {
        _secret = Encoding.UTF8.GetBytes(secret);
    }

    // Every use of the key (sign, verify, the JWKS export) locks it: under Mono, uses from several request threads at once
    // sometimes yield a bad signature.
    public RSACryptoServiceProvider Rsa { get; } = new(2048);

    public string KeyId => "stand-in-key";

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public string SignRs256(JObject claims) =>
        Sign(new JObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = KeyId }, claims, data => { lock (Rsa) return Rsa.SignData(data, "SHA256"); });

    public string SignHs256(JObject claims, byte[] key = null) =>
        Sign(new JObject { ["alg"] = "HS256", ["typ"] = "JWT" }, claims, data => new HMACSHA256(key ?? _secret).ComputeHash(data));

    // Claims of a token that this server signed and that has not expired, else null.
    public JObject Read(string token, byte[] key = null)
    {
        string[] parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        byte[] data = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        byte[] signature = Base64UrlDecode(parts[2]);
        JObject header = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[0])));
        bool valid;
        lock (Rsa)
        {
            valid = (string)header["alg"] == "RS256"
                ? Rsa.VerifyData(data, "SHA256", signature)
                : Convert.ToBase64String(new HMACSHA256(key ?? _secret).ComputeHash(data)) == Convert.ToBase64String(signature);
        }
        JObject claims = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
        return valid && (long?)claims["exp"] > Now ? claims : null;
    }

    private static string Sign(JObject header, JObject claims, Func<byte[], byte[]> sign)
    {
        string unsigned = Base64UrlEncode(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "." +
                          Base64UrlEncode(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
        return unsigned + "." + Base64UrlEncode(sign(Encoding.ASCII.GetBytes(unsigned)));
    }

    public static string Base64UrlEncode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Base64UrlDecode(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
