using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class RelatoriosView : UserControl
{
    // Os dois transformes que prendem as colunas-chave na borda. Reutilizados em todas as recriações da grade:
    // assim a varredura do rolar vê, a cada vez, o mesmo objeto já colado — sem reposição, sem tremor.
    private readonly TranslateTransform _fixaNome = new();
    private readonly TranslateTransform _fixaTotal = new();

    /// <summary>As linhas das listas da página, montadas pelo código (CriarLinha*).</summary>
    public static readonly FuncDataTemplate<LinhaFluxo> ModeloDoFluxo = new((_, _) => CriarLinhaFluxo());
    public static readonly FuncDataTemplate<LinhaGasto> ModeloDoGasto = new((_, _) => CriarLinhaGasto());
    public static readonly FuncDataTemplate<LinhaPatrimonio> ModeloDoPatrimonio = new((_, _) => CriarLinhaPatrimonio());
    public static readonly FuncDataTemplate<NoDoFluxoVM> ModeloDaSaidaDoSankey = new((_, _) => CriarLinhaSankeySaida());
    public static readonly FuncDataTemplate<LinhaDaGradeVM> ModeloDaGrade = new((_, _) => CriarLinhaGrade());
    public static readonly FuncDataTemplate<object> ModeloDoCabecalho = new((_, _) => CriarCabecalhoGrade());
    public static readonly FuncDataTemplate<object> ModeloDaCelula = new((_, _) => CriarCelulaGrade());
    public static readonly FuncDataTemplate<CategoriaDaEvolucaoVM> ModeloDaCategoriaDaEvolucao = new((_, _) => CriarCategoriaEvolucao());
    public static readonly FuncTemplate<Panel?> PainelDasCelulas = new(() => CriarPainelHorizontal());
    public static readonly FuncTemplate<Panel?> PainelQueQuebra = new(() => CriarPainelQuebra());

    public RelatoriosView()
    {
        InitializeComponent();
        // Ao entrar na janela, a página ganha o seletor nativo da janela, se ainda não tiver um.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is RelatoriosViewModel r
                && r.Seletor is null)
            {
                r.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
            }
        };

        // Binding runs now and again on every DataContext change. Any other view model type is
        // ignored.
        DataContextChanged += (_, _) => Ligar();
        Ligar();

        // Abriu pedindo o fluxo? Então leva a seção "Fluxo" à vista, depois de a página estar montada.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is RelatoriosViewModel r && r.AbrirNoFluxo)
                Dispatcher.UIThread.Post(() =>
                {
                    var secao = this.FindControl<Border>("SecaoFluxo");
                    secao?.BringIntoView();
                }, DispatcherPriority.Loaded);
        };

        // If the scroll viewer is not found by name, the columns simply stay unpinned.
        var rolagem = this.FindControl<ScrollViewer>("RolagemDaGrade");
        if (rolagem is not null)
        {
            rolagem.ScrollChanged += (_, _) => FixarAsColunas(rolagem);
            // As colunas são montadas a cada recriação da tabela — e isso acontece junto do layout. Reconfere ali.
            rolagem.LayoutUpdated += (_, _) => FixarAsColunas(rolagem);
        }
    }

    /// O deslocamento horizontal de cada coluna: a de nomes segue a rolagem; a do total, só o bastante para ficar visível.
    public static (double Esquerda, double Direita) DeslocamentoDasColunas(
        double rolou, double visivel, double inteiro) =>
        (rolou, Math.Min(0, rolou + visivel - inteiro));

    /// Prende cada coluna-chave na sua borda: desloca as próprias células, como uma coluna congelada faz.
    private void FixarAsColunas(ScrollViewer rolagem)
    {
        var (segueNome, segueTotal) = DeslocamentoDasColunas(
            rolagem.Offset.X, rolagem.Viewport.Width, rolagem.Extent.Width);
        // Um transforme por coluna, e a mesma instância a cada recriação: todas as células da coluna
        // acompanham a rolagem juntas.
        if (_fixaNome.X != segueNome)
            _fixaNome.X = segueNome;
        if (_fixaTotal.X != segueTotal)
            _fixaTotal.X = segueTotal;
        foreach (var celula in rolagem.GetVisualDescendants().OfType<Control>())
        {
            // The reference check skips cells that already hold the shared transform. Only rebuilt
            // cells get reassigned, and a name cell never takes the total transform.
            if (celula.Classes.Contains("grade-fixa-nome") && !ReferenceEquals(celula.RenderTransform, _fixaNome))
                celula.RenderTransform = _fixaNome;
            else if (celula.Classes.Contains("grade-fixa-total") && !ReferenceEquals(celula.RenderTransform, _fixaTotal))
                celula.RenderTransform = _fixaTotal;
        }
    }

    /// Pluga cada tela da página "Relatórios" ao gráfico que ela exibe.
    private void Ligar()
    {
        if (DataContext is not RelatoriosViewModel r)
            return;
        Desenhador.Ligar(this, "TelaFluxo", r.GraficoFluxo, 280);
        Desenhador.Ligar(this, "TelaPatrimonio", r.GraficoPatrimonio, 280);
        Desenhador.Ligar(this, "TelaSankey", r.GraficoSankey, 280);
        Desenhador.Ligar(this, "TelaTendencia", r.GraficoTendencia, 160);
        Desenhador.Ligar(this, "TelaEvolucao", r.GraficoEvolucao, 280);
    }
}
