namespace BRABELIX.App.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using BRABELIX.Data;

/// <summary>
/// Um bem da árvore de bens, com a descrição completa, o nome curto e o grupo do cadastro.
/// </summary>
public sealed record BemNaArvore(
    long Id,
    string Descricao,
    long? PessoaId,
    decimal CustoBrl,
    string? NomeCurto = null,
    string? Grupo = null)
{
    /// <summary>
    /// Rótulo abreviado do bem na árvore: o nome curto quando existe; sem ele, o recorte é
    /// feito a partir da descrição e do grupo.
    /// </summary>
    public string NomeNaArvore => NomeCurtoDoBem.ParaALateral(Descricao, NomeCurto, Grupo);

    public string RotuloComSaldo =>
        $"{NomeNaArvore} — {CustoBrl.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}";

    /// <summary>Valor em reais na lateral da árvore.</summary>
    public string ValorNaArvore => CustoBrl.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
}

/// <summary>
/// Uma aplicação de investimento na árvore de bens, opcionalmente reunida numa caixinha.
/// </summary>
public sealed record AplicacaoNaArvore(
    long Id,
    string Nome,
    long? PessoaId,
    decimal ValorBrl,
    long? ContaId = null,
    string? Instituicao = null,
    bool LigadaAoOf = false,
    string? Caixinha = null)
{
    public string RotuloComSaldo =>
        $"{Nome} — {ValorBrl.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}";

    public string ValorNaArvore => ValorBrl.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Agrupa as aplicações por caixinha (sem distinguir maiúsculas), em ordem alfabética e com o
    /// total de cada grupo; as aplicações sem caixinha vêm depois, cada uma sozinha.
    /// </summary>
    public static IReadOnlyList<(string? Caixinha, IReadOnlyList<AplicacaoNaArvore> Aplicacoes, decimal Total)> PorCaixinha(
        IEnumerable<AplicacaoNaArvore> aplicacoes)
    {
        // The input is materialized once because it is enumerated twice below; a lazy source would
        // otherwise run twice and could yield different items.
        var lista = aplicacoes.ToList();
        // Names differing only in case fall into one group under the current culture, and the key
        // kept is the spelling of the first application in that group.
        var agrupadas = lista
            .Where(a => a.Caixinha is not null)
            .GroupBy(a => a.Caixinha!, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => ((string?)g.Key, (IReadOnlyList<AplicacaoNaArvore>)g.ToList(), g.Sum(a => a.ValorBrl)));
        // Applications without a caixinha each become a group of one with a null key, so the
        // caller can tell them apart from real groups; an empty string still counts as a caixinha.
        var soltas = lista
            .Where(a => a.Caixinha is null)
            .Select(a => ((string?)null, (IReadOnlyList<AplicacaoNaArvore>)new[] { a }, a.ValorBrl));
        // Named groups always come before the loose ones; an empty input gives an empty list.
        return agrupadas.Concat(soltas).ToList();
    }
}

/// <summary>
/// Um papel de renda variável na árvore de bens, com quantidade, valor em reais e a classe
/// decidida pelo tipo do papel.
/// </summary>
public sealed record PapelDoExteriorNaArvore(
    long AplicacaoId,
    string Ticker,
    decimal Quantidade,
    decimal? ValorBrl,
    long? PessoaId,
    string Instituicao,
    string? Falta = null,
    string? Tipo = null)
{
    /// <summary>Classe do papel na árvore, decidida pelo tipo.</summary>
    public string Classe => ClassesDaRendaVariavel.DoExterior(Tipo);

    /// <summary>
    /// Shows up to eight decimals and drops trailing zeros, so fractional quantities such as 0.5
    /// appear as "0,5" and 1000 as "1.000".
    /// </summary>
    public string QuantidadeFmt => Quantidade.ToString("#,##0.########", Br);

    /// <summary>
    /// A missing value is shown as text instead of zero, so the node does not suggest a real
    /// balance of R$ 0,00.
    /// </summary>
    public string ValorNaArvore => ValorBrl is { } v ? v.ToString("N2", Br) : "sem valor";

    /// <summary>Ticker seguido da quantidade em unidades (ex.: "BOVA11 · 5 unidades").</summary>
    public string NomeNaArvore => $"{Ticker} · {QuantidadeFmt} {(Quantidade == 1 ? "unidade" : "unidades")}";

    public string RotuloComSaldo => $"{NomeNaArvore} — {ValorNaArvore}";

    /// <summary>Dica do nó: de onde sai o valor, ou por que o papel ficou fora do total.</summary>
    public string Dica => Falta is null
        ? "Valor de mercado em reais na data (quantidade × cotação × PTAX de venda), o mesmo do Início. Clique para abrir Investimentos › Carteira consolidada."
        : $"Fora do total: {Falta}. Clique para abrir Investimentos › Carteira consolidada.";

    /// <summary>
    /// Declared after the members that use it, which is fine because static fields are set before
    /// any instance member runs.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br =
        new System.Globalization.CultureInfo("pt-BR");
}
