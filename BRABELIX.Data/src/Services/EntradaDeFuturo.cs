using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>
/// Pedido para registrar uma operação de futuro — o que chega do formulário,
/// de um lote colado ou do código manual, pronto para validar.
/// </summary>
public sealed record EntradaDeFuturo(
    string Codigo, decimal Multiplicador, string Linha, long? ContaId,
    string Tipo, string DataIso, decimal Quantidade, decimal Preco,
    decimal Custos, decimal Irrf, bool NaoDayTrade);

/// <summary>
/// O resultado de registrar uma operação de futuro: se gravou, a operação e a
/// frase do registro.
/// </summary>
public sealed record RegistroDeFuturo(bool Gravou, string Frase, FuturoOperacao Operacao);
