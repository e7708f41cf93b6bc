namespace BRABELIX.App.ViewModels;

using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;

// O que aparece na tela de Cripto, já em moeda e já escrito.
//
// O motor devolve decimal e nome de campo, e a tela não calcula nem traduz. E é aqui, e
// não no XAML, que os números viram moeda em português.
//
// A ressalva de cada custódia aparece nomeada — a tela não a esconde.

/// <summary>Uma custódia da apuração, apresentada.</summary>
public sealed record LinhaCriptoVM(ApuracaoCriptoCustodia A)
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// An empty custody means the sale came without that information; any unlisted value is shown
    /// as received.
    /// </summary>
    public string Custodia => A.Custodia switch
    {
        "" => "não informada",
        "propria" => "carteira própria",
        _ => A.Custodia
    };

    /// <summary>
    /// Every custody other than "exterior", including an empty one, is shown under the national
    /// regime text.
    /// </summary>
    public string Regime => A.Custodia == "exterior"
        ? "exterior · 15% (Lei 14.754), sem isenção"
        : "nacional · isento até R$ 35.000 de alienações no mês";

    public string VolumeFmt => A.VolumeAlienacoes.ToString("N2", Br);
    public string CustoLotesFmt => A.CustoDosLotes.ToString("N2", Br);
    public string CustosVendaFmt => A.CustosDaVenda.ToString("N2", Br);
    public string GanhoFmt => A.Ganho.ToString("N2", Br);
    public string ImpostoFmt => A.Imposto.ToString("N2", Br);

    /// <summary>A ressalva, já nomeada pelo motor.</summary>
    public string Ressalva => A.Ressalva;
    public bool TemRessalva => A.TemRessalva;

    /// <summary>Nome para o leitor de tela.</summary>
    public string NomeAcessivel =>
        $"custódia {Custodia} · volume {VolumeFmt} · ganho {GanhoFmt} · imposto {ImpostoFmt}" +
        (TemRessalva ? " · " + Ressalva : "");

    /// <summary>
    /// Reads the custody's own Isento flag, not the per-person result used in LimiteTxt.
    /// </summary>
    public string SituacaoTxt => A.Isento ? "isento" : "tributável";

    /// <summary>Venda sem custódia: a operação veio sem a informação. O chamador continua
    /// mostrando.</summary>
    public bool NaoInformada => A.Custodia == "";
}

/// <summary>Um CPF do mês, apresentado: o que ele vendeu e o que se paga por ele.
///
/// A interpretação mora aqui, no vimo, e não na tela: «abaixo do mínimo» não é um número
/// que o motor devolve — é o motor devolver um número que precisa ser traduzido em frase.</summary>
public sealed record BlocoCriptoDoCpf(ApuracaoCriptoDoCpf B, Darf? DarfDoMes = null)
{
    /// <summary>
    /// A fixed pt-BR culture keeps the comma decimals whatever the machine's locale; for example
    /// 35000 becomes "35.000,00".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>O limite de isenção do nacional, como número.</summary>
    private const decimal LimiteDaIsencao = 35000m;

    /// <summary>
    /// Only the custody named "nacional" counts toward the monthly exemption limit; exterior and
    /// unnamed custodies never enter LimiteTxt.
    /// </summary>
    private ApuracaoCriptoCustodia? Nacional =>
        B.Apuracao.PorCustodia.FirstOrDefault(c => c.Custodia == "nacional");

    /// <summary>Nome e CPF de quem vendeu, ou a falta de dono.</summary>
    public string Titulo => B.Nome + " · " + B.CpfTxt;

    /// <summary>«Vendas na custódia nacional no mês: R$ X de R$ 35.000 — dentro do limite…»,
    /// ou a frase de que esta pessoa não vendeu nada nacional no mês.</summary>
    public string LimiteTxt
    {
        get
        {
            var nacional = Nacional;
            if (nacional == null)
                return "Sem venda na custódia nacional no mês.";

            // The volume is shown against the fixed 35,000 limit, but the within/above wording
            // follows the engine's Isento flag, not a comparison made here.
            return $"Vendas na custódia nacional no mês: {nacional.VolumeAlienacoes.ToString("N2", Br)} de {LimiteDaIsencao.ToString("N2", Br)}" +
                   (nacional.Resultado.Isento
                       ? " — dentro do limite desta pessoa: o ganho do mês é isento."
                       : " — acima do limite desta pessoa: o ganho do mês é tributável.");
        }
    }

    public string GanhoFmt => B.Apuracao.GanhoTotal.ToString("N2", Br);

    public string ImpostoFmt => B.Apuracao.ImpostoTotal.ToString("N2", Br);
    public string DarfFmt => B.Apuracao.ImpostoDarf4600.ToString("N2", Br);

    /// <summary>«DARF a recolher» (ou já pago) · «Isento» · «Abaixo de R$ 10: soma ao próximo
    /// DARF» · «Sem DARF no mês».
    ///
    /// O que decide aqui é o imposto do DARF 4600, na conta do motor.</summary>
    public string SituacaoTxt
    {
        get
        {
            // The DARF status wins only when the 4600 tax is positive and not below the minimum; a
            // payment found for the month replaces "DARF a recolher" with the text from
            // FichaDeApuracao.Pago.
            if (B.Apuracao.ImpostoDarf4600 > 0 && !FichaDeApuracao.AbaixoDoMinimo(B.Apuracao.ImpostoDarf4600))
                return FichaDeApuracao.Pago(DarfDoMes, B.Apuracao.ImpostoDarf4600) ?? "DARF a recolher";

            // "Isento" needs both a zero total tax and every custody exempt; zero tax with a
            // taxable custody falls through to the lines below.
            var semImposto = B.Apuracao.ImpostoTotal == 0 &&
                             B.Apuracao.PorCustodia.All(c => c.Resultado.Isento);

            if (semImposto) return "Isento";

            // Reached with a 4600 tax of zero or below the minimum; only the below-minimum case
            // carries over to the next DARF.
            return FichaDeApuracao.AbaixoDoMinimo(B.Apuracao.ImpostoDarf4600)
                ? "Abaixo de R$ 10: soma ao próximo DARF"
                : "Sem DARF no mês";
        }
    }

    /// <summary>«Ganho R$ X · imposto R$ Y · DARF R$ Z · situação» — a frase da linha.</summary>
    public string ResumoTxt => $"Ganho {GanhoFmt} · imposto apurado {ImpostoFmt} · DARF 4600 {DarfFmt} · {SituacaoTxt}";

    /// <summary>As ressalvas das custódias que tiveram alienação no mês, somadas. Vender sem
    /// dono nunca aparece como simples, e nunca é varrido para baixo do tapete.</summary>
    public string Ressalva
    {
        get
        {
            // A sale with no owner replaces every custody warning with this single sentence, so it
            // is never shown as an ordinary warning.
            if (B.SemDono)
                return "Sem dono, estas vendas não são de nenhum CPF: o custo médio é o da casa. Em Cripto, edite a operação e diga de quem é.";

            // Joins only the custodies that have a warning; with none the result is empty and
            // TemRessalva is false.
            return string.Join(" ", B.Apuracao.PorCustodia.Where(c => c.TemRessalva).Select(c => c.Ressalva));
        }
    }
    public bool TemRessalva => Ressalva.Length > 0;

    public string NomeAcessivel => $"{Titulo} · {LimiteTxt} · {ResumoTxt}";
}
