namespace BRABELIX.Data.Domain;

/// <summary>Cotação global em cache local — PLANO-RENDAS-PERIODICAS.md §4.9, PLANO-FIISCHI-Q3Q6 Q6 §E.5.
/// Replica a grandeza global por data; conversão financeira é <c>valor × cotação</c> (fator direto).</summary>
public sealed record CotacaoLocal(long Id, string AtivoRef, string Data, decimal Valor,
    string Fonte, string Carimbo, string CriadoEm, string? Provedor = null)
{
    /// <summary>Nova cotação (ainda não persistida); <c>Id</c> vem do banco. <paramref name="provedor"/> =
    /// serviço externo efetivo — gravado só no último dia do ativo (ver
    /// <c>CotacoesGlobais.SincronizarGlobaisAsync</c>), <c>null</c> nos demais.</summary>
    public static CotacaoLocal Nova(string ativoRef, string data, decimal valor, string fonte, string carimbo,
        string? provedor = null) => new(0, ativoRef, data, valor, fonte, carimbo, "", provedor);
}

/// <summary>
/// Vias-origem aceitas por provedor-canônico da cotação (Bacen, CVM).
/// </summary>
public static class ProvedorCanonico
{
    /// <summary>
    /// Doubles as a key of Vias and as an accepted via itself, so a quote whose provider is just
    /// "Bacen" (any case, surrounding spaces trimmed) passes Serve for this canonical provider.
    /// </summary>
    public const string Bacen = "Bacen";
    /// <summary>
    /// A canonical name missing from Vias makes Serve always false, so AceitaNoFiscal then accepts
    /// only quotes with Fonte "manual"; keep these constants and the dictionary keys matching.
    /// </summary>
    public const string Cvm = "CVM";

    /// <summary>provedor-canônico → vias-origem aceitas em <c>cotacoes_global.provedor</c> (lista fechada
    /// — variante nova de via-origem é decisão explícita, não inferência).</summary>
    private static readonly IReadOnlyDictionary<string, string[]> Vias =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            [Bacen] = ["Bacen", "Bacen/Olinda", "Bacen/SGS"],
            [Cvm] = ["CVM", "CVM/DadosAbertos", "CVM/FCA", "CVM/INF_DIARIO"],
        };

    /// <summary>True se a via-origem <paramref name="provedor"/> corresponde ao provedor-canônico dado.</summary>
    public static bool Serve(string? provedor, string canonico) =>
        !string.IsNullOrWhiteSpace(provedor) && Vias.TryGetValue(canonico, out var vias)
        && vias.Contains(provedor.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Validação de uso de uma cotação no fiscal, por provedor-canônico: manual sempre vale;
    /// caso contrário exige <see cref="Serve"/>.</summary>
    public static bool AceitaNoFiscal(CotacaoLocal c, string canonico) =>
        c.Fonte == "manual" || Serve(c.Provedor, canonico);
}
