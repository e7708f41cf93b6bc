namespace BRABELIX.App.Views;

using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;

/// <summary>Remover só a senha da base: pede a senha atual e a ciência de que a base ficará sem proteção própria.</summary>
public partial class RemoverSenhaView : UserControl
{
    public RemoverSenhaView()
    {
        this.InitializeComponent();
    }

    /// <inheritdoc />
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // The search is posted at Background priority so it runs after the template's descendants
        // exist; searching immediately could find nothing.
        base.OnAttachedToVisualTree(e);
        // Foco no campo Senha atual após o primeiro layout.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var c in this.GetVisualDescendants())
            {
                // Matches the AutomationId set on the password TextBox in the XAML, so renaming
                // that id silently stops the initial focus.
                if (c is Control ctrl && Avalonia.Automation.AutomationProperties.GetAutomationId(ctrl) == "remover-senha-atual")
                {
                    ctrl.Focus();
                    break;
                }
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }
}
