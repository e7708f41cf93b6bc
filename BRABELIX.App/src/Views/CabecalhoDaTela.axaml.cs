/*
 * Screen header whose title, subtitle, action content, title id and institution brand are styled
 * properties, plus a command that toggles help through the main window's view model. Visibility
 * follows two rules. The help button shows only when the title row is wide enough. In wizard mode
 * (EmAssistente), the titles and help button are hidden and the header appears only when Acoes is
 * set. The wizard rule is reapplied whenever DataContext or Acoes changes, and the width rule on
 * every bounds change of the title row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace BRABELIX.App.Views;

public partial class CabecalhoDaTela : UserControl
{
    // Largura mínima da linha do título para que o botão de ajuda apareça.
    internal const double LarguraMinimaParaAAjuda = 260;

    public static readonly StyledProperty<string> TituloProperty =
        AvaloniaProperty.Register<CabecalhoDaTela, string>(nameof(Titulo), "");

    public static readonly StyledProperty<string?> SubtituloProperty =
        AvaloniaProperty.Register<CabecalhoDaTela, string?>(nameof(Subtitulo));

    public static readonly StyledProperty<object?> AcoesProperty =
        AvaloniaProperty.Register<CabecalhoDaTela, object?>(nameof(Acoes));

    public static readonly StyledProperty<string> TituloIdProperty =
        AvaloniaProperty.Register<CabecalhoDaTela, string>(nameof(TituloId), "cabecalho-titulo");

    public static readonly StyledProperty<MarcaDaInstituicao?> MarcaProperty =
        AvaloniaProperty.Register<CabecalhoDaTela, MarcaDaInstituicao?>(nameof(Marca));

    public string Titulo
    {
        get => GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    public string? Subtitulo
    {
        get => GetValue(SubtituloProperty);
        set => SetValue(SubtituloProperty, value);
    }

    public object? Acoes
    {
        get => GetValue(AcoesProperty);
        set => SetValue(AcoesProperty, value);
    }

    public string TituloId
    {
        get => GetValue(TituloIdProperty);
        set => SetValue(TituloIdProperty, value);
    }

    public MarcaDaInstituicao? Marca
    {
        get => GetValue(MarcaProperty);
        set => SetValue(MarcaProperty, value);
    }

    public RelayCommand AbrirAjudaCommand { get; }

    public CabecalhoDaTela()
    {
        // Does nothing when there is no top level or its DataContext is not a MainWindowViewModel.
        AbrirAjudaCommand = new RelayCommand(() =>
            (TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel)?.Ajuda.AlternarCommand.Execute(null));

        // Loading must come before the FindControl calls below, or the named controls would not
        // exist yet.
        AvaloniaXamlLoader.Load(this);

        DataContextChanged += (_, _) => AplicarAssistente();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == AcoesProperty) AplicarAssistente();
        };

        // A ajuda só aparece quando a linha do título tem largura suficiente.
        if (this.FindControl<Grid>("linhaDoTitulo") is { } linha)
            linha.PropertyChanged += (_, e) =>
            {
                // Example: a row 300 wide shows help (300 >= 260), while one 250 wide hides it.
                if (e.Property == Visual.BoundsProperty) AplicarLarguraDaAjuda(linha);
            };
    }

    private void AplicarLarguraDaAjuda(Grid linha)
    {
        // No assistente a ajuda segue oculta mesmo com sobra de largura.
        if (DataContext is not ViewModelBase { EmAssistente: true }
            && this.FindControl<Button>("botaoDaAjuda") is { } ajuda)
        {
            var mostra = linha.Bounds.Width >= LarguraMinimaParaAAjuda;
            // Writes IsVisible only when it actually changes.
            if (ajuda.IsVisible != mostra) ajuda.IsVisible = mostra;
        }
    }

    // No assistente, título e ajuda ficam ocultos; o cabeçalho só aparece
    // quando há ações a exibir.
    private void AplicarAssistente()
    {
        // Outside wizard mode this returns without touching any visibility, leaving the width rule
        // in charge of the help button.
        if (DataContext is not ViewModelBase { EmAssistente: true }) return;
        if (this.FindControl<StackPanel>("titulos") is { } titulos)
            titulos.IsVisible = false;
        if (this.FindControl<Button>("botaoDaAjuda") is { } ajuda)
            ajuda.IsVisible = false;
        // With null Acoes the whole header is hidden.
        IsVisible = Acoes is not null;
    }
}
