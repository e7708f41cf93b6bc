using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A etapa numa das fileiras da tela da trilha: o número, o título e o estado — atual, feita
/// ou pulada —, e os significados que o DataTemplate lê.
/// A etapa marcada como atual ganha a marca de feita assim que o Cumprida fica verdadeiro.
/// </summary>
public sealed class EtapaDoAssistenteVM : ViewModelBase
{
    private bool _cumprida;
    private string _estado = "adiante";

    public EtapaDoAssistenteVM(AssistenteDeComeco.Etapa e) { E = e; }

    public AssistenteDeComeco.Etapa E { get; }
    public string Rotulo => E.Rotulo;

    /// <summary>The step's short name alone («Extratos»), for the ruler's narrow cells.</summary>
    public string RotuloCurto => E.Curto;

    // Como o leitor de tela diz a fileira: «2 · Contas, feito».
    public string NomeAcessivel => $"{E.Numero} · {E.Titulo}" + (EstadoDito.Length > 0 ? ", " + EstadoDito : "");

    public string Estado
    {
        get => _estado;
        set
        {
            // Every property derived from Estado is raised here; a new derived property must join
            // this list or the row goes stale.
            if (SetProperty(ref _estado, value))
                foreach (var p in new[] { nameof(EhAtual), nameof(EhFeita), nameof(EhPulada), nameof(EstadoDito), nameof(NomeAcessivel) })
                    OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// A current step counts as done once Cumprida is true, so EhAtual and EhFeita are never true
    /// together.
    /// </summary>
    public bool EhAtual => Estado == "atual" && !Cumprida;
    public bool EhFeita => Estado == "feita" || (Estado == "atual" && Cumprida);
    public bool EhPulada => Estado == "pulada";

    // O estado por extenso, para o leitor de tela escutar pelo nome acessível e por mostrar.
    public string EstadoDito => Estado switch
    {
        "feita" => "feito",
        "pulada" => "pulado",
        "atual" => Cumprida ? "feito" : "agora",
        _ => "",
    };

    public bool Cumprida
    {
        get => _cumprida;
        set
        {
            // Same rule as Estado, minus EhPulada, which does not depend on Cumprida.
            if (SetProperty(ref _cumprida, value))
                foreach (var p in new[] { nameof(EhAtual), nameof(EhFeita), nameof(EstadoDito), nameof(NomeAcessivel) })
                    OnPropertyChanged(p);
        }
    }
}
