using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma movimentação de um investimento, pronta para entrar (ou não) pela importação.</summary>
public sealed class MovimentoOfVM : ObservableObject
{
    private bool _incluir;

    public MovimentoOfVM(CarteiraDoOpenFinance.LinhaDaPrevia linha, string rotulo)
    {
        Linha = linha;
        Rotulo = rotulo;
        // Marked from the start only when the wallet says it can enter.
        _incluir = linha.Entra;
    }

    public CarteiraDoOpenFinance.LinhaDaPrevia Linha { get; }
    public string Rotulo { get; }
    public string Situacao => Linha.Situacao;
    /// <summary>A carteira diz que esta linha pode entrar.</summary>
    public bool Entra => Linha.Entra;
    /// <summary>Marcada para a importação; só uma linha que pode entrar é marcada.</summary>
    public bool Incluir { get => _incluir; set => SetProperty(ref _incluir, value && Linha.Entra); }

    public override string ToString() => Rotulo;
}
