namespace BRABELIX.App.Views;

using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

/// <summary>
/// Rótulo de um item da NAVEGAÇÃO LATERAL. Quebra no limite das PALAVRAS
/// quando TODA palavra cabe sozinha na largura disponível; se alguma palavra
/// não cabe, fica numa linha só (<c>NoWrap</c>) em vez de partir a palavra.
/// </summary>
public sealed class RotuloDaLateral : TextBlock
{
    /// <summary>
    /// The style key is TextBlock, so the theme's TextBlock styles apply to this subclass as well.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(TextBlock);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Wrap só quando TODA PALAVRA cabe numa linha na largura disponível;
        // caso contrario NoWrap, para nao partir palavra no meio.

        var quebra = TextWrapping.Wrap;
        // Padding is taken off because the text only gets the width inside it.
        var largura = availableSize.Width - Padding.Left - Padding.Right;
        // Infinite width, empty text or a width of zero or less keeps Wrap. Distinct measures a
        // repeated word only once.
        if (!double.IsInfinity(largura)
            && Text is { Length: > 0 } t
            && largura > 0
            && !t.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                 .Distinct()
                 .All(p => CabeNumaLinha(p, largura)))
        {
            quebra = TextWrapping.NoWrap;
        }
        // The value is written only when it changes, because each write triggers a new measure.
        // SetCurrentValue changes the current value without replacing a binding or style setter.
        if (TextWrapping != quebra)
            SetCurrentValue(TextWrappingProperty, quebra);

        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Mede a palavra com quebra na largura informada, com a fonte deste rótulo:
    /// cabe se ocupa uma linha só.
    /// </summary>
    private bool CabeNumaLinha(string palavra, double largura)
    {
        using var probe = new TextLayout(
            palavra, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize, Foreground, TextAlignment.Left, TextWrapping.Wrap,
            null, null, FlowDirection.LeftToRight, largura);
        // A word wider than the given width breaks into two or more lines, so more than one line
        // means it does not fit.
        return probe.TextLines.Count <= 1;
    }

    private double LarguraDe(string palavra)
    {
        using var probe = new TextLayout(
            palavra, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize, Foreground, TextAlignment.Left, TextWrapping.NoWrap,
            null, null, FlowDirection.LeftToRight, double.PositiveInfinity);
        return probe.WidthIncludingTrailingWhitespace;
    }
}
