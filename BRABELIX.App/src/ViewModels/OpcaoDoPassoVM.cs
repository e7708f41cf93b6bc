using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma opção do passo atual, como a trilha a mostra (id para pintar, rótulo, comando).</summary>
public sealed class OpcaoDoPassoVM
{
    public OpcaoDoPassoVM(string id, string rotulo, bool principal, System.Action fazer, bool pula = false)
    {
        Id = id; Rotulo = rotulo; Principal = principal; Pula = pula;
        // The command is always executable; fazer runs with no parameter.
        Comando = new RelayCommand(fazer);
    }

    public bool Pula { get; }
    public string Id { get; }
    public string Rotulo { get; }
    public bool Principal { get; }
    public RelayCommand Comando { get; }
}
