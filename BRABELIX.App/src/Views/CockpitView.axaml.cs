/*
 * Lays out the home dashboard and connects its charts to their drawing surfaces. The constructor
 * rebinds charts through Ligar whenever the data context changes. It also watches the sizes of the
 * card grid, the composition grid and the ring, so ArrumarOsCartoes and ArrumarALegenda can
 * rearrange children as the width changes. ArrumarALegenda passes its choice to ArrumarARosca,
 * which shrinks the ring when the legend sits below it. Charts whose view-model values arrive
 * later are bound when the view model reports them.
 */
namespace BRABELIX.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ViewModels;

/// <summary>
/// Painel inicial: cartões, composição do patrimônio e gráficos, que se rearrumam conforme a largura.
/// </summary>
public partial class CockpitView : UserControl
{
    /// <summary>Abaixo desta largura, os cartões deixam de caber numa linha só e a grade passa a ter duas.</summary>
    public const double LarguraDosQuatroCartoes = 820;

    /// <summary>Largura que sobra ao lado da rosca abaixo da qual a legenda desce para debaixo dela.</summary>
    public const double LarguraMinimaDaLegenda = 260;

    /// <summary>Tamanho máximo da rosca quando a legenda fica embaixo dela.</summary>
    public const double TamanhoDaRoscaComALegendaEmbaixo = 124;

    /// <summary>Altura do gráfico de tendência.</summary>
    public const double AlturaDaTendencia = 160;

    /// <summary>
    /// Set once the matching optional chart is bound and never cleared, so each of these charts is
    /// bound at most once per view even if its property is raised again.
    /// </summary>
    private bool _empresasLigadas;
    private bool _despesasLigadas;
    private bool _receitasLigadas;

    public CockpitView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Ligar();
        // Covers a data context that was already set before the event subscription.
        Ligar();

        if (this.FindControl<Grid>("gradeComposicao") is { } grade
            && this.FindControl<Control>("legendaComposicao") is { } legenda
            && this.FindControl<Control>("TelaComposicao") is { } anel)
        {
            grade.PropertyChanged += (_, e) =>
            {
                if (e.Property == BoundsProperty)
                {
                    ArrumarALegenda(grade, legenda, anel);
                }
            };

            // The ring's own size and visibility change the room left for the legend, so they
            // trigger the same rearrangement as the grid.
            anel.PropertyChanged += (_, e) =>
            {
                if (e.Property == BoundsProperty || e.Property == IsVisibleProperty)
                {
                    ArrumarALegenda(grade, legenda, anel);
                }
            };
        }

        if (this.FindControl<Grid>("kpis") is { } kpis)
        {
            kpis.PropertyChanged += (_, e) =>
            {
                if (e.Property == BoundsProperty)
                {
                    ArrumarOsCartoes(kpis);
                }
            };
        }
    }

    private static void ArrumarOsCartoes(Grid kpis)
    {
        // A zero width means the grid is not measured yet; deciding then would force the two-row
        // layout.
        if (kpis.Bounds.Width <= 0)
        {
            return;
        }

        var apertado = kpis.Bounds.Width < LarguraDosQuatroCartoes;
        var assento = kpis.RowDefinitions.Count > 1;
        // The current row count shows which layout is active; returning on a match avoids
        // replacing row definitions on every bounds change.
        if (assento == apertado)
        {
            return;
        }

        kpis.RowDefinitions = apertado
            ? new RowDefinitions("Auto,16,Auto")
            : new RowDefinitions();

        var cartoes = kpis.Children.OfType<Border>().ToList();
        for (var i = 0; i < cartoes.Count; i++)
        {
            // Narrow: two cards per row in rows 0 and 2, with row 1 as the 16-unit gap, at columns
            // 0 and 4 spanning three each; e.g. card 3 lands in row 2, column 4. Wide: all cards
            // in row 0 at columns 0, 2, 4 and 6.
            Grid.SetRow(cartoes[i], apertado ? i / 2 * 2 : 0);
            Grid.SetColumn(cartoes[i], apertado ? (i % 2) == 0 ? 0 : 4 : i * 2);
            Grid.SetColumnSpan(cartoes[i], apertado ? 3 : 1);
        }
    }

    private static void ArrumarALegenda(Grid grade, Control legenda, Control anel)
    {
        if (grade.Bounds.Width <= 0)
        {
            return;
        }

        // The legend drops below when the width beside a visible, measured ring, minus 20, is
        // under 260; e.g. a 500 grid and a 280 ring leave 200, so it moves. A hidden ring keeps it
        // beside.
        var apertada = anel is { IsVisible: true, Bounds.Width: > 0 }
            && grade.Bounds.Width - anel.Bounds.Width - 20 < LarguraMinimaDaLegenda;

        var (linha, coluna, extensao, margem) = apertada
            ? (1, 0, 3, new Thickness(0, 4, 0, 0))
            : (0, 2, 1, default(Thickness));

        // Runs before the early return, so the ring's scale follows its current width even when
        // the legend stays put.
        ArrumarARosca(anel, apertada);

        if (Grid.GetRow(legenda) == linha && Grid.GetColumn(legenda) == coluna)
        {
            return;
        }

        Grid.SetRow(legenda, linha);
        Grid.SetColumn(legenda, coluna);
        Grid.SetColumnSpan(legenda, extensao);
        legenda.Margin = margem;
    }

    private static void ArrumarARosca(Control anel, bool embaixo)
    {
        if (anel.Parent is not LayoutTransformControl caixa)
        {
            return;
        }

        // Caps the ring at 124 wide when the legend is below; e.g. width 280 gives 124/280 ≈
        // 0.443, otherwise 1.
        var escala = embaixo && anel.Bounds.Width > TamanhoDaRoscaComALegendaEmbaixo
            ? TamanhoDaRoscaComALegendaEmbaixo / anel.Bounds.Width
            : 1;

        // A missing transform counts as scale 1; the tolerance stops an equal scale from being
        // reassigned, and scale 1 clears the transform.
        if (Math.Abs(((caixa.LayoutTransform as ScaleTransform)?.ScaleX ?? 1) - escala) > 0.001)
        {
            caixa.LayoutTransform = escala < 1 ? new ScaleTransform(escala, escala) : null;
        }

        Grid.SetColumnSpan(caixa, embaixo ? 3 : 1);
        caixa.HorizontalAlignment = embaixo ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    }

    private void Ligar()
    {
        // Any other data context, null included, leaves the charts unbound.
        if (DataContext is not CockpitViewModel vm)
        {
            return;
        }

        Desenhador.Ligar(this, "TelaComposicao", vm.GraficoComposicao, 280);
        Desenhador.Ligar(this, "TelaBarraComposicao", vm.GraficoBarraComposicao, 92);
        Desenhador.Ligar(this, "TelaEvolucaoCockpit", vm.Relatorios.GraficoPatrimonio, 280);
        Desenhador.Ligar(this, "TelaFluxoCockpit", vm.Relatorios.GraficoFluxo, 280);
        Desenhador.Ligar(this, "TelaTendenciaCockpit", vm.Relatorios.GraficoTendencia, AlturaDaTendencia);
        // Donut and company charts may not exist yet; the handler below binds them once the view
        // model raises their properties.
        LigarDonuts(vm);
        LigarEmpresas(vm);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(CockpitViewModel.DespesasNoInicio)
                or nameof(CockpitViewModel.ReceitasNoInicio))
            {
                LigarDonuts(vm);
            }

            if (e.PropertyName == nameof(CockpitViewModel.RelatoriosDasEmpresasNoInicio))
            {
                LigarEmpresas(vm);
            }
        };
    }

    private void LigarEmpresas(CockpitViewModel vm)
    {
        if (_empresasLigadas || vm.RelatoriosDasEmpresasNoInicio is not { } empresas)
        {
            return;
        }

        _empresasLigadas = true;
        Desenhador.Ligar(this, "TelaEvolucaoEmpresas", empresas.GraficoPatrimonio, 280);
        Desenhador.Ligar(this, "TelaFluxoEmpresas", empresas.GraficoFluxo, 280);
    }

    private void LigarDonuts(CockpitViewModel vm)
    {
        if (!_despesasLigadas && vm.DespesasNoInicio is { } despesas)
        {
            _despesasLigadas = true;
            Desenhador.Ligar(this, "TelaDespesasCockpit", despesas.Grafico, 280);
        }

        if (!_receitasLigadas && vm.ReceitasNoInicio is { } receitas)
        {
            _receitasLigadas = true;
            Desenhador.Ligar(this, "TelaReceitasCockpit", receitas.Grafico, 280);
        }
    }
}
