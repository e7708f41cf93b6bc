using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>Bloco «da def.»: as vendas de ações <b>em operação comum</b> do CPF, o limite de R$ 20.000 DELE, o
/// resultado DELE e o DARF DELE (v28.1.12).</summary>
public sealed record BlocoRvDoCpf(ApuracaoRvDoCpf B, Darf? DarfDoMes = null)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    private static string N(decimal v) => v.ToString("N2", Br);

    private const decimal LimiteDaIsencao = 20000m;

    public string Titulo => $"{B.Nome} · {B.CpfTxt}";

    /// <summary>
    /// Without an Apuracao this is empty rather than null.
    /// </summary>
    private IEnumerable<BaldeRv> Acoes => B.Apuracao?.Baldes.Where(FichaDeApuracao.EhAcaoEmOperacaoComum) ?? Enumerable.Empty<BaldeRv>();

    /// <summary>Quanto DESTA pessoa, no mês, em vendas de ações em operação comum. Outro CPF, outro balde, outro DARF.</summary>
    public string LimiteTxt
    {
        get
        {
            var m = B.Apuracao;
            if (m is null) return "";
            // The R$ 20,000 figure is shown for reference only; whether the month is exempt comes
            // from the buckets' own Isento flag, so the text follows that flag, not a comparison
            // with LimiteDaIsencao.
            return Acoes.Any()
                ? $"Vendas de ações no mês: {N(m.VendasDeAcoesEmOperacaoComum)} de {N(LimiteDaIsencao)}" +
                  (Acoes.Any(b => b.Resultado.Isento)
                      ? " — dentro do limite desta pessoa: o lucro das ações no mês é isento."
                      : " — acima do limite desta pessoa: o lucro das ações no mês é tributável.")
                : "Sem venda de ações em operação comum no mês.";
        }
    }

    public string SituacaoTxt
    {
        get
        {
            var m = B.Apuracao;
            if (m is null) return "";
            if (m.SemOperacoes) return "Sem venda no mês";
            // The order matters: a payable DARF is checked before the below-minimum case, and Pago
            // may return null, falling back to "DARF a recolher".
            if (m.DarfDevido > 0 && !FichaDeApuracao.AbaixoDoMinimo(m.DarfDevido)) return FichaDeApuracao.Pago(DarfDoMes, m.DarfDevido) ?? "DARF a recolher";
            // Only a positive amount below the minimum rolls over; zero falls through to the loss
            // and exemption checks.
            if (FichaDeApuracao.AbaixoDoMinimo(m.DarfDevido) && m.DarfDevido > 0) return "Abaixo de R$ 10: soma ao próximo DARF";
            if (m.ResultadoMes < 0) return "Prejuízo a compensar";
            var rvs = m.Baldes.Where(x => x.Cenario.Resultado > 0).ToList();
            // "Isento" needs at least one bucket with a positive result; with none, the status
            // falls to the last line.
            if (rvs is { Count: > 0 } && rvs.All(x => x.Resultado.Isento)) return "Isento";
            return m.Imposto == 0 ? "Sem imposto no mês" : "Sem DARF no mês";
        }
    }

    /// <summary>
    /// With no Apuracao the block stands for trades without an owner, so the summary counts them
    /// instead of showing figures.
    /// </summary>
    public string ResumoTxt => B.Apuracao is { } m
        ? $"Resultado {N(m.ResultadoMes)} · imposto {N(m.Imposto)} · DARF 6015 {N(m.DarfDevido)} · {SituacaoTxt}"
        : $"{Plural.De(B.OperacoesSemDono, "operação", "operações")} no mês sem dono: " + (B.OperacoesSemDono == 1 ? "não entra" : "não entram") + " em CPF nenhum nem no DARF de ninguém.";

    /// <summary>A ressalva de cada bloco — o prejuízo e o IRRF a compensar são DESTE CPF.</summary>
    public string Ressalva => B.SemDono
        ? "Diga em Operações a corretora (a conta com dono) de cada uma e apure de novo."
        : "Com o prejuízo e o IRRF a compensar que vêm dos meses anteriores desta pessoa.";

    /// <summary>O que um leitor de tela fala por bloco: quem é, o limite de R$ 20.000 DELE, o resultado, o imposto e o DARF.</summary>
    public string NomeAcessivel => $"{Titulo} · {LimiteTxt} · {ResumoTxt}";
}
