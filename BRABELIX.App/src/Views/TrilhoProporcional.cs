using Avalonia;
using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>
/// Trilho de barras proporcionais: cada filho ocupa, na horizontal, a <c>Fracao</c> da largura do
/// trilho a partir do ponto <c>Inicio</c> (ambos de 0 a 1), com a altura toda. Um filho sem
/// <c>Fracao</c> guarda a própria largura (uma marca) e fica em <c>Inicio</c>, sem passar da borda.
/// </summary>
public sealed class TrilhoProporcional : Panel
{
    public static readonly AttachedProperty<double> FracaoProperty =
        AvaloniaProperty.RegisterAttached<TrilhoProporcional, Control, double>("Fracao", double.NaN);

    public static readonly AttachedProperty<double> InicioProperty =
        AvaloniaProperty.RegisterAttached<TrilhoProporcional, Control, double>("Inicio");

    public static double GetFracao(Control c) => c.GetValue(FracaoProperty);
    public static void SetFracao(Control c, double fracao) => c.SetValue(FracaoProperty, fracao);
    public static double GetInicio(Control c) => c.GetValue(InicioProperty);
    public static void SetInicio(Control c, double inicio) => c.SetValue(InicioProperty, inicio);

    static TrilhoProporcional()
    {
        AffectsParentArrange<TrilhoProporcional>(FracaoProperty, InicioProperty);
        AffectsParentMeasure<TrilhoProporcional>(FracaoProperty, InicioProperty);
    }

    private static double Limitar(double v) => double.IsNaN(v) ? 0 : Math.Clamp(v, 0, 1);

    protected override Size MeasureOverride(Size disponivel)
    {
        double altura = 0;
        foreach (var filho in Children)
        {
            filho.Measure(disponivel);
            altura = Math.Max(altura, filho.DesiredSize.Height);
        }
        return new Size(double.IsInfinity(disponivel.Width) ? 0 : disponivel.Width, altura);
    }

    protected override Size ArrangeOverride(Size final)
    {
        foreach (var filho in Children)
        {
            var fracao = GetFracao(filho);
            var largura = double.IsNaN(fracao) ? filho.DesiredSize.Width : Limitar(fracao) * final.Width;
            var esquerda = Math.Min(Limitar(GetInicio(filho)) * final.Width, Math.Max(0, final.Width - largura));
            filho.Arrange(new Rect(esquerda, 0, largura, final.Height));
        }
        return final;
    }
}
