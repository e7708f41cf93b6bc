using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace BRABELIX.App.Views;

/// <summary>
/// Dois filhos lado a lado, sem coluna morta: o primeiro se mede pelo conteúdo (Auto), o segundo
/// preenche o resto. Quando o espaço útil não cabe os dois na largura pedida, o segundo desce para a linha de
/// baixo e passa a ocupar a largura inteira da linha — sem crateras entre eles.
/// </summary>
public sealed class LadoALado : Panel
{
    public static readonly StyledProperty<double> EspacoProperty =
        AvaloniaProperty.Register<LadoALado, double>(nameof(Espaco), 12);

    /// <summary>Largura mínima pedida pelo segundo lado; abaixo dela ele desce para a linha de baixo.</summary>
    public static readonly StyledProperty<double> LarguraDoSegundoProperty =
        AvaloniaProperty.Register<LadoALado, double>(nameof(LarguraDoSegundo), 0);

    /// <summary>Espaço fixo do primeiro lado (ex.: a caixa de "ação" com largura pareada à da "descrição").</summary>
    public static readonly StyledProperty<double> LarguraDoPrimeiroProperty =
        AvaloniaProperty.Register<LadoALado, double>(nameof(LarguraDoPrimeiro), 0);

    public double Espaco
    {
        get => GetValue(EspacoProperty);
        set => SetValue(EspacoProperty, value);
    }

    public double LarguraDoSegundo
    {
        get => GetValue(LarguraDoSegundoProperty);
        set => SetValue(LarguraDoSegundoProperty, value);
    }

    public double LarguraDoPrimeiro
    {
        get => GetValue(LarguraDoPrimeiroProperty);
        set => SetValue(LarguraDoPrimeiroProperty, value);
    }

    /// <summary>Classe aplicada ao painel enquanto empilhado, para que estilos possam distinguir este estado.</summary>
    public const string ClasseEmpilhado = "empilhado";

    static LadoALado()
    {
        AffectsMeasure<LadoALado>(EspacoProperty, LarguraDoSegundoProperty, LarguraDoPrimeiroProperty);
    }

    /// <summary><c>true</c> enquanto está na linha de baixo. O estado dura só até o próximo layout.</summary>
    public bool Empilhado { get; private set; }

    /// <summary>Os dois primeiros filhos visíveis (o resto, se houver, é ignorado). Nada se o <c>Panel</c> fica vazio.</summary>
    private (Control? Primeiro, Control? Segundo) Par()
    {
        Control? primeiro = null, segundo = null;
        // Only the first two visible children count, in child order; hiding the first makes the
        // next visible child take its place.
        foreach (Control c in Children)
        {
            if (!c.IsVisible) continue;
            if (primeiro is null) primeiro = c;
            else if (segundo is null) segundo = c;
        }
        return (primeiro, segundo);
    }

    protected override Size MeasureOverride(Size disponivel)
    {
        // Hidden children are measured against a zero size so they take up no room, since Par
        // skips them and nothing else measures them.
        foreach (Control c in Children) if (!c.IsVisible) c.Measure(default);
        var (primeiro, segundo) = Par();
        if (primeiro is null) return default;
        primeiro.Measure(disponivel);
        if (segundo is null) { Marcar(empilhar: false); return primeiro.DesiredSize; }

        // O segundo desce quando a largura pedida pelo primeiro — LarguraDoPrimeiro, senão o que ele mede — mais o
        // espaço e a LarguraDoSegundo não cabe na largura disponível.
        double larguraQuePrecisa = LarguraDoPrimeiro > 0 ? LarguraDoPrimeiro : primeiro.DesiredSize.Width;
        // LarguraDoPrimeiro, when above zero, replaces the first child's measured width for this
        // decision only.
        double sobra = disponivel.Width - larguraQuePrecisa - Espaco;
        // With 400 available, a first width of 150 and Espaco 12, sobra is 238; a LarguraDoSegundo
        // of 240 stacks (238.5 < 240), 238 does not. The 0.5 allows for rounding, and an infinite
        // width never stacks.
        bool vaiPraBaixo = !double.IsInfinity(disponivel.Width) && sobra + 0.5 < LarguraDoSegundo;

        Marcar(empilhar: vaiPraBaixo);
        if (!vaiPraBaixo)
        {
            // Side by side, the second gets what is left after the first's measured width, the
            // same amount ArrangeOverride gives it; Math.Max keeps it from going below zero.
            double reserva = disponivel.Width - primeiro.DesiredSize.Width - Espaco;
            segundo.Measure(new Size(Math.Max(0, double.IsInfinity(reserva) ? double.PositiveInfinity : reserva), disponivel.Height));
            return new Size(primeiro.DesiredSize.Width + Espaco + segundo.DesiredSize.Width,
                            Math.Max(primeiro.DesiredSize.Height, segundo.DesiredSize.Height));
        }
        // Once stacked, the second takes the full width with unlimited height, so its height adds
        // to the first's plus Espaco.
        segundo.Measure(new Size(disponivel.Width, double.PositiveInfinity));
        return new Size(Math.Max(primeiro.DesiredSize.Width, segundo.DesiredSize.Width),
                        primeiro.DesiredSize.Height + Espaco + segundo.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var (primeiro, segundo) = Par();
        // Sem filho visível (ex.: antes da 1ª medida, quando a linha começa oculta) não há nada a posicionar.
        if (primeiro is null) return final;
        // Só um filho visível: ocupa a largura que pediu, limitada à disponível.
        if (segundo is null)
        {
            primeiro.Arrange(new Rect(0, 0, Math.Min(final.Width, primeiro.DesiredSize.Width), final.Height));
            return final;
        }
        // Relies on the Empilhado value set by the last measure; arranging without measuring first
        // would use an old layout decision.
        if (!Empilhado)
        {
            double compPrimeiro = primeiro.DesiredSize.Width;
            primeiro.Arrange(new Rect(0, 0, compPrimeiro, final.Height));
            segundo.Arrange(new Rect(compPrimeiro + Espaco, 0, Math.Max(0, final.Width - compPrimeiro - Espaco), final.Height));
        }
        else
        {
            // The first keeps its own height here, so the second can start just below it.
            primeiro.Arrange(new Rect(0, 0, Math.Min(final.Width, primeiro.DesiredSize.Width), primeiro.DesiredSize.Height));
            segundo.Arrange(new Rect(0, primeiro.DesiredSize.Height + Espaco,
                                     final.Width, Math.Max(0, final.Height - primeiro.DesiredSize.Height - Espaco)));
        }
        return final;
    }

    private void Marcar(bool empilhar)
    {
        Empilhado = empilhar;
        // The contains checks keep the class from being added twice and avoid needless class
        // change notifications on every measure.
        if (empilhar && !Classes.Contains(ClasseEmpilhado)) Classes.Add(ClasseEmpilhado);
        else if (!empilhar && Classes.Contains(ClasseEmpilhado)) Classes.Remove(ClasseEmpilhado);
    }
}
