using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>
/// A tendência do gasto: a série mensal, o último mês fechado e a média dos meses fechados anteriores,
/// com a conclusão escrita por extenso (<c>Frase</c>) e o desdobramento mês a mês (<c>PorMes</c>).
/// </summary>
public sealed record TendenciaDoGasto(
    IReadOnlyList<PontoDaSerie> Pontos,
    string? Competencia,
    decimal? GastoDoMes,
    decimal? Media,
    int MesesNaMedia)
{
    /// <summary>
    /// Month names and numbers are formatted as pt-BR no matter what the machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>O desvio em relação à média, em inteiros de percentual. Sem média positiva ou sem gasto,
    /// nulo.</summary>
    public decimal? Percentual =>
        Media is > 0 && GastoDoMes is { } d ? Math.Round((d - Media.Value) / Media.Value * 100m, 0) : null;

    /// <summary>Se há uma conclusão para dar.</summary>
    public bool TemNumero => Frase != null;

    /// <summary>A conclusão do mês, por extenso.</summary>
    public string? Frase
    {
        get
        {
            // This branch always yields text, so Frase is never null and TemNumero is always true.
            if (GastoDoMes is not { } gasto || Competencia is null)
            {
                return "Ainda não há mês fechado com saídas nos últimos 12 meses.";
            }

            var mes = Mes(Competencia);
            // Only the first letter is capitalised, because pt-BR month names come out in lower
            // case. Mes returns the raw key when parsing fails, and an empty key would make mes[0]
            // throw.
            var atual = $"{char.ToUpper(mes[0], Br)}{mes[1..]}: {Graficos.Moeda(gasto)}";
            if (Media is not { } media)
            {
                return $"{atual} (o primeiro mês com saídas; ainda não há média para comparar).";
            }

            // With a single earlier month, the text names the previous month instead of counting
            // "1 meses".
            var referencia = MesesNaMedia == 1 ? "do mês anterior" : $"de {MesesNaMedia} meses";
            // A deviation that rounds to 0% is worded as "na média" rather than as "0% acima".
            return Percentual is not { } p || p == 0
                ? $"{atual}, na média {referencia} ({Graficos.Moeda(media)})."
                : $"{atual}, {Math.Abs(p).ToString("0", Br)}% {(p > 0 ? "acima" : "abaixo")} da média {referencia} " +
                  $"({Graficos.Moeda(media)}).";
        }
    }

    /// <summary>Um mês por linha, do mais novo ao mais antigo, cada um com o seu gasto ("sem lançamento"
    /// no que falta à base) e — o do mês corrente — a marca de que o número ainda cresce.</summary>
    public string PorMes => string.Join(
        Environment.NewLine,
        Pontos.Reverse().Select(p =>
        {
            // A month with no closed data shows as "sem lançamento" rather than zero, so a gap is
            // not read as no spending.
            var dado = p.Valor is { } v ? Graficos.Moeda(v) : "sem lançamento";
            return $"{Mes(p.Rotulo)}{(p.Parcial ? " (até hoje)" : "")}: {dado}";
        }));

    /// <summary><c>2025-03</c> → <c>"março de 2025"</c>.</summary>
    private static string Mes(string competencia) =>
        DateTime.TryParseExact(competencia, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.None, out var primeiro)
            ? primeiro.ToString("MMMM 'de' yyyy", Br)
            : competencia;

    /// <summary>
    /// A tendência do gasto: os pontos mensais mais a leitura sobre os meses fechados.
    /// </summary>
    /// <remarks>
    /// O mês corrente entra na série como parcial e sai da conta: o último mês fechado é o anterior a ele,
    /// e a média é a dos meses fechados antes deste. Meses sem dado ou só de abertura ficam sem valor e
    /// fora da conta.
    /// </remarks>
    public static TendenciaDoGasto De(IReadOnlyList<MesDoFluxo> fluxo, string hojeIso)
    {
        // Only the "yyyy-MM" prefix of today's ISO date is kept, e.g. "2025-03-14" gives
        // "2025-03". A shorter input leaves the current month empty, so no point is marked
        // partial.
        var corrente = hojeIso.Length >= 7 ? hojeIso[..7] : "";
        bool fechado(MesDoFluxo m) => m.TemDado && !m.SoAbertura;
        var pontos = fluxo.Select(m => new PontoDaSerie(
            m.Competencia, fechado(m) ? m.Despesa : null, m.Competencia == corrente)).ToList();

        // The ordinal comparison works because "yyyy-MM" keys sort as text in date order. It keeps
        // only closed months before the current one, so the open month never enters the average.
        // This assumes the flow is already in ascending order.
        var meses = fluxo.Where(m => fechado(m) && string.CompareOrdinal(m.Competencia, corrente) < 0).ToList();
        if (meses.Count == 0)
        {
            // With no closed month the points still go out for the chart, and Frase falls back to
            // its "no closed month" text.
            return new TendenciaDoGasto(pontos, null, null, null, 0);
        }

        var ultimo = meses[^1];
        var anteriores = meses.Take(meses.Count - 1).ToList();
        // The average covers every closed month before the last one. It is rounded to cents, e.g.
        // 1000, 1200 and 1100 give 1100.00. With a single closed month there is nothing to
        // compare, so it stays null.
        decimal? media = anteriores.Count > 0 ? Math.Round(anteriores.Sum(m => m.Despesa) / anteriores.Count, 2) : null;
        return new TendenciaDoGasto(pontos, ultimo.Competencia, ultimo.Despesa, media, anteriores.Count);
    }
}

/// <summary>
/// Os preços dos títulos do Tesouro Direto de uma data, como a nuvem os entrega.
/// </summary>
public sealed record BlocoTesouro(
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("excedeu")] bool Excedeu,
    [property: JsonPropertyName("teto")] int Teto,
    [property: JsonPropertyName("itens")] IReadOnlyList<TesouroItem> Itens);

/// <summary>Um título do dia: nome, vencimento, preços unitários e taxas, como vieram.</summary>
public sealed record TesouroItem(
    [property: JsonPropertyName("titulo")] string Titulo,
    [property: JsonPropertyName("vencimento")] string Vencimento,
    [property: JsonPropertyName("puCompra")] string PuCompra,
    [property: JsonPropertyName("puVenda")] string PuVenda,
    [property: JsonPropertyName("puBase")] string PuBase,
    [property: JsonPropertyName("taxaCompra")] string TaxaCompra,
    [property: JsonPropertyName("taxaVenda")] string TaxaVenda);

/// <summary>
/// A identidade de um título do Tesouro (nome e vencimento) e as referências de compra e de venda que a
/// carregam ("TD|Título|Vencimento|compra" e "TD|Título|Vencimento|venda").
/// </summary>
public sealed record ChaveDeTitulo(string Titulo, string Vencimento)
{
    /// <summary>O nome do título seguido do vencimento, como a tela o mostra.</summary>
    public string Rotulo => Titulo + " " + DataDoDominio.ParaTela(Vencimento);

    /// <summary>A referência do preço de compra do título.</summary>
    public string RefCompra => $"TD|{Titulo}|{Vencimento}|compra";

    /// <summary>
    /// This is the sale-price reference, the counterpart of RefCompra.
    /// </summary>
    public string RefVenda => $"TD|{Titulo}|{Vencimento}|venda";

    /// <summary>A volta da referência para o título; <c>null</c> quando a referência é de outra coisa.</summary>
    public static ChaveDeTitulo? DeRef(string r)
    {
        var p = r.Split('|');
        // Only a reference with exactly four parts and a "TD" prefix maps back. A title or
        // maturity that contains '|' will not round-trip.
        return p.Length == 4 && p[0] == "TD" ? new ChaveDeTitulo(p[1], p[2]) : null;
    }
}
