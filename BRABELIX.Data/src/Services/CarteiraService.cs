using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>A CARTEIRA: os papéis com posição no corte (de uma pessoa ou a soma de todos).
/// Cada papel vem com a COTAÇÃO mais recente disponível e, contra ela, a valorização a
/// mercado e o lucro/prejuízo.</summary>
public sealed class CarteiraService
{
    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;
    private readonly AtivoRepository _ativos;
    private readonly PosicaoService _posicao;
    private readonly CotacaoLocalRepository _cotacoes;

    /// <summary>Janela usada na busca da última cotação até a data de cotação, quando não há
    /// fechamento oficial.</summary>
    public const int JanelaDaCotacaoHistorica = 7;

    public CarteiraService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        _conn = conn; _timing = timing ?? new TimedExecutor();
        _ativos = new AtivoRepository(conn, _timing); _posicao = new PosicaoService(conn, _timing); _cotacoes = new CotacaoLocalRepository(conn, _timing);
    }

    /// <summary>Os papéis com posição no corte (pessoa informada, ou a soma de todos), cada um com a última cotação e
    /// a valorização/L-P calculada em relação a ela.</summary>
    public IReadOnlyList<LinhaCarteira> Carteira(string corteIso, string dataCotacao, long? pessoaId = null) =>
        _timing.Run("Carteira", () =>
        {
            var linhas = new List<LinhaCarteira>();
            // A data mais recente de cada série sincronizada:
            var carimboSerieMaisRecente = new SincronizacaoService(_conn)
                .Todas()
                .GroupBy(s => s.Serie, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Max(s => s.DataValor), StringComparer.OrdinalIgnoreCase);

            foreach (var a in _ativos.Listar())
            {
                Posicao p;
                try
                {
                    p = pessoaId is null ? _posicao.PosicaoDeTodos(a.Id, corteIso) : _posicao.Posicao(a.Id, corteIso, pessoaId);
                }
                catch (PosicaoInsuficienteException)
                {
                    // A holding whose sales exceed purchases stays in the list with a zero
                    // position, no price and a warning message, so it is flagged rather than
                    // hidden.
                    linhas.Add(new LinhaCarteira(a, new Posicao(a.Id, 0m, 0m, 0m), null, null, null,
                        "posição inconsistente — vendas superam a posição (revise as operações)"));
                    continue;
                }
                // Zero or negative holdings are left out of the portfolio.
                if (p.Quantidade <= 0m) continue;
                // The series lookup ignores case, so a series is matched to a ticker regardless of
                // letter case. The fallbacks below compare dates by ordinal string order. When the
                // series' latest date equals the quote date, neither fallback runs, because the
                // first lookup already asked for that date.
                bool serieEstendida = carimboSerieMaisRecente.TryGetValue(a.Ticker, out var maisRecenteInformada);
                // A — cotação oficial para a data de cotação:
                var cotacao = _cotacoes.Oficial(a.Ticker, dataCotacao)
                    // B — fechamento oficial da data mais recente da série, quando ela é anterior à data de cotação:
                    ?? (serieEstendida && string.CompareOrdinal(maisRecenteInformada, dataCotacao) < 0 ? _cotacoes.Oficial(a.Ticker, maisRecenteInformada) : null)
                    // C — última cotação até a data de cotação, dentro da janela, quando a série vai além dela:
                    ?? (serieEstendida && string.CompareOrdinal(dataCotacao, maisRecenteInformada) < 0 ? _cotacoes.UltimaAte(a.Ticker, dataCotacao, JanelaDaCotacaoHistorica) : null);
                // O valor de mercado — quantidade × cotação — e, contra ele, o LUCRO OU PREJUÍZO:
                decimal? valorizacaoMercado = cotacao is null ? null : p.Quantidade * cotacao.Valor; 
                // Lifted decimal arithmetic: with no price, the market value is null and so is the
                // profit or loss. For example, 100 × 12.50 − 1,000 gives 250.
                decimal? lucroPrejuizo = valorizacaoMercado - p.CustoTotal;
                linhas.Add(new LinhaCarteira(a, p, cotacao, valorizacaoMercado, lucroPrejuizo, null));
            }
            return (IReadOnlyList<LinhaCarteira>)linhas;
        });

    /// <summary>Tickers dos papéis com posição no corte.</summary>
    public IReadOnlyList<string> TickersEmCarteira(string corteIso) =>
        _timing.Run("Carteira.Tickers", () =>
        {
            var tickers = new List<string>();
            foreach (var a in _ativos.Listar())
            {
                // Holdings whose sales exceed purchases are left out silently here, unlike in
                // Carteira.
                try { if (_posicao.Posicao(a.Id, corteIso).Quantidade > 0m) tickers.Add(a.Ticker); }
                catch (PosicaoInsuficienteException) { }
            }
            return (IReadOnlyList<string>)tickers;
        });
}
