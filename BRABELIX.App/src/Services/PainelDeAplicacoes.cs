using System;
using System.Collections.Generic;
using System.Linq;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>
/// O que o Painel mostra da carteira e como, sem depender de Avalonia: dá para provar com um teste.
/// </summary>
public static class PainelDeAplicacoes
{
    /// <summary>
    /// Dates arrive as ISO strings; ordinal comparison against hojeIso only orders them correctly
    /// while both keep that format.
    /// </summary>
    private static string D(string iso) => DataDoDominio.ParaTela(iso);

    /// <summary>
    /// Deixa a liquidez explícita. O resgatável de hoje comparado ao líquido dita a liquidez, e só
    /// quando o líquido é positivo.
    /// </summary>
    public static SituacaoDeResgate LiquidezDe(
        string classe, string tipo, string? vencimento, string? carenciaAte,
        decimal? resgatavel, decimal liquido, string hojeIso)
    {
        // Título vencido tem o próprio vencimento como saída.
        if (classe == "rf" && vencimento is { Length: >= 10 } && string.CompareOrdinal(vencimento, hojeIso) <= 0)
        {
            // Checked first, so a matured fixed-income title ignores any lock-up, plan or ratio
            // rule below.
            return new SituacaoDeResgate(Liquidez.NoVencimento, $"venceu em {D(vencimento)}");
        }

        // Carência manda antes do "diária" e do "tesouro" que moram mais abaixo.
        if (!string.IsNullOrWhiteSpace(carenciaAte) && string.CompareOrdinal(carenciaAte, hojeIso) > 0)
        {
            return new SituacaoDeResgate(Liquidez.Carencia, $"carência até {D(carenciaAte)}");
        }

        // A previdência é sempre "conforme o plano".
        if (classe == "previdencia")
        {
            return new SituacaoDeResgate(Liquidez.ConformeOPlano, "conforme o plano");
        }

        // Para o Tesouro a liquidez é diária, sempre.
        if (tipo == "tesouro")
        {
            return new SituacaoDeResgate(Liquidez.Diaria, "diária");
        }

        // Only a read redeemable amount and a positive net value reach the ratio tests; otherwise
        // liquidity stays "não informada".
        if (resgatavel is { } r && liquido > 0)
        {
            // At or above 98% of the net value the position counts as daily; with net 1000, a
            // readable 980 or more is "diária".
            if (r >= liquido * 0.98m)
            {
                return new SituacaoDeResgate(Liquidez.Diaria, "diária");
            }
            // At or below 0.5% of net, nothing is really cashable today; with net 1000, that is 5
            // or less.
            if (r <= 0.005m * liquido)
            {
                if (string.IsNullOrWhiteSpace(vencimento))
                {
                    return new SituacaoDeResgate(Liquidez.NaoInformada, "não informada");
                }
                return new SituacaoDeResgate(Liquidez.NoVencimento, $"no vencimento ({D(vencimento)})");
            }
            // Anything between the two bands is a partial redemption, still counted as daily so
            // Totais adds the readable amount.
            return new SituacaoDeResgate(Liquidez.Diaria,
                $"parte hoje: {r.ToString("C2", _br)}");
        }

        return new SituacaoDeResgate(Liquidez.NaoInformada, "não informada");
    }

    private static readonly System.Globalization.CultureInfo _br = new("pt-BR");

    /// <summary>
    /// A Taxa e o Adicional vêm sem padrão de vírgula ("94,5", "2.55"): o número sai por
    /// InvariantCulture, e o que não der para ler volta nulo.
    /// </summary>
    internal static decimal? Num(string? s) =>
        decimal.TryParse((s ?? "").Replace(',', '.'),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var n)
        ? n : null;

    /// <summary>
    /// A taxa de um título, em português: "110% do CDI + 3,05% ao ano", uma prefixada
    /// "10,00% ao ano", um IPCA "IPCA + 8,50% ao ano".
    /// </summary>
    public static string TaxaTxt(string indexador, string? taxa, string? adicional)
    {
        static string P(decimal v) => v.ToString("0.##", _br) + "%";
        var t = Num(taxa);
        // An additional rate of zero or less, or one that cannot be read, adds no suffix.
        var extra = Num(adicional) is { } a && a > 0m ? " + " + a.ToString("0.00", _br) + "% ao ano" : "";
        return indexador switch
        {
            "pos_cdi" => (t is { } u ? $"{P(u)} do CDI{extra}" : $"CDI{extra}"),
            "selic" => (t is { } u ? $"{(u == 100m ? "SELIC" : P(u) + " da SELIC")}{extra}" : $"SELIC{extra}"),
            "ipca" => (t is { } u ? $"{(u == 100m ? "IPCA" : P(u) + " do IPCA")}{extra}" : $"IPCA{extra}"),
            "pre" => (t is { } u ? $"{u.ToString("0.00", _br)}% ao ano" : "prefixada"),
            _ => (t is { } u ? P(u) : "")
        };
    }

    /// <summary>
    /// Lines with "NaoInformada" add nothing to ResgatavelHoje and are counted in SemResgatavel
    /// instead.
    /// </summary>
    public static TotaisDeAplicacoes Totais(IReadOnlyCollection<LinhaDoPainel> linhas) =>
        new(linhas.Count,
            linhas.Sum(l => l.Aplicado),
            linhas.Sum(l => l.LiquidoHoje),
            linhas.Sum(l => l.IrPrevisto ?? 0m),
            // O resgatável é o líquido de hoje quando não houve leitura.
            linhas.Sum(l => l.Situacao.Tipo == Liquidez.Diaria ? (l.Resgatavel ?? l.LiquidoHoje) : 0m),
            linhas.Count(l => l.Situacao.Tipo == Liquidez.NaoInformada));

    /// <summary>
    /// O total de um trecho de linhas já agregado: a soma do líquido de hoje, para que o número da
    /// soma e o número do pedaço não dependam de quem chama.
    /// </summary>
    public static decimal Subtotal(IEnumerable<LinhaDoPainel> linhas) => linhas.Sum(l => l.LiquidoHoje);
}

public sealed record TotaisDeAplicacoes(int Quantas, decimal Aplicado, decimal LiquidoHoje,
    decimal IrPrevisto, decimal ResgatavelHoje, int SemResgatavel);
