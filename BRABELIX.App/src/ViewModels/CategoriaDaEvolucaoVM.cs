using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

// Uma categoria da Evolução: a caixa de marcar, com o total ao lado
public sealed class CategoriaDaEvolucaoVM : ObservableObject
{
    private readonly Action<CategoriaDaEvolucaoVM, bool> _aoMarcar;
    private bool _marcada;

    public CategoriaDaEvolucaoVM(SerieDaCategoria s, bool marcada, Action<CategoriaDaEvolucaoVM, bool> aoMarcar)
    {
        Serie = s; _marcada = marcada; _aoMarcar = aoMarcar;
    }

    public SerieDaCategoria Serie { get; }
    public string Rotulo => Serie.Nome + " (" + Serie.Total.ToString("C2", Br) + ")";

    // Marcar passa pela tela, que decide e chama Definir
    public bool Marcada { get => _marcada; set { if (_marcada == value) return; _aoMarcar(this, value); } }

    /// <summary>
    /// SetProperty raises the Marcada change, letting the screen refuse a toggle and leave the box
    /// unchanged.
    /// </summary>
    internal void Definir(bool marcada) => SetProperty(ref _marcada, marcada, nameof(Marcada));

    private static readonly CultureInfo Br = new("pt-BR");
}
