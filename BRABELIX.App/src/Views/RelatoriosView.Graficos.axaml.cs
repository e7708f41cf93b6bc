using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.ViewModels;
using BRABELIX.Contracts;
using BRABELIX.Motores;

namespace BRABELIX.App.Views;

/// <summary>
/// Relatórios do exercício. Grid consolidado categoria×mês — UMA query batch via
/// DispontoConsolidadoRepositorio.ObterPorExercicio (sem N+1 por mês). Linhas classificadas
/// pelo classificador determinístico. Cálculo LIVRE: continua funcionando mesmo sem AnaliseAPie
/// (types de gráfico sugeridos apenas quando isIaConfigurada).
///
/// ADR-0025: Charts (LiveChartsCore.SkiaSharpView.Avalonia) — 2 gráficos:
///  <list type="bullet">
///    <item><b>Evolução Mensal</b>: CartesianChart + LineSeries + DateTimeAxis (34 meses, pt-PT full)</item>
///    <item><b>Distribuição 2031</b>: PieChart + PieSeries grande (inst=$ vs outras=pontos, top 5)</item>
///  </list>
/// </summary>
public partial class RelatoriosView : UserControl
{
    private DateTime _mesReferencia = DateTime.Today;

    /// <summary>Atualiza a tela a cada carga (chamado pelo construtor). The view model is the
    /// navigator's; a «DataContext = new RelatoriosViewModel()» that replaced it stood here.</summary>
    private void LigarAtualizacao()
    {
        // Loaded can fire each time the control is attached, so AtualizarTela has to rebuild
        // everything from scratch.
        Loaded += (_, _) => AtualizarTela();
    }

    /// <summary>Atualiza o headerbar, o contexto da sessão (exercício + servidor) e os gráficos.</summary>
    public void AtualizarTela()
    {
        // The cast yields null if DataContext has been replaced. Both filling methods accept null
        // and return early in that case.
        var vm = DataContext as RelatoriosViewModel;
        PreencherHeaderbar(vm);
        PreencherContexto(vm);
        // Charts das Tabelas: carrega os dados e monta./ limpa as series.
        if (vm is not null && vm.GradeChartsPronto)
        {
            // MontarCharts sets PieSerie.Values first, and MontarGraficos then sets
            // PieSerie.ItemsSource from the grouped data.
            MontarCharts(vm);
            MontarGraficos(vm);
        }
        else
        {
            // Limpar as séries de charts e evolução
            if (BarSerie is not null) BarSerie.Values = System.Array.Empty<int>();
            if (LegendaGrupos is not null) LegendaGrupos.ItemsSource = System.Array.Empty<GraficoItem>();
            if (LineSerie is not null) LineSerie.Values = System.Array.Empty<double>();
            if (PieSerie is not null) PieSerie.Values = System.Array.Empty<double>();
            // Limpar as views de vôos/evolução
            if (TabelaVoos is not null) TabelaVoos.ItemsSource = System.Array.Empty<VooResumoItem>();
            if (EvolucaoGrade is not null) EvolucaoGrade.ItemsSource = null;
        }
    }

    // ===== Charts (ADR-0025) =====

    /// <summary>
    /// Monta os 2 gráficos a partir dos dados mensais + snapshot 2031.
    /// Chamado de AtualizarTela quando GradeChartsPronto == true.
    /// </summary>
    private void MontarCharts(RelatoriosViewModel vm)
    {
        var meses = vm.MesesCharts;
        var snap = vm.SnapshotCharts;

        // === Gráfico 1: Evolução Mensal (CartesianChart + LineSeries + DateTimeAxis) ===
        if (LineSerie is not null)
        {
            var linhaSerie = new List<double>();
            foreach (var m in meses)
                linhaSerie.Add(m.Pontos ?? 0);
            if (linhaSerie.Count > 24)
                linhaSerie = linhaSerie.Skip(linhaSerie.Count - 24).ToList();
            LineSerie.Values = linhaSerie;
        }

        // DateTimeAxis: labels pt-PT (Jan/26, Fev/26...), full, limitado aos últimos 24
        var labels = new List<string>();
        foreach (var m in meses)
            labels.Add(new DateTime(m.Ano, m.Mes, 1)
                .ToString("MMM/yy", new CultureInfo("pt-PT")));
        // Only the last 24 month labels are kept, so with 30 months the first 6 are skipped.
        if (labels.Count > 24)
            labels = labels.Skip(labels.Count - 24).ToList();
        if (EvolucaoXAxis is not null)
            EvolucaoXAxis.Labels = labels;

        // === Gráfico 2: Distribuição do exercício — PieSeries grande (ADR-0025) ===
        var inst = snap.TotalInst;
        var outras = snap.TotalOutras;

        if (PieSerie is not null)
        {
            // Renderiza como 2 fatias: Instalação vs Outras
            var fatiaInst = (inst != 0m ? (double)inst : 0d);
            var fatiaOutras = (outras != 0m ? (double)outras : 0d);

            var pieValues = new List<double>();
            // The pie gets two slots per side, larger total first, and only totals above zero get
            // a slot. When both totals are equal, including both zero, the list stays empty and
            // the pie is cleared. For example, inst 300 and outras 100 give [300, 0, 0, 100].
            if (fatiaInst > fatiaOutras)
            {
                if (fatiaInst > 0) { pieValues.Add(fatiaInst); pieValues.Add(0); }
                if (fatiaOutras > 0) { pieValues.Add(0); pieValues.Add(fatiaOutras); }
            }
            else if (fatiaOutras > fatiaInst)
            {
                if (fatiaOutras > 0) { pieValues.Add(fatiaOutras); pieValues.Add(0); }
                if (fatiaInst > 0) { pieValues.Add(0); pieValues.Add(fatiaInst); }
            }
            PieSerie.Values = pieValues;
        }

        // Top 5 agrupadores por internamente (fallback)
        if (AgrupadoresChart is not null)
        {
            // Null Pontos count as 0, and lines at or below zero are dropped after sorting. The
            // result can therefore hold fewer than 5 items, or none.
            var ordenados = vm.Linhas
                .Where(l => l.TemValor)
                .OrderByDescending(l => l.Pontos ?? 0)
                .Where(l => (l.Pontos ?? 0) > 0)
                .Take(5)
                .Select(l => new AgrupadorItem(
                    l.TelaDetalhe,
                    l.Pontos ?? 0))
                .ToList();
            AgrupadoresChart.ItemsSource = ordenados;
        }
    }

    /// <summary>
    /// Monta os gráficos da aba «Relatório OIC» a partir de Linhas + SnapshotCharts.
    /// Chamado de MontarCharts quando os dados estão prontos.
    /// </summary>
    private void MontarGraficos(RelatoriosViewModel vm)
    {
        var linhas = vm.Linhas;
        if (BarSerie is not null)
        {
            // Lines are grouped by TelaDetalhe, then Internamente, then "Sem grupo". Keys that
            // differ only in letter case are merged into one group, and the rows in that group
            // have their Pontos summed, with null counted as 0.
            var grupos = linhas
                .Where(l => l.TemValor && l.Rotulo is not "Total de pontos")
                .GroupBy(l => l.TelaDetalhe ?? l.Internamente ?? "Sem grupo", StringComparer.OrdinalIgnoreCase)
                .Select(x => new GraficoItem(x.Key, System.Convert.ToDecimal(x.Sum(r => r.Pontos ?? 0))))
                .Where(x => x.Valor > 0)
                .OrderByDescending(x => x.Valor)
                .ToList();

            // Groups past MaxCategorias are folded into one "Outros" entry holding their sum. With
            // a limit of 5 and 8 groups, the 5 largest stay and the last 3 are summed, so the
            // chart has 6 bars. Because the list is already sorted, "Outros" always comes last.
            if (grupos.Count > GraficosEstilo.MaxCategorias)
            {
                var resto = grupos.Skip(GraficosEstilo.MaxCategorias).ToList();
                grupos = grupos.Take(GraficosEstilo.MaxCategorias).ToList();
                grupos.Add(new GraficoItem("Outros",
                    System.Convert.ToDecimal(resto.Sum(r => r.Valor))));
            }
            var cores = GraficosEstilo.Cores;
            // Colours cycle through GraficosEstilo.Cores by position. With 4 colours, the group at
            // index 5 gets colour 1.
            for (var i = 0; i < grupos.Count; i++)
                grupos[i] = grupos[i] with { Cor = cores[i % cores.Length] };

            BarSerie.ItemsSource = grupos;
            BarSerie.ValorExtractor = g => g.Valor;
            BarSerie.CategoriaExtractor = g => g.Nome;
            BarSerie.CorExtractor = g => g.Cor;
            BarSerie.CriticoExtractor = _ => false;

            if (LegendaGrupos is not null)
                LegendaGrupos.ItemsSource = grupos;

            // Pie/Donut: mesmos dados agrupados
            if (PieSerie is not null)
                PieSerie.ItemsSource = grupos;
        }
    }

    /// <summary>Número de linhas visíveis (filtra vazias). ADR-0025: nunca usar *.Count diretamente em projeções de DataTemplate.</summary>
    public int LinhasVisiveisCount => CalculoService.FiltrarLinhasVazias(_vm.Linhas).Count;

    /// <summary>
    /// This cast throws if DataContext is null or is not a RelatoriosViewModel. LinhasVisiveisCount
    /// depends on the view model set in the constructor.
    /// </summary>
    private RelatoriosViewModel _vm => (RelatoriosViewModel)DataContext!;

    /// <summary>Item tipado para o grafico de barras dos agrupamentos (ADR-0025).</summary>
    private readonly record struct AgrupadorItem(string? Tela, decimal Pontos);

    /// <summary>Monta o cabeçalho de navegacao + barra de contexto sticky antes da grade.</summary>
    private void PreencherHeaderbar(object? contexto)
    {
        if (contexto is not RelatoriosViewModel vm) return;
        // The reference month is read again from the view model on every refresh.
        _mesReferencia = vm.MesReferenciaParaAbrir;
        var mes = new DateTime(_mesReferencia.Year, _mesReferencia.Month, 1)
            .ToString("MMMM 'de' yyyy", new CultureInfo("pt-PT"));

        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        var texto = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texto.Children.Add(new TextBlock
        {
            Text = "Análise computacional",
            Classes = { "cabecalho-grade", "destaque" },
            TextAlignment = Avalonia.Media.TextAlignment.Start,
        });
        texto.Children.Add(new TextBlock
        {
            Text = mes,
            Classes = { "cabecalho-grade", "secundario" },
            TextAlignment = Avalonia.Media.TextAlignment.Start,
            Margin = new Avalonia.Thickness(0, 1, 0, 0),
        });
        header.Children.Add(texto);
        // The header is cleared before it is added, so repeated refreshes do not stack copies.
        CabecalhoForm.Children.Clear();
        CabecalhoForm.Children.Add(header);
        Grid.SetColumn(CabecalhoForm, 0);
    }

    /// <summary>Monta a barra de contexto sticky (exercício + nº do servidor).</summary>
    private void PreencherContexto(object? contexto)
    {
        // The context bar is cleared before the type check, so a missing view model leaves it
        // empty rather than stale.
        TarjasContexto.Children.Clear();
        if (contexto is not RelatoriosViewModel vm) return;
        TarjasContexto.Children.Add(
            new Avalonia.Controls.StackPanel
            {
                Spacing = 2,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    new Avalonia.Controls.TextBlock
                    {
                        Text = "Contexto da sessão",
                        Classes = { "legenda-barra" },
                    },
                    new Avalonia.Controls.TextBlock
                    {
                        Text = vm.Exercicio.Tarja,
                        Classes = { "secundario" },
                    },
                },
            });
    }
}
