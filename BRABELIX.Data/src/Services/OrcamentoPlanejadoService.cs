using System.Collections.Generic;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>
/// Um plano em vigor — qual perfil o cliente escolheu, e em que data.
/// </summary>
public sealed record PlanoEmVigor(
    string Vigencia,
    string Perfil,
    IReadOnlyDictionary<string, decimal> Percentuais);

/// <summary>Um perfil oferecido na tela, com o percentual de cada caixinha.</summary>
/// <remarks>
/// Os perfis são diretriz, não mandamento: o cliente escolhe e pode ajustar.
/// </remarks>
public sealed record PerfilDoOrcamento(
    string Nome,
    string Fonte,
    string Nota,
    IReadOnlyDictionary<string, decimal> Percentuais);

/// <summary>Uma caixinha da tela Gestão do orçamento.</summary>
/// <remarks>
/// Planejado e realizado lado a lado. "Estourou" sai daqui pronto, para a tela não decidir o que é problema.
/// </remarks>
public sealed record FatiaDoOrcamento(
    string Natureza,
    decimal PercentualPlanejado,
    decimal ValorPlanejado,
    decimal ValorRealizado,
    decimal PercentualRealizado)
{
    /// <summary>
    /// Computed from Natureza on every read and never stored, so it plays no part in record
    /// equality and a with-copy cannot carry a stale label.
    /// </summary>
    public string Rotulo => NaturezaDoOrcamento.Rotulo(Natureza);

    /// <summary>
    /// Like Rotulo, recomputed on each access, so slices with the same Natureza always show the
    /// same text.
    /// </summary>
    public string Explicacao => NaturezaDoOrcamento.Explicacao(Natureza);

    /// <summary>
    /// Quanto o realizado se afastou do plano, em pontos percentuais.
    /// </summary>
    public decimal DesvioEmPontos => PercentualRealizado - PercentualPlanejado;

    /// <summary>
    /// Se essa fatia gastou mais do que a regra permitia.
    /// </summary>
    public bool Estourou => DesvioEmPontos > 0;
}
