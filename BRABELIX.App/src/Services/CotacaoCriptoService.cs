/*
 * Reads one day's crypto prices from an ICotacaoB3Fonte and writes each requested symbol as a
 * "snapshot" quote in reais. When the asked day comes back empty, it steps back up to
 * JanelaDeRecuo days. A SYMBOL/BRL pair is used as is; a SYMBOL/USD pair is multiplied by the last
 * stored USD quote within the same window. Each symbol handled, and then the series, is stamped
 * through SincronizacaoService. Failures of the source, including a lost connection, come back as
 * a LeituraDeCripto with a message instead of an exception.
 */
using System.Globalization;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// As cotações das criptos em reais: lê o bloco do dia da fonte (o dia útil anterior quando o dia
/// pedido não tem bloco), grava cada símbolo pedido pelo par em reais e, quando só há o par em
/// dólar, converte pela PTAX de venda guardada até o dia. Um símbolo que também é ticker de uma
/// aplicação no exterior não é gravado.
/// </summary>
public sealed class CotacaoCriptoService
{
    /// <summary>Quantos dias para trás a busca recua quando o dia pedido não tem bloco.</summary>
    public const int JanelaDeRecuo = 4;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly SqliteConnection _conn;
    private readonly CotacaoLocalRepository _cotacoes;
    private readonly SincronizacaoService _sinc;

    public CotacaoCriptoService(SqliteConnection conn)
    {
        _conn = conn;
        _cotacoes = new CotacaoLocalRepository(conn);
        _sinc = new SincronizacaoService(conn);
    }

    /// <summary>O símbolo como a fonte o nomeia (o mesmo, em maiúsculas).</summary>
    public static string NaFonte(string simbolo) => simbolo.Trim().ToUpperInvariant();

    public async Task<LeituraDeCripto> BuscarAsync(ICotacaoB3Fonte fonte, string dataIso,
        IReadOnlyCollection<string> simbolos, string? agoraIso, CancellationToken ct = default)
    {
        agoraIso ??= DateTimeOffset.UtcNow.ToString("O");
        // Symbols are trimmed, upper-cased and deduplicated, so " btc" and "BTC" count once and
        // appear upper-cased in the result lists.
        var quero = simbolos.Select(NaFonte).Distinct().ToList();
        BlocoB3 bloco;
        try
        {
            bloco = await fonte.ObterAsync(dataIso, ct);
            // The fallback runs only for a block that has no items, is not over the ceiling, and
            // whose dataIso parses as yyyy-MM-dd. For example, 2024-03-10 tries 03-09, 03-08,
            // 03-07 and 03-06 in that order.
            if (!bloco.Excedeu && (bloco.Itens?.Count ?? 0) == 0
                && DateOnly.TryParseExact(dataIso, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var pedido))
            {
                for (var n = 1; n <= JanelaDeRecuo; n++)
                {
                    var tentativa = await fonte.ObterAsync(pedido.AddDays(-n).ToString("yyyy-MM-dd", Inv), ct);
                    // A block over the ceiling also ends the search, so the refusal is reported
                    // for that earlier day. If no attempt yields anything, the original empty
                    // block stays.
                    if (tentativa.Excedeu || (tentativa.Itens?.Count ?? 0) != 0) { bloco = tentativa; break; }
                }
            }
        }
        catch (Exception ex)
        {
            // Nothing is written here, and every requested symbol is reported as without a quote.
            return new LeituraDeCripto(dataIso, null, 0, 0, 0, quero,
                "Sem conexão com o servidor de cotações de cripto (" + ex.GetType().Name + "). O que já está na base continua valendo.");
        }
        if (bloco.Excedeu)
            return new LeituraDeCripto(dataIso, bloco.Data, 0, 0, 0, quero,
                $"O bloco de {DataDoDominio.ParaTela(bloco.Data)} passou do teto de {bloco.Teto.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"))} ativos e o servidor recusou o bloco inteiro — não veio meio bloco.");
        // This call comes before the empty check, so it runs even when the block brought no
        // prices.
        var expurgo = ExpurgoDeProvedor.Aplicar(_conn, bloco.Expurgos, dataIso);
        var itens = bloco.Itens ?? Array.Empty<CotacaoB3Item>();
        if (itens.Count == 0)
            return new LeituraDeCripto(dataIso, null, 0, 0, 0, quero,
                $"O servidor não tem cotação de cripto para {DataDoDominio.ParaTela(dataIso)} nem nos {JanelaDeRecuo} dias anteriores. O que já está na base continua valendo.")
                { Expurgo = expurgo };

        // A closing price with a sign, thousands separator or spaces fails this parse and is
        // dropped, as is zero. A repeated ticker keeps its last value.
        var porPar = new Dictionary<string, (decimal Valor, string? Fonte)>(StringComparer.Ordinal);
        foreach (var it in itens)
            if (decimal.TryParse(it.Fechamento, NumberStyles.AllowDecimalPoint, Inv, out var v) && v > 0m)
                porPar[it.Ticker.Trim().ToUpperInvariant()] = (v, it.Fonte);
        var tickersNoExterior = new AplicacaoExteriorRepository(_conn).Listar()
            .Select(a => a.Ticker?.Trim().ToUpperInvariant()).Where(t => !string.IsNullOrEmpty(t)).ToHashSet();

        int novas = 0, revisadas = 0, jaEstavam = 0;
        var semCotacao = new List<string>();
        var colidem = new List<string>();
        var convertidos = new List<string>();
        var semPtax = new List<string>();
        foreach (var simbolo in quero)
        {
            decimal valor;
            string? fonteDoPar;
            // The BRL pair wins whenever both pairs exist.
            if (porPar.TryGetValue(simbolo + "/BRL", out var emReais))
                (valor, fonteDoPar) = emReais;
            else if (porPar.TryGetValue(simbolo + "/USD", out var emDolar))
            {
                if (PtaxAte("USD", bloco.Data) is not { } ptax) { semPtax.Add(simbolo); continue; }
                (valor, fonteDoPar) = (Math.Round(emDolar.Valor * ptax, 8), emDolar.Fonte);
                convertidos.Add(simbolo);
            }
            else { semCotacao.Add(simbolo); continue; }

            // The collision test runs after the price lookup, so a colliding symbol with no price
            // is listed as without a quote, not as colliding.
            if (tickersNoExterior.Contains(simbolo)) { colidem.Add(simbolo); continue; }
            var chave = ChaveDeCotacao.Cripto(simbolo);
            var fonteTexto = string.IsNullOrWhiteSpace(fonteDoPar) ? "nuvem" : fonteDoPar;
            // The lookup uses the served day, so a new row is dated bloco.Data, which may be
            // earlier than dataIso. A changed value is revised in place and its note keeps the old
            // value; an equal one only counts as already there.
            var existente = _cotacoes.Existente(chave, bloco.Data, "snapshot");
            if (existente is null)
            {
                _cotacoes.Inserir(CotacaoLocal.Nova(chave, bloco.Data, valor, "snapshot", fonteTexto + " · " + bloco.Data, fonteTexto));
                novas++;
            }
            else if (existente.Valor != valor)
            {
                _cotacoes.RevisarSnapshot(existente.Id, valor,
                    $"{fonteTexto} · {bloco.Data} (revisada: era {existente.Valor.ToString(Inv)})", fonteTexto);
                revisadas++;
            }
            else jaEstavam++;
            // New, revised and unchanged symbols are all stamped; skipped symbols are not.
            _sinc.Carimbar(simbolo, bloco.Data, agoraIso);
        }
        // The series is stamped only when at least one symbol reached the write step.
        if (novas + revisadas + jaEstavam > 0) _sinc.Carimbar("SERIE_COTACAO_CRIPTO", bloco.Data, agoraIso);
        return new LeituraDeCripto(dataIso, bloco.Data, novas, revisadas, jaEstavam, semCotacao, null,
            colidem, convertidos, semPtax) { Expurgo = expurgo };
    }

    // The last PTAX (sale) of the currency stored up to the day.
    private decimal? PtaxAte(string moeda, string dataIso)
        => _cotacoes.UltimaAte(moeda, dataIso, JanelaDeRecuo)?.Valor;
}
