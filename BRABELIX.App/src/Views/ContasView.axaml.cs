/*
 * Keeps the list's scroll position steady while an account form is shown and then hidden. The view
 * listens to two view-model events. When the form appears, it saves the current offset, then after
 * layout scrolls the form's top into view and focuses the name field. When the list returns, it
 * puts the saved offset back after layout.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class ContasView : UserControl
{
    private ContasViewModel? _vm;
    /// <summary>
    /// Offset saved when the form is first shown; null means there is nothing to restore.
    /// </summary>
    private Vector? _posicaoAntes;

    public ContasView()
    {
        InitializeComponent();
        Lista.ItemTemplate = ModeloDaConta;

        // Rebinding here and unbinding on detach keep handlers attached only to the current view
        // model.
        DataContextChanged += (_, _) => Ligar(DataContext as ContasViewModel);
        DetachedFromVisualTree += (_, _) => Ligar(null);
    }

    private void Ligar(ContasViewModel? vm)
    {
        // Binding the same instance again does nothing, which avoids duplicate subscriptions.
        if (vm == _vm) return;
        if (_vm != null)
        {
            _vm.FormularioAVista -= TrazerFormulario;
            _vm.ListaDeVolta -= DevolverLista;
        }
        _vm = vm;
        if (_vm != null)
        {
            _vm.FormularioAVista += TrazerFormulario;
            _vm.ListaDeVolta += DevolverLista;
        }
    }

    private void TrazerFormulario()
    {
        // The ??= keeps the first saved offset if the form is shown again before the list returns.
        if (this.FindControl<ScrollViewer>("Rolagem") is { } antes)
            _posicaoAntes ??= antes.Offset;

        // Tem que ser DEPOIS de desenhar: o formulario trocado mudou de
        // tamanho, e e a posicao que o desenho ACABA de dar a ele que vale.
        Dispatcher.UIThread.Post(
            TrazerFormularioAgora,
            DispatcherPriority.Loaded);
    }

    public void TrazerFormularioAgora()
    {
        var rolagem = this.FindControl<ScrollViewer>("Rolagem");
        var formulario = this.FindControl<Control>("FormularioDaConta");
        var nome = this.FindControl<TextBox>("CampoNome");

        if (rolagem is null || formulario is null)
            return;

        // Forces a layout pass so TranslatePoint reads the form's current position.
        rolagem.UpdateLayout();

        // O que rola e o de dentro do conteudo, nao o que o envolve.
        if (rolagem.Content is Visual viewport &&
            formulario.TranslatePoint(new Point(0, 0), viewport) is { } topo)
        {
            // Leaves 8 pixels above the form: a top at 300 gives offset 292, and a top at 5 clamps
            // to 0.
            rolagem.Offset = new Vector(
                rolagem.Offset.X,
                System.Math.Max(0, topo.Y - 8));
        }
        else
        {
            formulario.BringIntoView();
        }

        nome?.Focus();
    }

    private void DevolverLista(long? a)
    {
        if (_posicaoAntes is not { } antes)
            return;

        // Cleared before posting, so the next time the form is shown a new position is saved.
        _posicaoAntes = null;

        Dispatcher.UIThread.Post(
            () => DevolverListaAgora(antes),
            DispatcherPriority.Loaded);
    }

    private void DevolverListaAgora(Vector antes)
    {
        if (this.FindControl<ScrollViewer>("Rolagem") is not { } rolagem)
            return;

        rolagem.UpdateLayout();
        rolagem.Offset = antes;
    }
}
