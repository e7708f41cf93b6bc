namespace BRABELIX.Import.Informe;

/// <summary>Um item do comprovante: quadro, código e valor.</summary>
public sealed record ItemDoComprovante(int Quadro, string Codigo, string? Descricao, decimal Valor);
