namespace BRABELIX.Data.Domain;

/// Unidade declaratoria com historico: para cada janela em que uma pessoa operou como unidade
/// declaratoria distinta, um registro - `PessoaId` e `VigenciaInicio/Fim` dao o vinculo e o periodo.
public sealed record UnidadeDeclaratoria(long Id, string TipoCodigo, long? PessoaId,
    string Rotulo, string VigenciaInicio, string? VigenciaFim, bool Ativa, string CriadoEm)
{
    /// UD de uma pessoa, ativa e vigente a partir de `vigenciaInicio`, sem fim de vigencia.
    public static UnidadeDeclaratoria DePessoa(long pessoaId, string rotulo, string vigenciaInicio)
        => new(0, "pessoa", pessoaId, rotulo, vigenciaInicio, null, true, "");
}
