using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.Services;

/// <summary>
/// What the overlay of the background update (Views/JanelaDaAtualizacaoView) binds to: the same
/// <see cref="AtualizacaoGeral"/> under the names the view uses. It holds no state of its own;
/// every change of the update is passed on under the overlay's names. The shell shows the overlay
/// while <see cref="MostraJanela"/> is true.
/// </summary>
public sealed class JanelaDaAtualizacaoVM : ObservableObject
{
    private readonly AtualizacaoGeral _geral;

    public JanelaDaAtualizacaoVM(AtualizacaoGeral geral)
    {
        _geral = geral ?? throw new ArgumentNullException(nameof(geral));
        _geral.PropertyChanged += Repassar;
    }

    /// <summary>The update this overlay shows.</summary>
    public AtualizacaoGeral Geral => _geral;

    /// <summary>The stages, one slice of the chart each.</summary>
    public ObservableCollection<LinhaDaEtapaVM> Etapas => _geral.Etapas;

    /// <summary>"3/7"-style count shown in the middle of the chart.</summary>
    public string Contagem => _geral.ContagemNaPizza;

    /// <summary>"Agora: …" (or "Começando…").</summary>
    public string EtapaAtual => _geral.EtapaNaJanela;

    public string Detalhe => _geral.DetalheNaJanela;
    public bool TemDetalhe => _geral.TemDetalheNaJanela;

    /// <summary>Whether the overlay is to be seen now (an update running with the window asked for).</summary>
    public bool MostraJanela => _geral.MostraJanela;

    /// <summary>Closes the overlay; the update goes on in the footer.</summary>
    public RelayCommand SeguirUsandoCommand => _geral.SeguirUsandoCommand;

    /// <summary>Stops the update: the stage in course ends, the others are left for later.</summary>
    public RelayCommand PararCommand => _geral.CancelarCommand;

    private void Repassar(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AtualizacaoGeral.ContagemNaPizza): OnPropertyChanged(nameof(Contagem)); break;
            case nameof(AtualizacaoGeral.EtapaNaJanela): OnPropertyChanged(nameof(EtapaAtual)); break;
            case nameof(AtualizacaoGeral.DetalheNaJanela): OnPropertyChanged(nameof(Detalhe)); break;
            case nameof(AtualizacaoGeral.TemDetalheNaJanela): OnPropertyChanged(nameof(TemDetalhe)); break;
            case nameof(AtualizacaoGeral.MostraJanela): OnPropertyChanged(nameof(MostraJanela)); break;
            case nameof(AtualizacaoGeral.Etapas): OnPropertyChanged(nameof(Etapas)); break;
            case null or "": OnPropertyChanged(string.Empty); break;
        }
    }
}
