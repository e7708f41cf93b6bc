using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>Um CPF cujo carnê do mês foi conferido: o apurado e a situação do seu DARF.</summary>
public sealed record BlocoCarneDoCpf(ApuracaoCarneDoCpf B, Darf? DarfDoMes = null)
{
    public string Titulo => B.Nome + " · " + B.CpfTxt;

    /// <summary>
    /// A positive tax at or above the minimum shows Pago's text, or "DARF a recolher" when Pago
    /// returns null. Only otherwise is the minimum checked again, so "Sem imposto no mês" covers
    /// what is neither.
    /// </summary>
    public string SituacaoTxt => B.Apuracao.Imposto > 0m && !FichaDeApuracao.AbaixoDoMinimo(B.Apuracao.Imposto)
        ? FichaDeApuracao.Pago(DarfDoMes, B.Apuracao.Imposto) ?? "DARF a recolher"
        : FichaDeApuracao.AbaixoDoMinimo(B.Apuracao.Imposto)
            ? "Abaixo de R$ 10: soma ao próximo DARF"
            : "Sem imposto no mês";

    public string ResumoTxt =>
        $"Rendimento {B.Apuracao.RendaBruta.ToString("N2", Br)} · base {B.Apuracao.BaseLiquida.ToString("N2", Br)} · "
        + $"imposto {B.Apuracao.Imposto.ToString("N2", Br)} · {SituacaoTxt}";

    /// <summary>A ressalva do escopo: o carnê não corrigiu e, no caso do que ficou sem dono, nem é de alguém.</summary>
    public string Ressalva => B.SemDono
        ? "Estes recebimentos entraram em conta sem dono e não são de nenhum CPF. "
            + "Dê dono à conta em Cadastros › Contas e apure de novo."
        : "Sem as deduções pessoais do mês (dependentes, pensão, INSS): vale o desconto "
            + "simplificado. Para informá-las, escolha a pessoa.";

    /// <summary>Tudo junto para o leitor de tela, na ordem em que o painel se lê.</summary>
    public string NomeAcessivel => Titulo + " · " + ResumoTxt;

    /// <summary>
    /// pt-BR makes "N2" print 1234.5 as "1.234,50", matching the R$ amounts in the panel text.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
}
