using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;

namespace BRABELIX.App.Views;

/// <summary>
/// Attached behaviour that shrinks a TextBlock's font to fit its width, stopping at Piso and
/// wrapping below it.
/// </summary>
public static class ValorQueCabe
{
    /// <summary>Quando ligado, encolhe o texto desta TextBlock para caber na largura da
    /// célula em vez de a cortar.</summary>
    public static readonly AttachedProperty<bool> AtivoProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>("Ativo", typeof(ValorQueCabe));

    public static bool GetAtivo(TextBlock t) => t.GetValue(AtivoProperty);
    public static void SetAtivo(TextBlock t, bool v) => t.SetValue(AtivoProperty, v);

    /// <summary>Corpo mínimo — abaixo disto, melhor quebrar a linha que encolher até ilegível.</summary>
    public const double Piso = 18;

    /// <summary>Folga entre o texto e as bordas da célula.</summary>
    public const double Respiro = 8;

    /// <summary>Estado por TextBlock, guardado FORA dela num <see cref="ConditionalWeakTable{TKey,TValue}"/>:
    /// o último texto ajustado e a largura esperada depois do ajuste.</summary>
    private static readonly ConditionalWeakTable<TextBlock, Estado> Ligados = new();

    static ValorQueCabe()
    {
        AtivoProperty.Changed.AddClassHandler<TextBlock>((t, e) =>
        {
            // Registers the handler once per TextBlock; turning the flag off later leaves it
            // attached.
            if (e.NewValue is not true || Ligados.TryGetValue(t, out _)) return;
            Ligados.Add(t, new Estado());
            // só reage à LARGURA: ao FontSize escrevê-lo lá, envenenaria a medida seguinte.
            t.PropertyChanged += (_, m) =>
            {
                // Sub-pixel width jitter is ignored, so layout rounding does not schedule another
                // fit.
                if (m.Property == Visual.BoundsProperty && m.OldValue is Rect a && m.NewValue is Rect b
                    && Math.Abs(a.Width - b.Width) < 0.5) return;
                if (m.Property == Visual.BoundsProperty || m.Property == TextBlock.TextProperty)
                    Dispatcher.UIThread.Post(() => Ajustar(t), DispatcherPriority.Render);
            };
        });
    }

    /// <summary>A largura de UMA linha sem envolver.</summary>
    static double Natural(TextBlock t, double corpo)
    {
        using var layout = new TextLayout(t.Text ?? "", new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch),
            corpo, t.Foreground, TextAlignment.Left, TextWrapping.NoWrap, null, null, FlowDirection.LeftToRight,
            double.PositiveInfinity, double.PositiveInfinity);
        return layout.WidthIncludingTrailingWhitespace;
    }

    internal static void Ajustar(TextBlock t)
    {
        var disponivel = t.Bounds.Width - t.Padding.Left - t.Padding.Right;
        if (disponivel <= 1 || string.IsNullOrEmpty(t.Text)) return;

        // nunca sobre o que JÁ foi escrito por nós: medir o próprio resultado mata o laço.
        var estado = Ligados.GetOrCreateValue(t);
        // Same text and about the same width we already sized for means this Bounds change came
        // from our own FontSize write, so re-measuring would only loop.
        if (estado.Texto == t.Text && Math.Abs(estado.Esperada - disponivel) < 1) return;
        // Local values are cleared first so FontSize reads the style's size again, not our last
        // shrunk size.
        if (t.IsSet(TextBlock.FontSizeProperty)) t.ClearValue(TextBlock.FontSizeProperty);
        if (t.IsSet(TextBlock.TextWrappingProperty)) t.ClearValue(TextBlock.TextWrappingProperty);

        var corpo = t.FontSize;
        var largura = Natural(t, corpo);
        // Fits with the margin, or overflows by under half a pixel: no change, and -1 means no
        // width is expected.
        if (largura <= disponivel - Respiro || Math.Abs(largura - disponivel) < 0.5)
        { estado.Esperada = -1; return; }   // cabe: a fonte do estilo fica onde está

        // em passos de meio ponto, com a folga descontada da largura disponível.
        var coube = Math.Floor(corpo * Math.Max(1, disponivel - Respiro) / largura * 2) / 2;
        estado.Texto = t.Text;
        // Expected width after the change, so the next Bounds event for it is skipped in Ajustar.
        estado.Esperada = largura * Math.Max(coube, Piso) / corpo;
        if (coube >= Piso)
        { if (coube < corpo) t.SetValue(TextBlock.FontSizeProperty, coube); return; }

        // nada mais cabe SEM QUEBRAR: no Piso e quebrando nos espaços dali.
        if (corpo > Piso) t.SetValue(TextBlock.FontSizeProperty, Piso);
        // Below the floor, the text keeps Piso and wraps at spaces instead of shrinking further.
        t.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
    }

    private sealed class Estado { public string? Texto; public double Esperada = -1; }
}
