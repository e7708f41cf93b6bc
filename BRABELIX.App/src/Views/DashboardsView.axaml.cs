/*
 * Hands five named chart areas of the view, with chart data from a DashboardsViewModel, to
 * Desenhador.Ligar each time the data context is set.
 */
using Avalonia.Controls;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class DashboardsView : UserControl
{
    public DashboardsView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => Ligar();
        // Also runs once now, covering a data context already present before the handler existed.
        Ligar();
    }

    private void Ligar()
    {
        // A null or other data context leaves the charts untouched.
        if (DataContext is not DashboardsViewModel vm)
        {
            return;
        }

        Desenhador.Ligar(this, "TelaComposicao", vm.Cockpit.GraficoComposicao, 280);
        Desenhador.Ligar(this, "TelaFluxo", vm.Relatorios.GraficoFluxo, 200);
        Desenhador.Ligar(this, "TelaPatrimonio", vm.Relatorios.GraficoPatrimonio, 200);
        Desenhador.Ligar(this, "TelaDespesas", vm.Despesas.Grafico, 280);
        Desenhador.Ligar(this, "TelaReceitas", vm.Receitas.Grafico, 280);
    }
}
