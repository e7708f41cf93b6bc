namespace BRABELIX.Data.Services;

/// <summary>
/// Raio X do dado de calendário, numa leitura só: as células de previstos por chave, quantos itens
/// entraram, o total somado e quantos itens tortos ficaram de fora.
/// </summary>
public sealed record ResumoDeCalendario(
    IReadOnlyDictionary<string, CelulaDePrevistos> PorChave,
    int Quantos,
    decimal Total,
    int Tortos);
