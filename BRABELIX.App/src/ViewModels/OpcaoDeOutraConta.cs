namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma conta aberta que o lançamento pode apontar além da conta do extrato.
/// </summary>
/// <param name="Id">O id da conta.</param>
/// <param name="Rotulo">O nome na caixa.</param>
/// <param name="Tipo">O tipo da conta.</param>
/// <param name="Moeda">A moeda da conta.</param>
public sealed record OpcaoDeOutraConta(long Id, string Rotulo, string Tipo, string Moeda)
{
    // Mostra só o nome.
    public override string ToString() => Rotulo;
}
