using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace BRABELIX.Tests.App.Views;

/// <summary>O controle da janela pelo AutomationId, depois de a fila da UI e o layout correrem.</summary>
public static class ControleNaJanela
{
    public static T Controle<T>(this Window janela, string id) where T : Control
    {
        Dispatcher.UIThread.RunJobs();
        janela.UpdateLayout();
        return janela.GetVisualDescendants().OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);
    }
}
