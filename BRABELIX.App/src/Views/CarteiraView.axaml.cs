using System;
using Avalonia.Controls;
using Avalonia.Input;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Visão da carteira: as posições e a tabela, com os três <c>Canvas</c> que recebem os gráficos
/// de classes, de rosca e de resultado.
/// </summary>
public partial class CarteiraView : UserControl
{
    /// <summary>A menor altura pela qual a ficha da carteira pode ser reduzida para a página caber na telinha.</summary>
    public const double PisoDaLista = 320;

    private CarteiraViewModel? _ligado;

    public CarteiraView()
    {
        InitializeComponent();
        // The grid mixes class headers (built by CriarCabecalhoClasse) with the holdings rows.
        gradeDeItens.DataTemplates.Insert(0, ModeloDoCabecalhoDaClasse);

        DataContextChanged += (_, _) => Ligar();
        // Covers a DataContext already set before the handler was attached.
        Ligar();

        var pagina = this.FindControl<ScrollViewer>("paginaDaCarteira");
        var grade = this.FindControl<Grid>("gradeDaCarteira");
        if (pagina is null || grade is null)
        {
            return;
        }
        // Ajusta a altura da grade à do viewport sempre que ele mudar ou o layout for refeito, de modo
        // que a página caiba na janela; só a lista, no limite, passa a rolar na própria barra.
        pagina.PropertyChanged += (_, e) =>
        {
            if (e.Property == ScrollViewer.ViewportProperty)
            {
                AjustarAlturaDaPagina(pagina, grade);
            }
        };
        // Row heights change without the viewport changing, so layout passes must also refit.
        grade.LayoutUpdated += (_, _) => AjustarAlturaDaPagina(pagina, grade);
    }

    /// <summary>
    /// Grava a altura da ficha a partir dos tamanhos das partes de cima (as quatro primeiras linhas) e do viewport:
    /// cabe a página inteira e, no que sobrar, a tabela estica na própria barra de rolagem. Se a janela
    /// ficar mais baixa que o desejável, a ficha não encolhe abaixo de <see cref="PisoDaLista"/> mais as
    /// partes de cima e é a barra de rolagem da página que assume a diferença.
    /// </summary>
    private static void AjustarAlturaDaPagina(ScrollViewer pagina, Grid grade)
    {
        // Before the first measure the viewport is zero; the grid also needs a fifth row, the
        // list, for the sum below to mean anything.
        if (pagina.Viewport.Height <= 0 || grade.RowDefinitions.Count < 5)
        {
            return;
        }
        double acima = 0;
        for (int i = 0; i < 4; i++)
        {
            acima += grade.RowDefinitions[i].ActualHeight;
        }
        // The grid fills the viewport minus its own margins, but never drops below the top four
        // rows plus PisoDaLista; e.g. viewport 700, margins 20, rows 300 gives max(660, 620) =
        // 660.
        double alvo = Math.Max(pagina.Viewport.Height - grade.Margin.Top - grade.Margin.Bottom, acima + PisoDaLista);
        // Setting Height triggers LayoutUpdated again; the half-pixel tolerance stops that handler
        // from re-assigning near-equal values in an endless loop.
        if (double.IsNaN(grade.Height) || Math.Abs(grade.Height - alvo) > 0.5)
        {
            grade.Height = alvo;
        }
    }

    /// <summary>Liga os gráficos do modelo às suas telas sempre que o contexto passa a ser outro modelo.</summary>
    private void Ligar()
    {
        // Guards against rebinding the same model, since Ligar runs from both the constructor and
        // DataContextChanged.
        if (DataContext is not CarteiraViewModel modelo || modelo == _ligado)
        {
            return;
        }
        _ligado = modelo;
        Desenhador.Ligar(this, "TelaClassesCarteira", modelo.GraficoClasses, 280);
        Desenhador.Ligar(this, "TelaRoscaCarteira", modelo.GraficoRosca, 280);
        Desenhador.Ligar(this, "TelaResultadoCarteira", modelo.GraficoResultado, 180);
    }

    /// <summary>
    /// Navega para a tela de operações quando há uma posição selecionada.
    /// </summary>
    private void AoAbrirAsOperacoes(object? sender, TappedEventArgs e)
    {
        // Needs both a selected holding and a main-window model on the top level; otherwise the
        // tap does nothing.
        if (DataContext is CarteiraViewModel modelo && modelo.Selecionada is not null
            && TopLevel.GetTopLevel(this)?.DataContext is MainWindowViewModel janela)
        {
            janela.NavegarPara("tela.operacoes");
        }
    }
}
