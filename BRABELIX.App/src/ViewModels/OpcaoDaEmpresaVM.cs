namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma opção do seletor de empresa do usuário, com a sentinela de não misturar. Record: igualdade por valor.
/// </summary>
public sealed record OpcaoDaEmpresaVM(long? PessoaId, string Nome)
{
    /// <summary>É o que a lista mostra e o que o seletor exibe fechado.</summary>
    public override string ToString() => Nome;
}
