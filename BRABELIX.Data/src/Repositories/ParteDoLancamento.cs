using System;
using System.Collections.Generic;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Uma parte gravada de um lançamento.
///
/// <para><see cref="ParaQuemId"/>: a quem a parte se destina, opcional e independente da Categoria.</para>
/// </summary>
public sealed record ParteDoLancamento(
    long Id,
    long LancamentoId,
    long Ordem,
    decimal Valor,
    long CategoriaId,
    string? Tag,
    long? ParaQuemId = null);

/// <summary>
/// Uma parte ainda não gravada.
///
/// <para>SEM Id e SEM Ordem: a ordem é a da lista, e quem atribui é o que grava.</para>
/// </summary>
/// <param name="ParaQuemId">A quem a parte se destina. Sem destino, vai null.</param>
public sealed record ParteNova(
    decimal Valor,
    long CategoriaId,
    string? Tag = null,
    long? ParaQuemId = null);

/// <summary>
/// Quanto do total das partes já foi atribuído, e em que sentido passou ou faltou.
/// Dinheiro não aproxima: bate ou não bate.
/// </summary>
public sealed record ContaDasPartes(decimal Total, decimal Distribuido)
{
    /// <summary>O que falta para fechar.</summary>
    public decimal Falta => Distribuido < Total ? Total - Distribuido : 0m;

    /// <summary>O que passou do total.</summary>
    public decimal Passou => Distribuido > Total ? Distribuido - Total : 0m;

    /// <summary>
    /// Exact decimal equality, with no tolerance. One cent off does not close.
    /// </summary>
    public bool Fecha => Distribuido == Total;

    /// <summary>As partes somadas sobre o total: o que bateu, o que falta, se fechou.</summary>
    public static ContaDasPartes De(decimal valorDoLancamento, IEnumerable<string?> digitados)
    {
        // With no entries, or none readable, Distribuido is 0, and it closes only if the total is
        // zero.
        var distribuido = 0m;
        foreach (var d in digitados)
        {
            var lido = DinheiroDigitado.Ler(d, permiteNegativo: true);
            // Entries that fail to read count as zero. Signs are dropped.
            if (lido.EhOk) distribuido += Math.Abs(lido.Valor);
        }
        // The total is absolute too, so a -100 entry split as "60" and "40" gives Distribuido 100
        // and closes.
        return new ContaDasPartes(Math.Abs(valorDoLancamento), distribuido);
    }
}
