using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O acumulado de um índice diário (CDI ou SELIC) desde a data da aplicação: o fator do índice, o
/// fator à taxa contratada (o percentual do índice), a variação em % e até que dia havia taxa. Com
/// <see cref="Falta"/>, diz por que não deu para acumular.
/// </summary>
public sealed record AcumuladoDaTaxa(string Serie, decimal Fator, decimal FatorDoIndice, decimal Percentual,
    decimal VariacaoDoIndicePct, string UltimaData, int Dias, string? Falta = null);

/// <summary>
/// As taxas diárias do CDI e da SELIC (% ao dia), guardadas como cotação local com a referência da
/// série: a busca no serviço, o acumulado de uma aplicação e a SELIC de um mês para a mora do DARF.
/// </summary>
public sealed class TaxasDiariasService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string Provedor = "BCB";

    private readonly SqliteConnection _conn;
    private readonly CotacaoLocalRepository _cotacoes;

    public TaxasDiariasService(SqliteConnection conn)
    {
        _conn = conn;
        _cotacoes = new CotacaoLocalRepository(conn);
    }

    /// <summary>A série diária do indexador da aplicação: «CDI» para pós-fixado no CDI, «SELIC» para SELIC; nenhuma para os outros.</summary>
    public static string? SerieDo(string? indexador) => indexador switch
    {
        "pos_cdi" => "CDI",
        "selic" => "SELIC",
        _ => null,
    };

    /// <summary>A taxa contratada como fração do índice: «110» ou «110%» é 1,10; «1,1» também; vazio é 100%.</summary>
    public static decimal Percentual(string? taxaContratada)
    {
        var t = (taxaContratada ?? "").Replace("%", "").Trim();
        if (t.Length == 0) return 1m;
        // The screen stores the rate as typed in pt-BR («98,5»), so the comma is read as decimal first.
        if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var v)
            && !decimal.TryParse(t, NumberStyles.Number, Inv, out v)) return 1m;
        if (v <= 0) return 1m;
        return v > 5m ? v / 100m : v;
    }

    /// <summary>
    /// Busca no serviço as taxas do ano e grava o que é novo ou mudou; sem serviço ou sem conexão, a
    /// leitura diz por quê e o que está na base continua valendo.
    /// </summary>
    public async Task<LeituraDeTaxas> BuscarAsync(ITaxasDiariasFonte? fonte, string ano, string agoraIso, CancellationToken ct)
    {
        if (fonte is null)
            return new LeituraDeTaxas(ano, false, 0, 0, 0, "Sem o serviço de taxas configurado: as taxas que já estão na base continuam valendo.");
        BlocoTaxasDiarias bloco;
        try { bloco = await fonte.ObterAsync(ano, ct); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return new LeituraDeTaxas(ano, false, 0, 0, 0,
                $"Sem conexão com o serviço de taxas ({ex.GetType().Name}): as taxas de {ano} que já estão na base continuam valendo.");
        }
        if (bloco.Excedeu)
            return new LeituraDeTaxas(ano, true, 0, 0, 0, $"O bloco de {ano} passou do teto de {bloco.Teto} taxas e o servidor recusou o bloco inteiro.");
        int novas = 0, revisadas = 0, ja = 0;
        string? maisRecente = null;
        foreach (var item in bloco.Itens ?? Array.Empty<TaxaDiariaItem>())
        {
            var serie = item.Serie.Trim().ToUpperInvariant();
            if (serie is not ("CDI" or "SELIC") || !DataCalendario.EhValida(item.Data)
                || !decimal.TryParse(item.Valor, NumberStyles.Number, Inv, out var valor)) continue;
            var existente = _cotacoes.Existente(serie, item.Data, "snapshot");
            if (existente is null)
            {
                _cotacoes.Inserir(CotacaoLocal.Nova(serie, item.Data, valor, "snapshot", $"{item.Fonte} · {item.Data}", Provedor));
                novas++;
            }
            else if (existente.Valor != valor)
            {
                _cotacoes.RevisarSnapshot(existente.Id, valor, $"{item.Fonte} · {item.Data} (revisado: era {existente.Valor.ToString(Inv)})", Provedor);
                revisadas++;
            }
            else ja++;
            if (maisRecente is null || string.CompareOrdinal(item.Data, maisRecente) > 0) maisRecente = item.Data;
        }
        if (maisRecente is not null) new SincronizacaoService(_conn).Carimbar("SERIE_TAXAS_DIARIAS", maisRecente, agoraIso);
        return new LeituraDeTaxas(ano, false, novas, revisadas, ja, null);
    }

    private IReadOnlyList<(string Data, decimal Valor)> Taxas(string serie, string deIso, string ateIso) =>
        _conn.Query<(string Data, string Valor)>(
                "SELECT data, valor FROM cotacao_local WHERE ativo_ref=@serie AND data>=@de AND data<=@ate "
                + "ORDER BY data, CASE fonte WHEN 'manual' THEN 0 ELSE 1 END", new { serie, de = deIso, ate = ateIso })
            .GroupBy(x => x.Data).Select(g => (g.Key, decimal.Parse(g.First().Valor, NumberStyles.Number | NumberStyles.AllowExponent, Inv)))
            .ToList();

    /// <summary>
    /// O acumulado da série desde o dia seguinte à aplicação até hoje, dia a dia: o fator do índice
    /// (Π(1 + taxa)) e o fator à taxa contratada (Π(1 + taxa × percentual)). Sem nenhuma taxa no período,
    /// o acumulado diz o que falta.
    /// </summary>
    public AcumuladoDaTaxa? Acumulado(string? serie, string desdeIso, string hojeIso, decimal percentual)
    {
        if (serie is null || !DataCalendario.EhValida(desdeIso)) return null;
        var inicio = DateOnly.ParseExact(desdeIso, "yyyy-MM-dd", Inv).AddDays(1).ToString("yyyy-MM-dd", Inv);
        var taxas = Taxas(serie, inicio, hojeIso.Length >= 10 ? hojeIso[..10] : hojeIso);
        if (taxas.Count == 0)
            return new AcumuladoDaTaxa(serie, 1m, 1m, percentual, 0m, desdeIso, 0,
                $"sem taxa do {serie} desde {BRABELIX.Vocabulario.DataDoDominio.ParaTela(desdeIso)}: busque as taxas (Atualizar tudo, no Início)");
        decimal fator = 1m, fatorDoIndice = 1m;
        foreach (var (_, valor) in taxas)
        {
            var diaria = valor / 100m;
            fatorDoIndice *= 1m + diaria;
            fator *= 1m + diaria * percentual;
        }
        return new AcumuladoDaTaxa(serie, Math.Round(fator, 8), Math.Round(fatorDoIndice, 8), percentual,
            Math.Round((fatorDoIndice - 1m) * 100m, 4), taxas[^1].Data, taxas.Count);
    }

    public AcumuladoDaTaxa? Acumulado(string? serie, string desdeIso, DateOnly hoje, decimal percentual) =>
        Acumulado(serie, desdeIso, hoje.ToString("yyyy-MM-dd", Inv), percentual);

    /// <summary>
    /// A SELIC acumulada no mês, em % (as taxas diárias compostas); nula quando o mês não tem taxa na base.
    /// </summary>
    public decimal? SelicDoMes(int ano, int mes)
    {
        var taxas = Taxas("SELIC", $"{ano:D4}-{mes:D2}-01", $"{ano:D4}-{mes:D2}-31");
        if (taxas.Count == 0) return null;
        var fator = taxas.Aggregate(1m, (f, t) => f * (1m + t.Valor / 100m));
        return Math.Round((fator - 1m) * 100m, 4);
    }
}
