using System.Collections.Generic;
using System.Linq;

namespace BRABELIX.App.Services;

/// <summary>
/// One fund whose stored come-cotas value differs from the computed one, or has no stored value at
/// all.
/// </summary>
public sealed record DivergenciaDeComeCotas(
    long AplicacaoId, string Fundo, decimal? ValorGravado, decimal ValorApurado, string DataFato)
{
    /// <summary>
    /// Null when ValorGravado is null (lifted decimal arithmetic), so a fund with no stored value
    /// shows no difference rather than the whole computed amount; e.g. 120.50 computed minus 100.00
    /// stored gives 20.50.
    /// </summary>
    public decimal? Diferenca => ValorApurado - ValorGravado;
}

/// <summary>
/// Gravados counts the rows written; divergences are reported alongside them, not instead of them.
/// </summary>
public sealed record ResultadoDoRegistro(
    int Gravados,
    IReadOnlyList<DivergenciaDeComeCotas> Divergentes)
{
    /// <summary>
    /// Any divergent fund counts, even if only one of them differs; an empty list means every
    /// recorded value matched.
    /// </summary>
    public bool TemDivergencia => Divergentes.Count > 0;
}

/// <summary>
/// O semestre fechado — o que a coleta produziu, pronto para ser lançado na carteira e para os dois
/// extratos em PDF (interno e Ifix).
///
/// É um recorte: a data-base do fecho (30/11 ou 31/05) e a quebra por status do Advisor. Só os fundos
/// *Criado* entram em <see cref="Fundos"/>; os parados viram <see cref="SemPrazoComRendimento"/> e os
/// *AgFinalizacao* ficam fora lá embaixo.
/// </summary>
public sealed record ApuracaoSemestral(
    int Ano,
    int Semestre,
    IReadOnlyList<ComeCotasDoFundo> Fundos)
{
    /// <summary>
    /// Defaults to an empty array so consumers can enumerate without a null check when the init is
    /// skipped.
    /// </summary>
    public IReadOnlyList<string> SemPrazoComRendimento { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Bolso 7: fundo que rendeu no semestre mas ficou sem cota na carteira — Advisor novo, carteira
    /// antiga zerada (<c>CarteiraConsolidada.CotaPatrimonial</c> nula) ou SUBS / fusão não modelada.
    /// O Advisor rateou o come-cotas mesmo assim: o imposto aparece no informe, mas não no lançamento.
    /// A lista cita os fundos à parte para que não se percam silenciosamente.
    /// </summary>
    public IReadOnlyList<string> SemCota { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Empty by default, like the other lists, so a result built without confrontations still
    /// enumerates safely.
    /// </summary>
    public IReadOnlyList<ConfrontoDoInforme> Confrontos { get; init; } = System.Array.Empty<ConfrontoDoInforme>();

    /// <summary>
    /// Fundos 100 % em ações (renda variável). A alíquota usada para eles neste semestre — 15 % ou
    /// 20 % — não foi confrontada em lugar nenhum: o informe do Advisor não é público, só chega ao
    /// investidor pelo site. A ausência deles em um XLSX antigo não significa que não existem.
    /// </summary>
    public IReadOnlyList<string> FundosDeAcoes { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Carteira zerada, ou semestre sem <c>Nome</c> na aplicação — onde não existe nada a casar.
    /// Sem esta guarda, <c>Sum</c> sobre uma coleção vazia dava zero "em conformidade", e a tarja
    /// verde dizia que tudo batia.
    /// </summary>
    public bool SemFundos => Fundos.Count == 0;

    /// <summary>Soma do imposto dos fundos em <see cref="Fundos"/>.</summary>
    public decimal ImpostoTotal => Fundos.Sum(f => f.Imposto);

    /// <summary>Mês do fato gerador, no formato que o motor grava em <c>CalculoComeCotas.MesDoFato</c>.</summary>
    public string MesDoFato => Semestre == 1 ? "05" : "11";

    /// <summary>Data do fato gerador do semestre, no formato que o motor grava em <c>CalculoComeCotas.DataFato</c>.</summary>
    public string DataDoFato => Semestre == 1 ? $"{Ano:D4}-05-31" : $"{Ano:D4}-11-30";

    /// <summary>Fato gerador do semestre anterior — o Advisor desconta o que já pagou do novo.</summary>
    public string DataDoFatoAnterior => Semestre == 1 ? $"{Ano - 1:D4}-11-30" : $"{Ano:D4}-05-31";
}
