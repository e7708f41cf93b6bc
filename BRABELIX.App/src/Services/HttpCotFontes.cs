using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRABELIX.App.Services;

// ---------------------------------------------------------------------
// O que a nuvem manda: o bloco do dia num formato que o motor entende —
// as linhas, o expurgo remoto e, com ele, a cautela.
// ---------------------------------------------------------------------

public sealed record BlocoB3(
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("excedeu")] bool Excedeu,
    [property: JsonPropertyName("teto")] int Teto,
    [property: JsonPropertyName("itens")] IReadOnlyList<CotacaoB3Item> Itens,
    [property: JsonPropertyName("expurgos")] IReadOnlyList<ExpurgoRemoto>? Expurgos = null);

public sealed record ExpurgoRemoto(
    [property: JsonPropertyName("provedor")] string Provedor,
    [property: JsonPropertyName("desde")] string Desde);

// ---------------------------------------------------------------------
// Na casa de quem está usando: pergunta ao serviço pelo pregão do dia.
// ---------------------------------------------------------------------
public sealed class HttpCotacaoB3Fonte : ICotacaoB3Fonte
{
    private readonly System.Net.Http.HttpClient _http;
    private readonly string _baseUrl;

    public HttpCotacaoB3Fonte(System.Net.Http.HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async System.Threading.Tasks.Task<BlocoB3> ObterAsync(string dataIso, System.Threading.CancellationToken ct = default)
    {
        // Checked per call, not in the constructor, so the app starts without a URL and only each
        // fetch fails; the message tells the user stored quotes still stand.
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new System.InvalidOperationException("A URL da nuvem não está configurada: defina a variável de ambiente `BRABELIX_NUVEM_URL` com o endereço do serviço. As cotações que já estão na base continuam valendo.");

        var resp = await _http.GetAsync(_baseUrl + "/v1/serie/cotacoes-b3/" + dataIso, ct);
        // Any non-2xx status throws HttpRequestException before the body is read, so an error page
        // is never parsed as a block.
        resp.EnsureSuccessStatusCode();
        var bloco = await resp.Content.ReadFromJsonAsync<BlocoB3>(Json, ct);
        // A null body (JSON literal "null") becomes an empty block for the requested date, so
        // callers never see null; Excedeu false and Teto 0.
        return bloco ?? new BlocoB3(dataIso, false, 0, System.Array.Empty<CotacaoB3Item>());
    }

    /// <summary>
    /// Case-insensitive matching lets "Itens" or "ITENS" bind as well as the JsonPropertyName
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}

// ---------------------------------------------------------------------
// Na casa de quem está usando: pergunta ao serviço pela cripto do dia. A
// mesma pergunta da B3, noutro caminho — ele recebe o mesmo formato de
// volta e o motor lê do mesmo jeito.
// ---------------------------------------------------------------------
public sealed class HttpCotacaoCriptoFonte : ICotacaoB3Fonte
{
    private readonly System.Net.Http.HttpClient _http;
    private readonly string _baseUrl;

    public HttpCotacaoCriptoFonte(System.Net.Http.HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async System.Threading.Tasks.Task<BlocoB3> ObterAsync(string dataIso, System.Threading.CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new System.InvalidOperationException("A URL da nuvem não está configurada: defina a variável de ambiente `BRABELIX_NUVEM_URL` com o endereço do serviço. As cotações que já estão na base continuam valendo.");

        var resp = await _http.GetAsync($"{_baseUrl}/v1/serie/cotacoes-cripto/{dataIso}", ct);
        resp.EnsureSuccessStatusCode();
        var bloco = await resp.Content.ReadFromJsonAsync<BlocoB3>(Json, ct);
        // Same fallback as the B3 source: a null body yields an empty block dated with the
        // requested date.
        return bloco ?? new BlocoB3(dataIso, false, 0, System.Array.Empty<CotacaoB3Item>());
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}

// ---------------------------------------------------------------------
// O que voltou da leitura da cripto: o que gravou, o que ficou de fora,
// o que foi convertido do par em dólar pela PTAX de venda e o que ficou
// sem PTAX até a data (`SemPtax`).
// ---------------------------------------------------------------------
public sealed record LeituraDeCripto(
    string DataPedida,
    string? DataUsada,
    int Novas,
    int Revisadas,
    int JaEstavam,
    IReadOnlyList<string> SemCotacao,
    string? Erro,
    IReadOnlyList<string>? Colidem = null,
    IReadOnlyList<string>? Convertidos = null,
    IReadOnlyList<string>? SemPtax = null)
{
    /// <summary>
    /// True only when a date came back and differs from the requested one; a null DataUsada never
    /// counts as a fallback.
    /// </summary>
    public bool Recuou => DataUsada is not null && DataUsada != DataPedida;

    /// <summary>O resumo da leitura, como aparece na tela.</summary>
    public string Voz
    {
        get
        {
            // On error, only the error text and any purge notice are shown; counts and lists are
            // skipped.
            if (Erro is not null)
                return Erro + (string.IsNullOrEmpty(Expurgo) ? "" : " " + Expurgo);
            var ondeCaiu = DataUsada is null ? BRABELIX.Vocabulario.DataDoDominio.ParaTela(DataPedida)
                : Recuou ? BRABELIX.Vocabulario.DataDoDominio.ParaTela(DataUsada) + " (pedido " + BRABELIX.Vocabulario.DataDoDominio.ParaTela(DataPedida) + ": sem cotação naquele dia, usada a última anterior)"
                : BRABELIX.Vocabulario.DataDoDominio.ParaTela(DataUsada);
            var s = $"Cotações de cripto em reais de {ondeCaiu}: {Plural.De(Novas, "nova", "novas")}, {Plural.De(Revisadas, "revisada", "revisadas")}, {JaEstavam} já estava(m)";
            if (SemCotacao.Count > 0) s += " · sem cotação em reais nesse bloco: " + string.Join(", ", SemCotacao);
            if (Convertidos is { Count: > 0 }) s += " · convertidas do par em dólar pela PTAX de venda: " + string.Join(", ", Convertidos);
            // The PTAX cutoff shown is the date actually used, falling back to the requested date
            // when none came back.
            if (SemPtax is { Count: > 0 }) s += " · só há par em dólar e não há PTAX de venda até "
                + BRABELIX.Vocabulario.DataDoDominio.ParaTela(DataUsada ?? DataPedida) + ": " + string.Join(", ", SemPtax) + " — busque a PTAX na tela do Exterior";
            // Colliding tickers were left unsaved so a crypto quote never overwrites a foreign
            // holding with the same ticker.
            if (Colidem is { Count: > 0 }) s += " · " + string.Join(", ", Colidem) + " também é ticker de uma aplicação no Exterior: a cotação da cripto não foi gravada, para não trocar uma pela outra — informe a manual";
            // The purge notice is appended on both paths, so it reaches the user whether or not
            // the read failed.
            return s + ". O patrimônio vale a posição por elas; o imposto não as usa (vai pelo preço da operação)." + (string.IsNullOrEmpty(Expurgo) ? "" : " " + Expurgo);
        }
    }

    /// <summary>Expurgos que a nuvem confirmou que a fonte deixou de servir
    /// para estas datas — quem usa sabe, pela própria tela, que o número
    /// pode dever a eles. O mesmo aviso do pregão vale para as criptos.</summary>
    public string? Expurgo { get; init; }
}
