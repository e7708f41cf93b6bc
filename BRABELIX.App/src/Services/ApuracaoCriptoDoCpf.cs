using BRABELIX.Data;

namespace BRABELIX.App.Services;

/// <summary>
/// A null PessoaId marks a result with no registered owner; SemDono reports it.
/// </summary>
public sealed record ApuracaoCriptoDoCpf(
    long? PessoaId, string Nome, string CpfTxt, ApuracaoCripto Apuracao)
{
    /// <summary>Indicador de pessoa sem dono de cadastro.</summary>
    public bool SemDono => PessoaId is null;
}
