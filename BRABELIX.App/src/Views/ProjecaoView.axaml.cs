using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class ProjecaoView : UserControl
{
    // Largura mínima da coluna para os dois cartões ficarem lado a lado.
    public const double LarguraLadoALado = 880;

    private ViewModels.ProjecaoViewModel? _vmAssinado;
    private System.ComponentModel.PropertyChangedEventHandler? _aoMudarLeque;

    public ProjecaoView()
    {
        InitializeComponent();

        // Each DataContext change removes the handler from the previous view model, subscribes a
        // new PropertyChanged handler on the current one and
        // draws once right away, so the chart shows before the first Leque change.
        DataContextChanged += (_, _) =>
        {
            if (_vmAssinado != null && _aoMudarLeque != null)
                _vmAssinado.PropertyChanged -= _aoMudarLeque;
            _vmAssinado = null;
            _aoMudarLeque = null;
            if (DataContext is not ViewModels.ProjecaoViewModel vm) return;
            var tela = this.FindControl<Canvas>("LequeDaProjecao");
            if (tela == null) return;

            Desenhador.Desenhar(tela, vm.Leque);
            // Quando o leque muda, o painel redesenha
            _aoMudarLeque = (_, e) =>
            {
                if (e.PropertyName == nameof(ViewModels.ProjecaoViewModel.Leque))
                    Desenhador.Desenhar(tela, vm.Leque);
            };
            vm.PropertyChanged += _aoMudarLeque;
            _vmAssinado = vm;
        };

        // Os cartões se rearranjam conforme a largura da coluna do resultado.
        if (this.FindControl<ScrollViewer>("ColunaDoResultado") is { } coluna)
            coluna.SizeChanged += (_, e) => Arrumar(e.NewSize.Width);
    }

    // Dois cartões: um ao lado do outro quando largo · na pilha quando apertado.
    private void Arrumar(double largura)
    {
        if (this.FindControl<Border>("CartaoFire") is not { } fire ||
            this.FindControl<Border>("CartaoGrafico") is not { } graf) return;
        // A zero or negative width comes from a collapsed or not-yet-measured column; returning
        // early keeps the current layout instead of stacking the cards.
        if (largura <= 0) return;

        bool ladoALado = largura >= LarguraLadoALado;
        Grid.SetRow(fire, 0);    Grid.SetColumn(fire, 0);
        // Stacked, both cards span all three grid columns; side by side, column 1 stays between
        // them.
        Grid.SetColumnSpan(fire, ladoALado ? 1 : 3);
        Grid.SetRow(graf, ladoALado ? 0 : 1);
        Grid.SetColumn(graf, ladoALado ? 2 : 0);
        Grid.SetColumnSpan(graf, ladoALado ? 1 : 3);
        // The 12-unit top margin separates the stacked cards.
        graf.Margin = ladoALado ? default : new Avalonia.Thickness(0, 12, 0, 0);
    }
}
