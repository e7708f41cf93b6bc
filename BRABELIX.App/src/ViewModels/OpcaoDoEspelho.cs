namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma opção da lista «De quem» do espelho da receita. (v296)
/// <para><see cref="Id"/> pode ser null: a opção que não escolhe um titular.</para>
/// <para><see cref="DaCasa"/> marca a opção da casa.</para>
/// </summary>
public sealed record OpcaoDoEspelho(long? Id, string Nome, bool DaCasa = false)
{
    /// <summary>
    /// Nome is what the «De quem» picker shows when it renders an option as text.
    /// </summary>
    public override string ToString() => Nome;
}
