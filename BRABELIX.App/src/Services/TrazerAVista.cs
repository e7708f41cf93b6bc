using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace BRABELIX.App.Services;

/// <summary>Garante que a notificação ou o campo indicado por código fiquem <b>efetivamente visíveis</b>
/// dentro da rolagem da tela: as mensagens que apontam uma chave, uma variável, uma linha ou um valor
/// apontam também para onde ele está. Com o layout já montado, aplica o <b>menor ajuste possível</b>
/// de <see cref="ScrollViewer.Offset"/> em cada área rolável que cerca o campo — o que já é visível não
/// perde o lugar.</summary>
public static class TrazerAVista
{
    /// <summary>Folga mínima entre o topo da área visível e o campo, em px, para ele não encostar no
    /// cabeçalho fixo da rolagem — e ficar mais "encaixado" na tela.</summary>
    private const double Folga = 8;

    /// <summary>O campo de uma tela, pelo <b>identificador de automação estável</b>; <c>null</c> se não
    /// houver campo visível com esse id.</summary>
    public static Control? Visivel(Visual raiz, string automationId) =>
        raiz.GetVisualDescendants().OfType<Control>().FirstOrDefault(
            c => AutomationProperties.GetAutomationId(c) == automationId && c.IsEffectivelyVisible);

    /// <summary>Garante que o campo <paramref name="alvo"/> esteja efetivamente visível dentro da área
    /// rolável que o cerca. No-op se o alvo estiver oculto num dos ancestrais (<see cref="Visual.IsEffectivelyVisible"/>).</summary>
    public static void Trazer(Control alvo)
    {
        // A hidden or null target is left as it is, since scrolling to it would move the view for
        // nothing.
        if (alvo is null || !alvo.IsEffectivelyVisible) return;
        // A partir do TopLevel - os ajustes da tela (Margin/MaxWidth/Top) podem empurrar o campo
        // para baixo só depois da armação; medir do alvo calcularia as coordenadas antes de eles
        // valerem, e a folga sairia a menor para cima.
        (TopLevel.GetTopLevel(alvo) ?? (Layoutable)alvo).UpdateLayout();
        // The list is taken once, so each enclosing viewer is adjusted from the innermost outward,
        // each after the layout left by the previous one.
        foreach (var viewer in alvo.GetVisualAncestors().OfType<ScrollViewer>().ToList())
        {
            var topo = alvo.TranslatePoint(new Point(0, 0), viewer);
            if (topo is null) continue;
            var posicao = topo.Value;
            double alturaDoAlvo = alvo.Bounds.Height;
            double alturaVisivel = viewer.Viewport.Height;
            double ajuste = 0;
            // If the bottom overflows, scroll down only enough to show it plus Folga, but never so
            // far that the top rises above Folga. Example: Y=500, height 40, viewport 400 gives
            // min(148, 492) = 148.
            if (posicao.Y + alturaDoAlvo > alturaVisivel - Folga)
                ajuste = System.Math.Min(posicao.Y + alturaDoAlvo - alturaVisivel + Folga, posicao.Y - Folga); // desce só o bastante
            // A top above Folga takes priority, so a field taller than the view shows its top.
            if (posicao.Y < Folga)
                ajuste = posicao.Y - Folga; // sobe até o campo encaixar no topo da área visível
            // Shifts under half a pixel are skipped to avoid layout passes for no visible change.
            if (System.Math.Abs(ajuste) < 0.5) continue;
            // The offset is clamped to 0..(extent - viewport); with content shorter than the view
            // the maximum is 0.
            double maximo = System.Math.Max(0, viewer.Extent.Height - alturaVisivel);
            viewer.Offset = new Vector(viewer.Offset.X, System.Math.Clamp(viewer.Offset.Y + ajuste, 0, maximo));
            viewer.UpdateLayout(); // cada ajuste de offset passa pelo layout
        }
    }
}
