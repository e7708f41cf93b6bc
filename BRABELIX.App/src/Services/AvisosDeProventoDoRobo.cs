using System.Data;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O aviso de provento publicado pelo robô (avisos_proventos_cvm.py).
/// Vem de um CNPJ e é ligado aos tickers da carteira que têm esse CNPJ — e o aluno continua verificando na B3.
/// </summary>
public sealed record AvisoDeProventoDto(string Protocolo, long Versao, string Cnpj, string Companhia, string Categoria, string Assunto, string DataReferencia, string DataEntrega, string Link);

/// <summary>Um aviso no CNPJ de um ou mais tickers da carteira, com os valores por ação que o aviso trouxe.</summary>
public sealed record AvisoNaCarteira(string Ticker, string Companhia, string DataEntrega, string Categoria, string Assunto, string Link, IReadOnlyList<ValorDoAviso>? Valores = null);

/// <summary>Uma linha de pagamento do aviso: o ticker, o valor por ação, a data com e a data de pagamento.</summary>
public sealed record ValorDoAviso(string Ticker, decimal PorAcao, string DataCom, string Pagamento);

public sealed class HttpAvisosDeProventoFonte : IAvisosDeProventoFonte
{
    public const string Rota = "/v1/avisos/proventos";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpAvisosDeProventoFonte(HttpClient http, string baseUrl)
    {
        _http = http;
        // The trailing slash is removed so that appending Rota, which already starts with '/',
        // does not produce a double slash.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
    }

    public async Task<IReadOnlyList<AvisoDeProventoDto>> ObterAsync(CancellationToken ct = default)
    {
        // Fails before any request is made. The notices already saved locally are left untouched.
        if (string.IsNullOrWhiteSpace(_baseUrl))
            throw new InvalidOperationException("A URL da nuvem não está configurada — os avisos que já estão na base continuam valendo.");
        var resposta = await _http.GetAsync(_baseUrl + Rota, ct);
        resposta.EnsureSuccessStatusCode();
        // A JSON null body is treated as an empty list rather than as an error.
        return await resposta.Content.ReadFromJsonAsync<List<AvisoDeProventoDto>>(Json, ct) ?? new List<AvisoDeProventoDto>();
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}

public sealed class AvisosDeProventoDoRobo
{
    public const string Serie = "avisos_proventos_cvm";

    /// <summary>O aviso tem que ser de até 60 dias para trás — o corte é nosso, vendo a data de entrega que está no aviso, e não o dia em que o robô o guardou.</summary>
    public const int DiasNaCarteira = 60;

    private readonly SqliteConnection _conn;

    public AvisosDeProventoDoRobo(SqliteConnection conn) { _conn = conn; }

    /// <summary>Só os dígitos, sem a formatação — usado dos dois lados da comparação de CNPJ.</summary>
    private static string Digitos(string? s) => new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(s ?? "", char.IsAsciiDigit)));

    /// <summary>Guarda (ou atualiza) só os avisos que são versão nova do que já tem — uma retificação da companhia substitui a versão anterior.</summary>
    public int Guardar(IEnumerable<AvisoDeProventoDto> avisos, string agoraIso)
    {
        // Reads every stored protocol and version before the transaction starts. The comparison
        // happens in memory, so there is one query instead of one lookup per notice.
        var atual = _conn.Query<(string protocolo, long versao)>("SELECT protocolo, versao FROM aviso_provento")
            .ToDictionary(x => x.protocolo, x => x.versao, StringComparer.Ordinal);
        var novos = 0;
        using var tx = _conn.BeginTransaction();
        foreach (var a in avisos)
        {
            // A notice without a protocol has no key to be revised under and is discarded without
            // being counted.
            if (string.IsNullOrWhiteSpace(a.Protocolo)) continue;
            // Skips a protocol whose stored version is equal or newer, so resending the same feed
            // writes nothing. Only a higher version, meaning a company revision, reaches the
            // INSERT OR REPLACE below.
            if (atual.TryGetValue(a.Protocolo, out var versao) && versao >= a.Versao) continue;
            _conn.Execute(
                "INSERT OR REPLACE INTO aviso_provento(protocolo, versao, cnpj_digitos, companhia, categoria, assunto, data_referencia, data_entrega, link, recebido_em) "
              + "VALUES(@Protocolo, @Versao, @cnpj, @Companhia, @Categoria, @Assunto, @DataReferencia, @DataEntrega, @Link, @agora)",
                new { a.Protocolo, a.Versao, cnpj = Digitos(a.Cnpj), a.Companhia, a.Categoria, a.Assunto, a.DataReferencia, a.DataEntrega, a.Link, agora = agoraIso },
                tx);
            // Updates the map inside the loop. If the feed sends the same protocol twice in one
            // batch, only the first occurrence with a higher version is written and counted.
            atual[a.Protocolo] = a.Versao;
            novos++;
        }
        // All writes are committed together. If any Execute throws, the transaction is disposed
        // uncommitted and none of the batch is saved.
        tx.Commit();
        return novos;
    }

    /// <summary>
    /// Uma reconferência: lê o que o robô publicou, guarda e, se veio algum aviso, carimba o relógio dos avisos
    /// com a data de entrega mais recente.
    /// </summary>
    public async Task<string> AtualizarAsync(IAvisosDeProventoFonte fonte, string agoraIso, CancellationToken ct = default)
    {
        var avisos = await fonte.ObterAsync(ct);
        var novos = Guardar(avisos, agoraIso);
        // The clock is stamped only when the feed returned something. An empty feed leaves the
        // previous stamp unchanged. The Max works on ISO strings, so it compares them lexically.
        if (avisos.Count > 0)
            new SincronizacaoService(_conn).Carimbar(Serie, avisos.Max(a => a.DataEntrega)!, agoraIso);
        return avisos.Count == 0 ? "o robô ainda não publicou avisos de proventos" : $"{Plural.De(avisos.Count, "aviso de proventos da CVM conferido", "avisos de proventos da CVM conferidos")}, {Plural.De(novos, "novo", "novos")}";
    }

    /// <summary>
    /// Os avisos no CNPJ de um ticker da carteira, com as linhas de pagamento. Os CNPJs do aviso e do catálogo
    /// são comparados só pelos dígitos.
    /// </summary>
    public IReadOnlyList<AvisoNaCarteira> DaCarteira(IEnumerable<string> tickers, string corteIso, int dias = DiasNaCarteira)
    {
        // Duplicate tickers are removed before the IN query. An empty portfolio returns an empty
        // list without touching the database.
        var lista = tickers.Distinct(StringComparer.Ordinal).ToArray();
        if (lista.Length == 0) return Array.Empty<AvisoNaCarteira>();
        // The window runs from the cutoff minus the given days up to the cutoff, with both ends
        // inclusive. For example, a cutoff of 2024-03-01 with 60 days gives a start of 2024-01-01.
        // The dates are compared as yyyy-MM-dd text, which is why both bounds use that format.
        var cortePara = DateTime.ParseExact(corteIso, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(-dias).ToString("yyyy-MM-dd");
        var donos = _conn.Query<(string ticker, string cnpj)>("SELECT ticker, cnpj FROM catalogo_ativo WHERE ticker IN @lista", new { lista })
            .Where(x => Digitos(x.cnpj).Length == 14).ToList();
        // Returning early here avoids sending an empty IN list to the notices query.
        if (donos.Count == 0) return Array.Empty<AvisoNaCarteira>();
        // Um CNPJ para mais de um ticker vira "CMIG3, CMIG4" — e ordenado, que o teste compara texto.
        var porCnpj = donos.GroupBy(x => Digitos(x.cnpj)).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.ticker).OrderBy(t => t, StringComparer.Ordinal)));
        return _conn.Query<(string protocolo, string cnpj, string companhia, string dataEntrega, string categoria, string assunto, string link)>(
                "SELECT protocolo, cnpj_digitos, companhia, data_entrega, categoria, assunto, link FROM aviso_provento "
              + "WHERE cnpj_digitos IN @chaves AND data_entrega >= @desde AND data_entrega <= @corteIso ORDER BY data_entrega DESC, protocolo",
                new { chaves = porCnpj.Keys.ToArray(), desde = cortePara, corteIso })
            .Select(x => new AvisoNaCarteira(porCnpj[x.cnpj], x.companhia, x.dataEntrega, x.categoria, x.assunto, x.link, ValoresDo(x.protocolo, lista)))
            .ToList();
    }

    private IReadOnlyList<ValorDoAviso> ValoresDo(string protocolo, string[] lista)
    {
        try
        {
            // Os valores dos tickers da carteira; se nenhum deles aparece e o aviso tem uma só linha, mostra essa.
            var mostrados = Ticker(protocolo);
            // Tickers that are null or outside the portfolio are dropped. If none of the lines
            // match, a notice with exactly one line still shows that line. With more than one
            // unmatched line nothing is shown, because there is no way to tell which line belongs
            // to the holding.
            return mostrados.Where(v => v.Ticker != null && lista.Contains(v.Ticker, StringComparer.Ordinal)).Any() ? mostrados.Where(v => v.Ticker != null && lista.Contains(v.Ticker, StringComparer.Ordinal)).ToList() : mostrados.Count == 1 ? mostrados : Array.Empty<ValorDoAviso>();
        }
        catch (SqliteException) { return Array.Empty<ValorDoAviso>(); }   // a base de um cadastro antigo não tem a tabela — sem valores, e o resto do aviso aparece
        catch (FormatException) { return Array.Empty<ValorDoAviso>(); }
        IReadOnlyList<ValorDoAviso> Ticker(string p) => _conn.Query<(string isin, string valor, string dataCom, string pagamento)>(
                "SELECT isin, valor_unidade, data_com, data_pagamento FROM provento_anunciado WHERE protocolo=@protocolo ORDER BY isin, parcela", new { protocolo = p })
            .Select(v => new ValorDoAviso(ProventosAnunciados.TickerDoIsin(v.isin), decimal.Parse(v.valor, CultureInfo.InvariantCulture), v.dataCom, v.pagamento)).Where(v => v.PorAcao > 0m).ToList();
    }
}
