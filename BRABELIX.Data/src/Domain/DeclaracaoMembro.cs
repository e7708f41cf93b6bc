namespace BRABELIX.Data.Domain;

/// <summary>
/// Participação de UMA pessoa física DENTRO de uma Declaração, com o seu
/// papel na declaração.
/// </summary>
public sealed record DeclaracaoMembro(
    long Id,
    long DeclaracaoId,
    long PessoaId,
    string PapelNaDeclaracao,
    string CriadoEm)
{
    /// <summary>
    /// Id starts at 0 and CriadoEm empty. The papel is stored as given, with no check against a
    /// list of roles.
    /// </summary>
    public static DeclaracaoMembro Novo(long declaracaoId, long pessoaId, string papel) =>
        new(Id: 0L,
            DeclaracaoId: declaracaoId,
            PessoaId: pessoaId,
            PapelNaDeclaracao: papel,
            CriadoEm: "");
}
