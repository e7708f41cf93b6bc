using System.ComponentModel;
using Avalonia.Controls;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// O centro da janela principal, por cima da tela aberta: as boas-vindas dos primeiros passos,
/// visíveis enquanto não são dispensadas e enquanto o roteiro não é a própria tela aberta. Abrir
/// outra tela (ou uma base) por trás delas é a sugestão respondida: elas se fecham nesta abertura.
/// </summary>
public sealed class CentroDeAtendimento : ContentControl
{
    private PrimeirosPassosViewModel? _vm;

    public CentroDeAtendimento()
    {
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
        // The guide re-evaluates NaBoasVindas whenever the screen or the base changes.
        if (e.PropertyName is nameof(PrimeirosPassosViewModel.NaBoasVindas) && IsVisible && _vm is not null)
        {
            _vm.Aberto = false;
            return;
        }
        if (e.PropertyName is nameof(PrimeirosPassosViewModel.Aberto) or nameof(PrimeirosPassosViewModel.NaBoasVindas))
            Mostrar();
    }

    private void Mostrar() => IsVisible = _vm is { Aberto: true, NaBoasVindas: true };
}
