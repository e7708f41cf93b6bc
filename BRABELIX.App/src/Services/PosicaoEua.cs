using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;
using AplicacaoExterior = BRABELIX.Data.Domain.AplicacaoExterior;

namespace BRABELIX.App.Services;

/// <summary>O resultado da leitura do bloco de fechamento dos Estados Unidos pedido ao servidor:
/// a data pedida, a data que o bloco trouxe, as contagens de cotações novas, revisadas e já
/// guardadas, os papéis sem cotação e, quando houver, o erro.</summary>
public sealed record LeituraDeEua(string DataPedida, string? DataUsada, bool Excedeu, int Teto,
                                  int Novas, int Revisadas, int JaEstavam,
                                  IReadOnlyList<string> SemCotacao, string? Erro)
{
    /// <summary>O que o bloco trouxe recuou além da data pedida (o pregão mais próximo que o servidor tinha)?</summary>
    public bool Recuou => DataUsada is not null && DataUsada != DataPedida;

    public string Voz
    {
        get
        {
            // The error text already holds the whole message; the counts are left out and only the
            // purge note is added.
            if (Erro is not null) return Erro + (string.IsNullOrEmpty(Expurgo) ? "" : " " + Expurgo);
            var quando = DataUsada is null ? DataDoDominio.ParaTela(DataPedida)
                       : Recuou ? DataDoDominio.ParaTela(DataUsada) + " (pedido " + DataDoDominio.ParaTela(DataPedida) + ": sem pregão naquele dia, usado o último fechamento anterior)"
                       : DataDoDominio.ParaTela(DataUsada);
            var s = $"Cotações dos EUA de {quando}: {Plural.De(Novas, "nova", "novas")}, {Plural.De(Revisadas, "revisada", "revisadas")}, {JaEstavam} já estava(m)";
            if (SemCotacao.Count > 0) s += " · sem cotação nesse bloco: " + string.Join(", ", SemCotacao);
            return s + "." + (string.IsNullOrEmpty(Expurgo) ? "" : " " + Expurgo);
        }
    }

    /// <summary>O expurgo da fonte aplicado nesta leitura — anunciado junto da contagem.</summary>
    public string? Expurgo { get; init; }
}

/// <summary>O que uma aplicação no Exterior vale num dia: a quantidade, a cotação do papel e o
/// dólar PTAX de venda que converte USD em R$.</summary>
public sealed record PosicaoEua(string Ticker, decimal Quantidade,
                                CotaEncontrada? Preco, CotaEncontrada? Ptax, string? Falta)
{
    /// <summary>
    /// Without a price the value is zero, not null; e.g. 3 × 187.455 = 562.365 rounds to 562.37.
    /// </summary>
    public decimal ValorUsd => Preco is null ? 0m : decimal.Round(Quantidade * Preco.Cota, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Both factors are multiplied before one rounding, so the real value does not carry the
    /// rounding of the dollar value; zero when either quote is missing.
    /// </summary>
    public decimal ValorBrl => Preco is null || Ptax is null ? 0m : decimal.Round(Quantidade * Preco.Cota * Ptax.Cota, 2, MidpointRounding.AwayFromZero);
}

/// <summary>Serviço da posição das aplicações no Exterior: busca o bloco de fechamento dos EUA
/// no servidor e o grava na base, e calcula o valor de uma aplicação pela última cotação do
/// ticker até a data-base e pela última PTAX até ela.</summary>
public sealed class PosicaoEuaService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Até este tanto de dias para trás o leitor procura onde voltar: fim de semana e
    /// feriado do exterior não têm pregão, e o bloco pedido pode cair num deles.</summary>
    public const int JanelaDeRecuo = 4;

    /// <summary>O provedor gravado na cotação quando o item do bloco não traz a sua fonte.</summary>
    private const string Provedor = "Yahoo";

    private readonly CotacaoLocalRepository _cotacoes;
    private readonly SincronizacaoService _sinc;
    private readonly SqliteConnection _conn;

    public PosicaoEuaService(SqliteConnection conn)
    {
        _conn = conn;
        _cotacoes = new CotacaoLocalRepository(conn);
        _sinc = new SincronizacaoService(conn);
    }

    private static bool Dia(string? iso, out DateOnly d)
        => DateOnly.TryParseExact(iso, "yyyy-MM-dd", Inv, DateTimeStyles.None, out d);

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>A cotação guardada mais próxima de <paramref name="dataIso"/>, andando para trás.</summary>
    private CotaEncontrada? UltimaAte(string refLocal, string dataIso)
    {
        // A base date not in yyyy-MM-dd form yields no price rather than an exception.
        if (!Dia(dataIso, out var alvo)) return null;
        // n runs from 0 to JanelaDeRecuo inclusive, so five days are tried: the base date and the
        // four before it.
        for (int n = 0; n <= JanelaDeRecuo; n++)
        {
            var iso = Iso(alvo.AddDays(-n));
            var c = _cotacoes.Oficial(refLocal, iso);
            // The found price keeps both the day it really belongs to and the requested date.
            if (c is not null) return new CotaEncontrada(c.Valor, CotaEncontrada.DataReal(c, iso), dataIso, c.Fonte, c.Provedor);
        }
        return null;
    }

    /// <summary>A última cotação guardada deste papel até a data-base.</summary>
    public CotaEncontrada? CotacaoAte(string refLocal, string dataIso) => UltimaAte(refLocal, dataIso);

    /// <summary>Lê o bloco de um dia da fonte e o grava: cota nova pelo dia real, revisão quando a fonte corrigiu.</summary>
    public async Task<LeituraDeEua> BuscarAsync(ICotacaoB3Fonte fonte, string dataIso,
        IReadOnlyCollection<string> tickers, string? agoraIso, CancellationToken ct = default)
    {
        agoraIso ??= DateTimeOffset.UtcNow.ToString("O");
        // Distinct after normalising, so duplicate or differently-cased tickers are fetched and
        // reported once.
        var quero = tickers.Select(t => t.Trim().ToUpperInvariant()).Distinct().ToList();
        BlocoB3 bloco;
        try
        {
            bloco = await fonte.ObterAsync(dataIso, ct);
            // An empty block that was not refused means no trading that day; step back one day at
            // a time, at most JanelaDeRecuo (4) days, e.g. a Sunday request tries Saturday,
            // Friday, Thursday, Wednesday.
            if (!bloco.Excedeu && (bloco.Itens?.Count ?? 0) == 0
                && Dia(dataIso, out var pedido))
            {
                // O dia pedido não teve pregão (fim de semana ou feriado): vale o pregão anterior
                // mais próximo, trazido inteiro.
                for (int n = 1; n <= JanelaDeRecuo; n++)
                {
                    var tentativa = await fonte.ObterAsync(Iso(pedido.AddDays(-n)), ct);
                    // A refused block ends the search too: stepping further back would hide that
                    // the server rejected the whole block.
                    if (tentativa.Excedeu) { bloco = tentativa; break; }
                    if ((tentativa.Itens?.Count ?? 0) != 0) { bloco = tentativa; break; }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while fetching, including cancellation, becomes an error result listing
            // every requested ticker as missing; nothing is written.
            return new LeituraDeEua(dataIso, null, false, 0, 0, 0, 0, quero,
                "Sem conexão com o servidor de cotações dos EUA (" + ex.GetType().Name + "). O que já está na base continua valendo.");
        }
        if (bloco.Excedeu)
        {
            return new LeituraDeEua(dataIso, bloco.Data, true, bloco.Teto, 0, 0, 0, quero,
                $"O bloco de {DataDoDominio.ParaTela(bloco.Data)} passou do teto de {bloco.Teto.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"))} ativos e o servidor recusou o bloco inteiro — não veio meio bloco.");
        }

        // The source purge is applied before any price is written, even when the block then turns
        // out empty.
        var expurgo = ExpurgoDeProvedor.Aplicar(_conn, bloco.Expurgos, dataIso);
        var itens = bloco.Itens ?? Array.Empty<CotacaoB3Item>();
        if (itens.Count == 0)
        {
            // Reaching here means the whole fallback window returned nothing, so no date was used.
            return new LeituraDeEua(dataIso, null, false, bloco.Teto, 0, 0, 0, quero,
                $"O servidor não tem cotação dos EUA para {DataDoDominio.ParaTela(dataIso)} nem nos {JanelaDeRecuo} dias anteriores — o robô ainda não colheu — o pedido de coleta vai junto desta busca e a cotação chega no ciclo seguinte. O que já está na base continua valendo.");
        }
        int novas = 0, revisadas = 0, naBase = 0;
        var achados = new HashSet<string>(StringComparer.Ordinal);
        foreach (var it in itens)
        {
            var ticker = it.Ticker.Trim().ToUpperInvariant();
            // Tickers are trimmed and upper-cased on both sides, so " aapl" requested matches
            // "AAPL" in the block; items not requested are ignored entirely.
            if (!quero.Contains(ticker)) continue;
            // Only positive closes in plain decimal form count; a zero, a negative, thousands
            // separators or an exponent skip the item, and the ticker then stays in the missing
            // list.
            if (!decimal.TryParse(it.Fechamento, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var valor) || valor <= 0m) continue;
            achados.Add(ticker);
            var local = ChaveDeCotacao.Eua(ticker);
            // The lookup uses bloco.Data, the date the block brought, not the requested date, so a
            // Saturday request after a fallback stores and compares Friday's price.
            var existente = _cotacoes.Existente(local, bloco.Data, "snapshot");
            var fonteTexto = string.IsNullOrWhiteSpace(it.Fonte) ? Provedor : it.Fonte;
            if (existente is null)
            {
                _cotacoes.Inserir(CotacaoLocal.Nova(local, bloco.Data, valor, "snapshot", fonteTexto + " · " + bloco.Data, fonteTexto)); novas++;
            }
            else if (existente.Valor != valor)
            {
                // A fonte corrigiu o dia: prevalece a que veio agora, e o valor anterior vira
                // rastro visível na descrição.
                _cotacoes.RevisarSnapshot(existente.Id, valor, $"{fonteTexto} · {bloco.Data} (revisada: era {existente.Valor.ToString(Inv)})", fonteTexto); revisadas++;
            }
            else naBase++;
            // Every found ticker is stamped with the block date, whether the price was new,
            // revised or already equal.
            _sinc.Carimbar(ticker, bloco.Data, agoraIso);
        }
        // The series stamp is written only when at least one requested ticker had a valid price in
        // this block.
        if (achados.Count > 0) _sinc.Carimbar("SERIE_COTACAO_EUA", bloco.Data, agoraIso);
        return new LeituraDeEua(dataIso, bloco.Data, false, bloco.Teto, novas, revisadas, naBase,
                                quero.Where(t => !achados.Contains(t)).ToList(), null) { Expurgo = expurgo };
    }

    /// <summary>A posição da aplicação no dia: a quantidade, a última cotação do ticker até a
    /// data-base e a última PTAX da moeda até ela. Sem quantidade válida, a posição volta sem
    /// cotações e com o aviso.</summary>
    public PosicaoEua? Posicao(AplicacaoExterior a, string dataIso)
    {
        if (string.IsNullOrWhiteSpace(a.Ticker)) return null;
        // A missing, signed or non-positive quantity gives a position with no quotes and a
        // warning, not null.
        if (!decimal.TryParse(a.Quantidade ?? "", NumberStyles.AllowDecimalPoint, Inv, out var qtd) || qtd <= 0m)
            return new PosicaoEua(a.Ticker, 0m, null, null, "quantidade não informada: defina a quantidade da aplicação");
        var preco = UltimaAte(ChaveDeCotacao.Eua(a.Ticker), dataIso);
        var ptax = a.Moeda == "USD" ? UltimaAte("USD", dataIso) : UltimaAte(a.Moeda, dataIso);
        string? falta = null;
        // Only the first lack is reported: a missing ticker price hides a missing PTAX.
        if (preco is null)
            falta = $"sem cotação de {a.Ticker} para {DataDoDominio.ParaTela(dataIso)} (nem nos {JanelaDeRecuo} dias anteriores): busque as cotações";
        else if (ptax is null)
            falta = $"sem PTAX de venda ({a.Moeda}) para {DataDoDominio.ParaTela(dataIso)} (nem nos {JanelaDeRecuo} dias anteriores): busque a PTAX";
        return new PosicaoEua(a.Ticker, qtd, preco, ptax, falta);
    }
}
