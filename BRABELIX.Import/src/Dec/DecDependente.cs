/*
 * Records holding a declaration's header, the declarant and each dependent, with birth dates kept
 * as optional strings.
 */
namespace BRABELIX.Import.Dec;

public sealed record DecCabecalho(int Exercicio, int AnoCalendario, string Cpf);
public sealed record DecDeclarante(string Cpf, string Nome, string? NascimentoIso, string? CpfConjuge, bool Completa);
public sealed record DecDependente(int Chave, string Relacao, string? Nome, string? NascimentoIso, string? Cpf);
