using System.Globalization;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// Completa a cotação de FIM DE MÊS que o rolo moeda a moeda não grava.
///
/// O gráfico de evolução do patrimônio lê, para cada mês, a última cotação na/antes do último dia do mês.
/// Ativo parado no meio do mês ficaria um mês inteiro sem cotação, e o gráfico cairia à linha de custo.
/// Esta classe lê o pregão de cada fim de mês que falta e grava o que veio.
/// </summary>
public static class FechamentosDoMes
{
    public const int MesesParaTras = 13;

    /// <summary>
    /// Último dia de cada um dos últimos 13 meses, como ISO <c>yyyy-MM-dd</c>, do mais velho ao mais novo.
    /// </summary>
    public static IReadOnlyList<string> CortesPassados(string hojeIso, int meses = MesesParaTras)
    {
        var hoje = DateOnly.ParseExact(hojeIso[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var inicio = new DateOnly(hoje.Year, hoje.Month, 1);
        var cortes = new List<string>();
        for (int i = meses; i >= 1; i--)
        {
            // With today 2025-03-14 and 13 months, the start is 2025-03-01, giving cuts from
            // 2024-02-29 up to 2025-02-28; the current month is never included.
            cortes.Add(inicio.AddMonths(-i + 1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        return cortes;
    }

    /// <summary>Os tickers em carteira que ainda não têm cotação NA data ou nos dias antes dela.</summary>
    public static IReadOnlyList<string> SemFechamento(SqliteConnection conn, string corteIso)
    {
        var cotacoes = new CotacaoLocalRepository(conn);
        return new CarteiraService(conn).TickersEmCarteira(corteIso)
            .Where(t => cotacoes.UltimaAte(t, corteIso, DiasDeFolga) is null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A janela de 7 dias para trás do corte. UMA CONSTANTE SÓ: o <c>SemFechamento</c> e o
    /// <c>PreencherAsync</c> usam esta.
    /// </summary>
    private const int DiasDeFolga = 7;

    /// <param name="agoraIso">
    /// A instância em que a leitura aconteceu — é o carimbo do mês inteiro. Injetada, para o teste ser
    /// determinístico.
    /// </param>
    public static async Task<LeituraDosFechamentos> PreencherAsync(
        SqliteConnection conn, ICotacaoB3Fonte fonte, string hojeIso, string agoraIso,
        int meses = MesesParaTras, CancellationToken ct = default)
    {
        var cotacoes = new CotacaoLocalRepository(conn);
        var sinc = new SincronizacaoService(conn);

        int pedidos = 0, gravadas = 0, recusadas = 0;
        var semPregao = new List<string>();

        foreach (var corte in CortesPassados(hojeIso, meses))
        {
            ct.ThrowIfCancellationRequested();
            // Recomputed per cut because holdings change over time and earlier cuts may have just
            // written rows.
            var faltam = new HashSet<string>(SemFechamento(conn, corte), StringComparer.OrdinalIgnoreCase);
            if (faltam.Count == 0)
            {
                continue;
            }
            pedidos++;

            // O ÚLTIMO PREGÃO DA JANELA — o mesmo critério do rolo moeda a moeda.
            var dia = DateOnly.ParseExact(corte, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            BlocoB3? bloco = null;
            // Tries the cut day and up to 7 days before it (8 requests at most); the first day
            // with items is the latest trading session.
            for (int d = 0; d <= DiasDeFolga; d++)
            {
                var b = await fonte.ObterAsync(dia.AddDays(-d).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ct);
                // A source over its limit ends the search for this month, and the month is
                // reported as having no session.
                if (b.Excedeu) { bloco = null; break; }
                if ((b.Itens?.Count ?? 0) > 0) { bloco = b; break; }
            }
            if (bloco is null)
            {
                // Keeps the yyyy-MM label, for example 2025-01, which Voz turns into 01/2025.
                semPregao.Add(corte[..7]);
                continue;
            }

            // Reread on each month because Carimbar below changes these stamps.
            var carimboDaSerie = sinc.Todas().ToDictionary(x => x.Serie, x => x.DataValor,
                StringComparer.OrdinalIgnoreCase);
            foreach (var item in bloco.Itens ?? Array.Empty<CotacaoB3Item>())
            {
                if (faltam.Contains(item.Ticker))
                {
                    // Only a plain decimal with an optional sign and a point is accepted;
                    // thousands separators or exponents count as refused.
                    if (!decimal.TryParse(item.Fechamento, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture, out var fim) || item.Fator <= 0)
                    {
                        recusadas++;
                        continue;
                    }
                    // The close is divided by the quote factor and rounded half away from zero;
                    // 1234.5 with factor 1000 gives 1.23.
                    var unit = decimal.Round(fim / item.Fator, 2, MidpointRounding.AwayFromZero);
                    var fonteTxt = string.IsNullOrWhiteSpace(item.Fonte) ? "B3" : item.Fonte;
                    try
                    {
                        // O grão é o DIA, não o mês: grava-se SÓ quando falta a linha daquela data.
                        if (cotacoes.Existente(item.Ticker, bloco.Data, Origem) is null)
                        {
                            cotacoes.Inserir(new CotacaoLocal(
                                0, item.Ticker, bloco.Data, unit, Origem,
                                fonteTxt + " · " + bloco.Data + " (fechamento do mês)", "", fonteTxt));
                            gravadas++;
                        }
                        // The ISO date compares by ordinal string order, so the stamp only moves
                        // forward, never back to an older month.
                        if (!carimboDaSerie.TryGetValue(item.Ticker, out var atual) || string.CompareOrdinal(atual, bloco.Data) < 0)
                        {
                            sinc.Carimbar(item.Ticker, bloco.Data, agoraIso);
                        }
                    }
                    catch (SqliteException)
                    {
                        // A database failure on one ticker is counted and the rest of the session
                        // still gets written.
                        recusadas++;
                    }
                }
            }
            bloco = null;
        }

        return new LeituraDosFechamentos(pedidos, gravadas, semPregao, recusadas);
    }

    /// <summary>
    /// <c>Origem</c> simples, a mesma das cotações que o <c>UltimaAte</c> do rolo moeda a moeda consome.
    /// </summary>
    private const string Origem = "snapshot";

    /// <summary>A voz da tela: a NOTA, quando houve mês a ler, e nada quando não houve.</summary>
    public static string Voz(LeituraDosFechamentos l) => l.MesesPedidos == 0
        ? ""
        : string.Join(" · ", new[]
        {
            l.Gravadas > 0
                ? Plural.De(l.Gravadas, "cotação de fim de mês entrou", "cotações de fim de mês entraram")
                  + " para a evolução do patrimônio"
                : "nenhuma cotação de fim de mês nova para a evolução do patrimônio",
        }.Concat(l.MesesSemPregao.Count > 0
            ? new[] { "sem pregão publicado no fim de " + string.Join(", ", l.MesesSemPregao.Select(m => m[5..] + "/" + m[..4])) }
            : Enumerable.Empty<string>()));
}

/// <summary>
/// O que a leitura dos fechamentos fez — <c>Recusadas</c> conta as cotações que não puderam ser lidas ou
/// gravadas. <c>MesesSemPregao</c> traz o rótulo <c>yyyy-MM</c> dos meses sem pregão na janela.
/// </summary>
public sealed record LeituraDosFechamentos(
    int MesesPedidos, int Gravadas, IReadOnlyList<string> MesesSemPregao, int Recusadas)
{
    /// <summary>Nada para ler — a nota não aparece.</summary>
    public static readonly LeituraDosFechamentos Nada = new(0, 0, Array.Empty<string>(), 0);
}
