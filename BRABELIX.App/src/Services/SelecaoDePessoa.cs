namespace BRABELIX.App.Services;

/// <summary>
/// A pessoa escolhida, compartilhada pelas telas (uma só no programa): de quem é a conta que
/// nasce, o bem que se lista, o que se importa.
/// </summary>
public sealed class SelecaoDePessoa
{
    public long? Id { get; private set; }
    public string? Nome { get; private set; }
    public bool Tem => Id.HasValue;

    /// <summary>A pessoa escolhida mudou.</summary>
    public event Action? Mudou;

    public void Definir(long id, string? nome)
    {
        Id = id;
        Nome = nome;
        Mudou?.Invoke();
    }

    public void Limpar()
    {
        Id = null;
        Nome = null;
        Mudou?.Invoke();
    }
}
