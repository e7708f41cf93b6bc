using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>A bolinha da cor de uma fatia ou série na legenda: um círculo cheio da <c>Cor</c> (hex).</summary>
public sealed class BolinhaDaCor : Control
{
    public static readonly StyledProperty<string?> CorProperty =
        AvaloniaProperty.Register<BolinhaDaCor, string?>(nameof(Cor));

    public string? Cor
    {
        get => GetValue(CorProperty);
        set => SetValue(CorProperty, value);
    }

    static BolinhaDaCor() => AffectsRender<BolinhaDaCor>(CorProperty);

    public override void Render(DrawingContext contexto)
    {
        if (!Color.TryParse(Cor, out var cor)) return;
        var raio = Math.Min(Bounds.Width, Bounds.Height) / 2;
        contexto.DrawEllipse(new SolidColorBrush(cor), null, new Point(Bounds.Width / 2, Bounds.Height / 2), raio, raio);
    }
}
