namespace BRABELIX.Data.Domain;

/// Um registro de apuracao (computado e declarado) de um motor para uma competencia. Imutavel.
public sealed record Apuracao(long Id, string Motor, int CompetenciaAno, int? CompetenciaMes,
    string ComputadoJson, string ComputadoEm, string DeclaradoJson, string DeclaradoEm,
    string CriadoEm, long? DeclaracaoId = null, long? PessoaId = null, long? BemId = null);
