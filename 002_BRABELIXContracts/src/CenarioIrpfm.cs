using System.Collections.Generic;

namespace BRABELIX.Contracts;

/// <summary>Qual rendimento sai das faixas nominais.</summary>
public enum M01RendimentoExcluido
{
    /// <summary>Nenhum — todo o rendimento cai nas faixas</summary>
    Nda,
    /// <summary>Ganho de capital em ativo dentro do país (seção 4)</summary>
    GanhoCapital,
    /// <summary>Verbas recebidas acumuladamente da Previdência (art. 12-A)</summary>
    ProcessoPrevidenciario,
}

/// <summary>Como o PGBL entra na declaração.</summary>
public enum M01Pgbl
{
    /// <summary>Sem PGBL</summary>
    Nenhum,
    /// <summary>Fora do limite — aporte vira renda tributável no ano (seção 2)</summary>
    ForaDoLimite,
    /// <summary>Aprovado pela Receita — dá dedução pelo valor no ano (seção 7)</summary>
    AprovadoPelaReceita,
}

/// <summary>Padrão de dividendos/JCP e lançamento do IRRF.</summary>
public enum M01Dividendo
{
    /// <summary>Sem dividendo</summary>
    Nenhum,
    /// <summary>Que a PJ já pagou o IR deste dividendo</summary>
    Pj8p21,
    /// <summary>Que a PJ já pagou o IR deste dividendo</summary>
    Pj10p0,
    /// <summary>Que a PJ já pagou o IR deste dividendo</summary>
    Pj12p00,
    /// <summary>Que a PJ ainda NÃO pagou IR — IRRF deve vir na DAA como exclusiva</summary>
    PjNeca,
    /// <summary>Que a PJ pagou IR pelo regime de Lucro Presumido</summary>
    PjPresumido,
    /// <summary>Que a PJ pagou IR pelo regime de Lucro Real</summary>
    PjReal,
    /// <summary>Que a PJ pagou IR pelo regime do Lucro da Exploração</summary>
    PjExploracao,
    /// <summary>Que a PJ pagou IR pelos regimes da SUDAM ou SUDENE</summary>
    PjSudamSudene,
    /// <summary>Que a PJ pagou IR pelo regime da ZFM</summary>
    PjZfm,
    /// <summary>Que a PJ está isenta de IR pela Lei do Bem</summary>
    PjLeiDoBem,
    /// <summary>Que a PJ está isenta de IR pela isenção câmbio vinculado às exportações</summary>
    PjCambioExportacao
}

/// <summary>Rendimento do exterior.</summary>
public enum M01Exterior
{
    /// <summary>
    /// No foreign income. As the first member it has value 0, so default(M01Exterior) and any unset
    /// field of this type read as Nenhum. The other enums in this file also start with a "none"
    /// member (Nda, Nenhum), so a zeroed scenario means nothing is excluded, no PGBL, no dividend
    /// and no foreign income.
    /// </summary>
    Nenhum,
    /// <summary>Salários e honorários</summary>
    SalarioOuHonorario,
    /// <summary>Aplicações financeiras</summary>
    AplicacaoFinanceira
}

/// <summary>
/// Cenário único de entrada do IRPFM.
/// Tudo em R$.
/// </summary>
public sealed record CenarioIrpfm(
    decimal RendaBrutaAnual,
    M01RendimentoExcluido TipoExcluido,
    decimal ValorExcluido,
    M01Pgbl Pgbl,
    M01Dividendo Dividendo,
    M01Exterior Exterior,
    bool RuralPositivo,
    string Caso = "",                              // rótulo de rastreio do cenário
    decimal ImpostoJaPago = 0m,
    IReadOnlyList<DadosPJ>? DadosPjs = null,
    decimal? ValorRural = null,
    decimal? IrrfDividendo = null,
    decimal? EfeitoPgblNaDeducao = null);
