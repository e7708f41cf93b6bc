using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace BRABELIX.App.Views;

/// <summary>
/// Leva à vista um controle da tela achado pelo AutomationId (o editor da baixa, a pergunta da
/// ligação…): só os visíveis contam, porque a mesma tela guarda cópias escondidas.
/// </summary>
public static class TrazerAVista
{
    /// <summary>O primeiro descendente visível com o AutomationId, ou null.</summary>
    public static Control? Visivel(Control raiz, string automationId)
        => raiz.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => c.IsEffectivelyVisible && AutomationProperties.GetAutomationId(c) == automationId);

    /// <summary>Rola até o controle; sem controle, nada acontece.</summary>
    public static void Trazer(Control? alvo) => alvo?.BringIntoView();
}
