namespace BRABELIX.Contracts;

/// <summary>
/// Um compromisso da Agenda como a baixa o pede: a transação, a parcela ou a programação de onde
/// ele vem e a data prevista (ISO).
/// </summary>
public sealed record AgendaCompromissoDto(
    string? TransacaoId,
    string? ParcelaId,
    string? ProgramacaoId,
    string? DataPrevista);
