/*
 * Defines two immutable value records with no logic; equality compares every positional field.
 */
namespace BRABELIX.App.Services;

public sealed record ImpostoDaCaixinha(decimal Bruto, decimal Imposto, decimal Liquido, decimal ImpostoEstimado, decimal BrutoSemInformacao, decimal? Proporcao);

/// <summary>
/// InicioIso and VencimentoIso stay plain strings here, and SaldoAtual may be null.
/// </summary>
public sealed record NovoItemDaCaixinha(string Tipo, string Emissor, string InicioIso, string VencimentoIso, string Indexador, string Taxa, decimal Aplicado, decimal? SaldoAtual);
