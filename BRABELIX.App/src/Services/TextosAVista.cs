using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace BRABELIX.App.Services;

// O conteúdo que uma janela mostra de fato: cada texto visível, linha por linha, com a
// posição na janela — `(x, y, texto)`. O levantamento RESPEITA A VISIBILIDADE
// (`IsEffectivelyVisible` e opacidade): o que não aparece não vai com o conteúdo.
public static class TextosAVista
{
    /// <summary>O que <paramref name="v"/> DE FATO MOSTRA (ver <see cref="Linhas"/>).</summary>
    public static bool Aparece(Visual v)
    {
        // IsEffectivelyVisible already covers hidden ancestors; opacity is not part of it and is
        // checked separately.
        if (!v.IsEffectivelyVisible) return false;
        // Opacidade nula em qualquer ancestral esconde o controle.
        for (Visual? a = v; a is not null; a = a.GetVisualParent())
            if (a.Opacity <= 0) return false;
        return true;
    }

    /// <summary>O que a janela MOSTRA, linha por linha — <c>x</c>, <c>y</c> e o texto.</summary>
    public static IReadOnlyList<string> Linhas(Window janela)
    {
        var saida = new List<string>();
        foreach (var v in janela.GetVisualDescendants())
            if (v is TextBlock tb && Aparece(tb) && tb.Bounds.Width >= 1 && tb.Bounds.Height >= 1)
            {
                // Com `Inlines` o texto é a soma das runs.
                // O `y` é o de TOPO, relativo à janela.
                var texto = tb.Inlines is { Count: > 0 }
                    ? string.Concat(tb.Inlines.OfType<Run>().Select(r => r.Text))
                    : tb.Text;
                if (string.IsNullOrWhiteSpace(texto)) continue;
                // A null point means the block cannot be mapped to the window and it is skipped;
                // anything starting past the window's width or height is treated as not visible.
                var p = tb.TranslatePoint(default, janela);
                if (p is not { } ponto || ponto.Y > janela.Height || ponto.X > janela.Width) continue;
                // Tabs and newlines in the text become spaces so each entry stays one line with
                // exactly three tab-separated fields.
                saida.Add($"{(int)ponto.X}\t{(int)ponto.Y}\t{texto.Trim().Replace('\n', ' ').Replace('\t', ' ')}");
            }
        return saida;
    }
}
