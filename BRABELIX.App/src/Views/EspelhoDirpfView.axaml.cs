using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class EspelhoDirpfView : UserControl
{
    /// <summary>
    /// Abaixo desta largura disponível a coluna do rótulo das fichas fica
    /// mais estreita.
    /// </summary>
    public const double LarguraDaListaLarga = 860;

    public EspelhoDirpfView()
    {
        AvaloniaXamlLoader.Load(this);
        // The rows are built in code (EspelhoDirpfView.Pendencias, .LinhaDoMes, .RendaVariavel,
        // .BotaoCopiar, .LinhaDoBem and .LinhaDaFicha).
        Modelo<FichaVM>("ListaDasFichas", CriarLinhaDoEspelho);
        Modelo<PendenciaDoEspelho>("ListaDasPendencias", CriarLinhaPendencia);
        Modelo<LinhaFicha>("LinhasDaFicha", CriarLinhaFicha);
        Modelo<LinhaDaGradeRv>("MesesComuns", CriarLinhaDoMes);
        Modelo<LinhaDaGradeRv>("MesesFii", CriarLinhaDoMes);
        Modelo<LinhaDeBem>("LinhasDosBens", CriarLinhaBem);
        SizeChanged += (_, e) => AjustarALargura(e.NewSize.Width);
        AttachedToVisualTree += (_, _) =>
        {
            // Fills the selector and the clipboard only while they are null, so re-attaching the
            // view keeps values already set and never replaces them.
            if (DataContext is EspelhoDirpfViewModel vm && vm.Seletor == null)
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
            if (DataContext is EspelhoDirpfViewModel clip && clip.Clipboard == null)
                clip.Clipboard = async texto =>
                {
                    // Resolved on every copy rather than captured at attach time, and throws when
                    // the view has no top level or that top level has no clipboard.
                    var board = TopLevel.GetTopLevel(this)?.Clipboard
                                ?? throw new InvalidOperationException(
                                    "a área de transferência não está disponível nesta janela");
                    await board.SetTextAsync(texto);
                };
        };
    }

    private void Modelo<T>(string lista, Func<Control> linha)
    {
        if (this.FindControl<ItemsControl>(lista) is { } itens)
            itens.ItemTemplate = new FuncDataTemplate<T>((_, _) => linha());
    }

    /// <summary>Ajusta a largura da primeira coluna da grade das fichas
    /// conforme a largura disponível.</summary>
    private void AjustarALargura(double largura)
    {
        if (largura <= 0 || this.FindControl<Grid>("GradeDasFichas") is not { } grade) return;
        // Below 860, such as a 700-wide view, the label column is 186; at 860 or more it is 260.
        var larga = largura < LarguraDaListaLarga ? 186d : 260d;
        // Writes the width only when it changes, so a resize that stays on the same side of the
        // 860 threshold leaves the grid untouched.
        if (grade.ColumnDefinitions[0].Width.Value != larga)
            grade.ColumnDefinitions[0].Width = new GridLength(larga);
    }

    /// <summary>Navega a janela para a área indicada na Tag do botão.</summary>
    private void AoResolver(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the button's Tag is a string and the top-level window's DataContext
        // is a MainWindowViewModel, so a missing or non-string Tag is ignored.
        if (sender is Button { Tag: string caminho }
            && TopLevel.GetTopLevel(this)?.DataContext is MainWindowViewModel janela)
            janela.NavegarPara(caminho);
    }
}
