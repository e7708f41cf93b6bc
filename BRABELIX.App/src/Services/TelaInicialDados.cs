using System;

namespace BRABELIX.App.Services;

/// <summary>
/// O fluxo do mês que o Painel cola no topo.
/// </summary>
public sealed record FluxoDoMes(decimal Entradas, decimal Saidas)
{
    /// <summary>
    /// Negative when outflows exceed inflows.
    /// </summary>
    public decimal Resultado => Entradas - Saidas;
}

/// <summary>
/// Meta de posição do objetivo no Painel.
/// </summary>
public sealed record MetaNoPainel(long Id, string Nome, decimal Posto, decimal Alvo)
{
    /// <summary>
    /// Capped at 100 even when the goal is exceeded; a zero or negative target gives 0 rather than
    /// dividing by zero.
    /// </summary>
    public decimal Percentual => Alvo <= 0 ? 0 : Math.Min(100m, Math.Round(Posto / Alvo * 100, 0));
}

/// <summary>Orçamento do mês no Painel.</summary>
public sealed record OrcamentoNoPainel(int Categorias, int Estouradas, decimal Orcado, decimal Gasto)
{
    /// <summary>
    /// Not capped, so an overrun shows above 100, e.g. 1200 spent of 1000 gives 120.
    /// </summary>
    public decimal Percentual => Orcado <= 0 ? 0 : Math.Round(Gasto / Orcado * 100, 0);
}

/// <summary>
/// Uma obrigação que cai numa data do Painel.
/// </summary>
public sealed record VencimentoNoPainel(
    long Id,
    string Data,
    string Descricao,
    decimal Valor,
    string Tipo,
    long? ContaId = null);
