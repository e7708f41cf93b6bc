using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App.ViewModels;
using BRABELIX.App.Services;
using System.Linq;

namespace BRABELIX.App.Views;

public partial class ExtratoView : UserControl
{
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Só arma o seletor se estiver NULO e mantém a referência entre visitas.
        if (DataContext is ExtratoViewModel vm && vm.Seletor is null)
        {
            // The top level can be null if the view is not yet rooted. A picker built here keeps
            // that null, and later attaches never replace it.
            vm.Seletor = new SeletorAvalonia(
                Avalonia.Controls.TopLevel.GetTopLevel(this));
        }
    }

    public ExtratoView()
    {
        // Loads the layout before handlers are attached, so the named sections exist when Aplicar
        // first runs.
        InitializeComponent();
        // Liga a linha da visão ao VM quando o DataContext chega/muda.
        DataContextChanged += (_, _) => LigarLinha();
        LigarLinhaDoAcumulado();
        // Liga o foco do modo Conferir.
        DataContextChanged += (_, _) => LigarOFocoDoModoConferir();
    }

    // Modo Conferir: quando o modo troca, põe o foco no seletor alvo da faixa
    // nova. O foco mora na VISÃO — o VM não tem acesso à árvore visual.
    private void LigarOFocoDoModoConferir()
    {
        if (DataContext is not ExtratoViewModel vm) return;
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ExtratoViewModel.ModoConferir)) return;
            // Despacha pra DEPOIS do layout: as linhas da faixa nova ainda nem
            // existem quando a propriedade muda.
            Dispatcher.UIThread.Post(() =>
            {
                // Se o elemento em foco está FORA desta página, não rouba o foco.
                if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not Control focado
                    || !this.IsVisualAncestorOf(focado) || focado.IsEffectivelyVisible)
                    return;
                // Picks the target by AutomationId: true goes to the statement balance control,
                // false goes to the control that opens reconciliation.
                var alvo = vm.ModoConferir ? "rec-saldo-extrato" : "extrato-conc-abrir";
                (this.GetVisualDescendants().OfType<Control>().FirstOrDefault(c =>
                    c.IsEffectivelyVisible && c.IsEffectivelyEnabled
                    && Avalonia.Automation.AutomationProperties.GetAutomationId(c) == alvo))
                    ?.Focus(Avalonia.Input.NavigationMethod.Tab);
            }, DispatcherPriority.Background);
        };
    }

    // Liga a linha da visão ao VM sempre que o DataContext muda.
    private void LigarLinha()
    {
        if (DataContext is not ExtratoViewModel vm) return;
        void Aplicar()
        {
            // The XAML-named fields are null until the layout is loaded, so this skips the update
            // rather than writing to missing sections.
            if (SecaoMais is null) return;
            SecaoImportacoes.IsVisible = vm.TemImportacoes;
            SecaoGrafico.IsVisible = vm.TemGrafico;
        }
        // Applies the current state at once, because PropertyChanged only reports later changes.
        Aplicar();
        vm.PropertyChanged += (_, e) =>
        {
            // Only the sections' visibility follows the view model here. (The paging and chart
            // points that an earlier design re-armed here — Paginador, PontoEm*, LinhasDoRefresh,
            // ContraRefresh — stand nowhere in this program.)
            if (e.PropertyName is nameof(ExtratoViewModel.TemImportacoes) or nameof(ExtratoViewModel.TemGrafico))
                Aplicar();
        };
    }
}
