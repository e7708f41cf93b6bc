using System.ComponentModel;
using Avalonia.Controls;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// O centro da janela principal, acima da tela aberta: as boas-vindas dos primeiros passos,
/// visíveis enquanto não são dispensadas e enquanto o roteiro não é a própria tela aberta.
/// </summary>
public sealed class CentroDeAtendimento : ContentControl
{
    private PrimeirosPassosViewModel? _vm;

    public CentroDeAtendimento()
    {
        MaxHeight = 360;
        IsVisible = false;
    }

    /// <summary>Liga o centro ao roteiro (a janela chama ao carregar, já com o seu view model).</summary>
    public void DefinirVm(PrimeirosPassosViewModel vm)
    {
        if (_vm is not null) _vm.PropertyChanged -= AoMudar;
        _vm = vm;
        Content = vm;
        vm.PropertyChanged += AoMudar;
        Mostrar();
    }

    private void AoMudar(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PrimeirosPassosViewModel.Aberto) or nameof(PrimeirosPassosViewModel.NaBoasVindas))
            Mostrar();
    }

    private void Mostrar() => IsVisible = _vm is { Aberto: true, NaBoasVindas: true };
}
