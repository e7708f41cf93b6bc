using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Services;

/// <summary>
/// Mapeamento de um resgate da aplicação: do quanto da conta corretora o
/// dinheiro livre sustenta. O que sobra, uma vez que o livre de dentro dela é
/// consumido, vem de uma <b>provisão</b> — o aporte destinado a metas.
///
/// <para>Calculada, não guardada: <see cref="Alocado"/> é o que está reservado
/// a metas sobre a <see cref="Base"/> da aplicação.</para>
/// </summary>
public sealed record LivreDaAplicacao(long AplicacaoId, decimal Base, decimal Alocado)
{
    /// <summary>
    /// O que a aplicação tem livre: a base menos o alocado. Zero ou menos
    /// significa que ela não sustenta nada fora das metas.
    /// </summary>
    public decimal Livre => Base - Alocado;
}

/// <summary>
/// O plano de um resgate depois do mapeamento.
///
/// <para>Calculado, não guardado: o livre da aplicação e as alocações
/// <paramref name="Metas"/> decidem quanto do valor sai das metas.</para>
/// </summary>
public sealed record PlanoDeResgate(
    long AplicacaoId,
    decimal Valor,
    decimal Livre,
    IReadOnlyList<(long MetaId, decimal Aportada)> Metas)
{
    /// <summary>
    /// O quanto o resgate atravessa alocações de metas: o que o livre não
    /// cobre do valor, limitado ao total aportado nas metas — o que já está
    /// livre fica intocado.
    /// </summary>
    public decimal PrecisaSairDeMetas => Math.Min(Metas.Sum(m => m.Aportada), Math.Min(Valor, Math.Max(0m, Valor - Livre)));

    /// <summary>O resgate cabe inteiro no livre da aplicação.</summary>
    public bool CabeNoLivre => Livre >= Valor;

    /// <summary>O resgate não cabe no livre e não há nada a tirar de metas.</summary>
    public bool NaoCabeENaoHaMeta => !CabeNoLivre && PrecisaSairDeMetas == 0m;
}
