using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// A série fiscal como PARÂMETRO, com a vigência do fato gerador. A série nasce no app no
/// <b>builtin</b> (CatalogoFiscal); o servidor pode servir um pacote assinado (ECDSA P-256,
/// SHA-256), que só é aceito quando a assinatura verifica com a chave pública do app. Os
/// valores do servidor não substituem os de fábrica: as diferenças são listadas para o usuário.
/// </summary>
public sealed class ParametrosFiscaisService(string chavePublicaPem)
{
    private readonly string _chavePublicaPem = chavePublicaPem;

    /// <summary>Séries do último pacote do servidor que verificou (vazia = só builtin).</summary>
    public IReadOnlyList<SerieFiscal> SeriesDoServidor { get; private set; } = Array.Empty<SerieFiscal>();

    /// <summary>Versão do catálogo de fábrica.</summary>
    public string Versao { get; } = CatalogoFiscal.Versao;
    /// <summary>
    /// Factory series come from the catalogue and are never overwritten. Server values only appear
    /// side by side in Divergencias.
    /// </summary>
    public IReadOnlyList<SerieFiscal> Series { get; } = CatalogoFiscal.Series;

    /// <summary>Carimbo do último pacote do servidor aplicado — null enquanto nenhum foi aplicado.</summary>
    public string? AtualizadoDoServidorEm { get; private set; }

    /// <summary>
    /// Aplica o pacote que o servidor serviu: SÓ entra depois que a assinatura verifica com a
    /// chave do app; o que não verifica não se aplica.
    /// </summary>
    public bool AplicarSnapshot(EnvelopeParametros env, string carimboServidor)
    {
        // The signature is checked over the exact payload string as received. Re-serialising the
        // JSON first would change the bytes and fail verification.
        if (!VerificarAssinatura(env.PayloadJson, env.AssinaturaB64, _chavePublicaPem))
            return false;

        // A payload that verifies but cannot be read still replaces the previous server series,
        // with an empty list.
        SeriesDoServidor = LerSeries(env.PayloadJson, carimboServidor);
        AtualizadoDoServidorEm = carimboServidor;
        return true;
    }

    /// <summary>A versão anotada no pacote do servidor (null = ausente ou builtin).</summary>
    public string? VersaoDoServidor { get; private set; }

    /// <summary>
    /// Séries de fábrica cujo valor difere do que o servidor serviu para o mesmo nome e a
    /// mesma vigência: o valor embutido ao lado do valor do servidor.
    /// </summary>
    public IReadOnlyList<(string Nome, string Builtin, string De)> Divergencias
        => Series
            .Select(f => (f, De: SeriesDoServidor.FirstOrDefault(s =>
                s.Nome == f.Nome && s.VigenciaDe == f.VigenciaDe)))
            .Where(p => p.De is not null && p.De.Valor != p.f.Valor)
            .Select(p => (p.f.Nome, p.f.Valor, p.De!.Valor))
            .ToList();

    private IReadOnlyList<SerieFiscal> LerSeries(string payloadJson, string carimbo)
    {
        try
        {
            // Any parse error falls to the catch and yields an empty list. VersaoDoServidor keeps
            // whatever was set before the failure.
            using var doc = JsonDocument.Parse(payloadJson);
            var raiz = doc.RootElement;
            VersaoDoServidor = raiz.TryGetProperty("versao", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            if (!raiz.TryGetProperty("series", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return [];
            var lista = new List<SerieFiscal>();
            foreach (var el in arr.EnumerateArray())
            {
                // Entries without a string name or value are dropped silently. A missing start
                // date becomes "" and will never match a factory series in Divergencias.
                var nome = Str(el, "nome"); var valor = Str(el, "valor");
                if (nome is not null && valor is not null)
                    lista.Add(new SerieFiscal(nome, valor, Str(el, "vigencia_de") ?? "",
                        Str(el, "vigencia_ate"), Str(el, "fonte") ?? "",
                        $"servidor · {carimbo}"));
            }
            return lista;
        }
        catch { return []; }
    }

    /// <summary>Verifica a assinatura ECDSA (SHA-256) do payload com a chave pública em PEM.</summary>
    public static bool VerificarAssinatura(string payloadJson, string assinaturaB64, string chavePublicaPem)
    {
        try
        {
            // Bad PEM, bad base64 or a malformed signature all throw, and each of them is reported
            // as false.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(chavePublicaPem);
            var bytes = Convert.FromBase64String(assinaturaB64);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(payloadJson), bytes, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    private static string? Str(JsonElement el, string nome)
        => el.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
