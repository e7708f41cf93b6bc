namespace BRABELIX.App.Services;

/// <summary>
/// Uma conexão de Open Finance desta instalação, como a nuvem a lista: a identificação, a
/// instituição (conector), as datas, o estado da última execução e o que a instituição avisou.
/// Guardada também no <c>nuvem.json</c> (as conexões conhecidas).
/// </summary>
public sealed record ItemOf(
    string ItemId,
    string? Conector,
    string? CriadoEm,
    string? SuspensoEm,
    string? Status,
    string? ExecutionStatus,
    string? AtualizadoEm,
    bool? OpenFinance,
    IReadOnlyList<string>? Avisos,
    int? PendentesDeAutorizacao,
    string? ConsentimentoAte,
    IReadOnlyDictionary<string, int>? Indisponiveis,
    long? ConectorId,
    string? ImagemUrl,
    string? CorPrimaria,
    string? NovidadeEm,
    IReadOnlyList<IncidenteOf>? Incidentes);

/// <summary>Um incidente que o agregador registra na instituição: o título, a gravidade, o estado, desde quando e quando foi consultado.</summary>
public sealed record IncidenteOf(string? Titulo, string Gravidade, string Estado, string? Desde, string? ConsultadoEm);

/// <summary>
/// O plano de conexões desta instalação (<c>/v1/of/limite</c>): as contratadas, as em uso, as
/// suspensas, a fase da licença, o consentimento e, na falha, a razão e a mensagem do servidor.
/// </summary>
public sealed record LimiteOf(
    bool Ok,
    int Contratadas,
    int EmUso,
    int Suspensas,
    string? Fase,
    bool Consentimento,
    string? Razao,
    string? Mensagem,
    int RevogadasPorLicenca,
    string? ConsentimentoVersao,
    string? RevogadaEm);
