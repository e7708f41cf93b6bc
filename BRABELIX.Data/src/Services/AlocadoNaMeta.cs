using System.Collections.Generic;

namespace BRABELIX.Data.Services;

/// <summary>
/// Uma aplicacao = uma linha. Ou um ATIVO (com tipo, ativo e cotacao) ou um
/// SALDO de meta/caixinha/gastar-depois (sem ativo).
/// </summary>
public sealed partial record AlocadoNaAplicacao(
    long AplicacaoId,
    string Nome,
    string Caixinha,
    bool EhParteSemDetalhe,
    decimal Valor,
    string UltimaAlocacao)
{
    /// <summary>
    /// Null means no percentage is shown.
    /// </summary>
    public decimal? Percentual { get; init; }

    public long? GrupoId { get; init; }

    /// <summary>
    /// A non-null value is what marks this line as an asset through EhAtivo. Leave it null for
    /// goal, caixinha or spend-later balances, even if AtivoId is set.
    /// </summary>
    public string? TipoDoAtivo { get; init; }

    public long? AtivoId { get; init; }

    /// <summary>
    /// Kept as a string, not a date, like UltimaAlocacao.
    /// </summary>
    public string? DataDaCotacao { get; init; }

    /// <summary>
    /// True se essa linha e um ativo; false pra meta/caixinha/gastar-depois.
    /// </summary>
    public bool EhAtivo => this.TipoDoAtivo is not null;

    /// <summary>A linha é uma caixinha inteira alocada (por percentual), não uma aplicação dela.</summary>
    public bool CaixinhaInteira => AplicacaoId == 0 && GrupoId is not null;
}

/// <summary>
/// As aplicacoes alocadas e o <c>Total</c> delas.
/// </summary>
public sealed record AlocadoNaMeta(
    IReadOnlyList<AlocadoNaAplicacao> Aplicacoes,
    decimal Total);
