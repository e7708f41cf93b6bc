/*
 * Validates a compact JWT license token and turns its payload into a ResultadoLicenca. It splits
 * the token into three dot-separated parts and verifies the ES256 signature over "header.payload"
 * with the PEM public key passed to the constructor. It then reads the optional payload claims,
 * and the "exp" claim decides between Ativa and Expirada. Blank input gives SemLicenca, while a
 * bad shape, a failed signature or any exception gives Invalida. LimparChaveColada is a standalone
 * helper that normalises pasted text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BRABELIX.App.Services;

public enum EstadoLicenca { Ativa, Expirada, Invalida, SemLicenca }

/// <summary>
/// Positional record: Of defaults to 0 and every other optional member to null, so the SemLicenca
/// and Invalida results carry only their state.
/// </summary>
public sealed record ResultadoLicenca(
    EstadoLicenca Estado,
    string? Email,
    string? ValidadeIso,
    string? InicioIso = null,
    long? ExpUnix = null,
    string? AquisicaoIso = null,
    string? Sku = null,
    int Of = 0,
    long? FimDoPrazoUnix = null,
    long? InicioDoPrazoUnix = null,
    long? EsperaAteUnix = null,
    string? TermoVersao = null,
    string? TermoHash = null,
    long? TermoAceitoUnix = null,
    long? UltimaCobrancaUnix = null);

/// <summary>Valida o JWT de licença (assinatura ES256 contra a pública embutida + expiração). Sem dependências além do .NET.</summary>
public sealed class LicencaAppService
{
    private readonly string _chavePublicaPem;

    public LicencaAppService(string chavePublicaPem) => _chavePublicaPem = chavePublicaPem;

    public ResultadoLicenca Validar(string? jwt, DateTimeOffset? agora = null)
    {
        // Callers can pass a fixed instant for "now"; otherwise the current UTC time is used for
        // the expiry comparison.
        var agoraOk = agora ?? DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(jwt))
            return new ResultadoLicenca(EstadoLicenca.SemLicenca, null, null, null, null, null, null, 0, null, null, null, null, null, null, null);

        try
        {
            var partes = jwt.Split('.');
            if (partes.Length != 3) return Invalida();

            var assinado = Encoding.UTF8.GetBytes(partes[0] + "." + partes[1]);
            // ECDsa.VerifyData defaults to the IEEE P1363 format, so a DER-encoded signature fails
            // verification here.
            var assinatura = B64UrlDecode(partes[2]); // R||S, 64 bytes (ieee-p1363)

            using var ecdsa = ECDsa.Create();
            // An unreadable PEM makes ImportFromPem throw, which the catch below reports as
            // Invalida rather than propagating.
            ecdsa.ImportFromPem(_chavePublicaPem);
            if (!ecdsa.VerifyData(assinado, assinatura, HashAlgorithmName.SHA256))
                return Invalida();

            using var doc = JsonDocument.Parse(B64UrlDecode(partes[1]));
            var root = doc.RootElement;
            var email = root.TryGetProperty("sub", out var sub) ? sub.GetString() : null;
            // "iat" is kept only as a yyyy-MM-dd date string. FromUnixTimeSeconds yields a zero
            // offset, so this is the UTC date.
            var inicioIso = root.TryGetProperty("iat", out var iatEl) && iatEl.TryGetInt64(out var iat)
                ? DateTimeOffset.FromUnixTimeSeconds(iat).ToString("yyyy-MM-dd")
                : null;
            var adq = root.TryGetProperty("adq", out var adqEl) && adqEl.ValueKind == JsonValueKind.String
                ? adqEl.GetString() : null;
            var sku = root.TryGetProperty("sku", out var skuEl) && skuEl.ValueKind == JsonValueKind.String
                ? skuEl.GetString() : null;
            // Only a positive integer is kept; a missing, non-integer, zero or negative "of"
            // becomes 0.
            var of = root.TryGetProperty("of", out var ofEl) && ofEl.TryGetInt32(out var ofVal) && ofVal > 0 ? ofVal : 0;
            long? fim = root.TryGetProperty("fim", out var fimEl) && fimEl.TryGetInt64(out var fimVal) ? fimVal : null;
            long? ini = root.TryGetProperty("ini", out var iniEl) && iniEl.TryGetInt64(out var iniVal) ? iniVal : null;
            long? esp = root.TryGetProperty("esp", out var espEl) && espEl.TryGetInt64(out var espVal) ? espVal : null;
            var tv = root.TryGetProperty("tv", out var tvEl) && tvEl.ValueKind == JsonValueKind.String ? tvEl.GetString() : null;
            var th = root.TryGetProperty("th", out var thEl) && thEl.ValueKind == JsonValueKind.String ? thEl.GetString() : null;
            long? ta = root.TryGetProperty("ta", out var taEl) && taEl.TryGetInt64(out var taVal) ? taVal : null;
            long? uc = root.TryGetProperty("uc", out var ucEl) && ucEl.TryGetInt64(out var ucVal) ? ucVal : null;

            // A verified token without an integer "exp" counts as Ativa with no validity date and
            // ExpUnix left null.
            if (!root.TryGetProperty("exp", out var expEl) || !expEl.TryGetInt64(out var expUnix))
                return new ResultadoLicenca(EstadoLicenca.Ativa, email, null, inicioIso, null, adq, sku, of, fim, ini, esp, tv, th, ta, uc);

            var validade = DateTimeOffset.FromUnixTimeSeconds(expUnix);
            // The comparison is strict, so at exp = 1000 a token is still Ativa when now is second
            // 1000 and Expirada from second 1001.
            return validade < agoraOk
                ? new ResultadoLicenca(EstadoLicenca.Expirada, email, validade.ToString("yyyy-MM-dd"), inicioIso, expUnix, adq, sku, of, fim, ini, esp, tv, th, ta, uc)
                : new ResultadoLicenca(EstadoLicenca.Ativa, email, validade.ToString("yyyy-MM-dd"), inicioIso, expUnix, adq, sku, of, fim, ini, esp, tv, th, ta, uc);
        }
        catch
        {
            // Base64 or JSON parse errors and out-of-range timestamps all end here as Invalida.
            return Invalida();
        }
    }

    private static ResultadoLicenca Invalida() => new(EstadoLicenca.Invalida, null, null, null, null, null, null, 0, null, null, null, null, null, null, null);

    /// <summary>Limpa a chave colada: tira espaços e caracteres invisíveis e troca os hífens “unicode” pelo hífen ASCII.</summary>
    // Espaços e invisíveis de formatação/controle saem; hífens “unicode” viram o hífen ASCII que o base64url usa.
    public static string LimparChaveColada(string colada) =>
        new((colada ?? "")
            .Where(c => !char.IsWhiteSpace(c) && char.GetUnicodeCategory(c) is not (UnicodeCategory.Format or UnicodeCategory.Control))
            .Select(c => c is '‐' or '‑' or '‒' or '–' or '—' or '−' ? '-' : c)
            .ToArray());

    /// <summary>
    /// Decodes base64url: the URL-safe characters are mapped back to '+' and '/', and the stripped
    /// padding is restored.
    /// </summary>
    private static byte[] B64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Example: a 2-character segment "QQ" becomes "QQ==". A length with remainder 1 gets no
        // padding, so FromBase64String throws and Validar returns Invalida.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
