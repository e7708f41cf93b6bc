using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Styling;

namespace BRABELIX.App.Services;

/// <summary>As transições do sistema. Todas respeitam o <see cref="TemaDaCasa"/>: com as animações
/// desligadas, nada se move.</summary>
public static class Transicoes
{
    /// <summary>A troca de tela — fade cruzado. Com as animações desligadas, a troca é corte seco.</summary>
    public static IPageTransition? DaTrocaDeTela() =>
        TemaDaCasa.AnimacoesLigadas ? new CrossFade(TemaDaCasa.DuracaoDaTrocaDeTela) : null;

    /// <summary>Liga a troca de tela no hospedeiro de uma casca.</summary>
    public static void Hospedeiro(TransitioningContentControl hospedeiro)
        => hospedeiro.PageTransition = DaTrocaDeTela();

    /// <summary>Propriedade anexada que marca um <see cref="TextBlock"/> como <b>número carimbado</b>.
    /// Quando marcado, qualquer troca de um texto não vazio repõe o número com uma <b>substituição seca
    /// e rápida</b> (ver <see cref="NumeroSuave"/>).</summary>
    public static readonly AttachedProperty<bool> NumeroQueMudaProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>("NumeroQueMuda", typeof(Transicoes), false);

    static Transicoes()
    {
        // Registered once per process in the static constructor, so every TextBlock is watched but
        // only those marked react. A first fill from empty or null never pulses; only a real
        // change from a non-empty text does.
        TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>((t, e) =>
        {
            if (GetNumeroQueMuda(t) && e.OldValue is string antes && antes.Length > 0 && antes != e.NewValue as string)
                NumeroSuave(t);
        });
    }

    /// <summary>Leitura da propriedade <see cref="NumeroQueMudaProperty"/>. Usada no binding XAML.</summary>
    public static bool GetNumeroQueMuda(TextBlock t) => t.GetValue(NumeroQueMudaProperty);

    /// <summary>Escrita da propriedade <see cref="NumeroQueMudaProperty"/>.</summary>
    public static void SetNumeroQueMuda(TextBlock t, bool v) => t.SetValue(NumeroQueMudaProperty, v);

    /// <summary>Substituição SECA do número quando o texto troca: a opacidade parte de 0.25 e volta a 1
    /// na duração do <see cref="TemaDaCasa"/>, com <b>CubicEaseOut</b>. <b>Sem slide</b> — o número
    /// fica imóvel e pisca uma vez.</summary>
    public static void NumeroSuave(Visual numero)
    {
        // With animations off the number changes with no fade at all.
        if (!TemaDaCasa.AnimacoesLigadas) return;
        // Opacity starts at 0.25 and returns to 1 with CubicEaseOut, so most of the recovery
        // happens early and the number never moves.
        var animacao = new Animation
        {
            Duration = TemaDaCasa.DuracaoDoNumero,
            Easing = new CubicEaseOut(),
            Children =
            {
                new KeyFrame { Cue = new Cue(0.0), Setters = { new Setter(Visual.OpacityProperty, 0.25) } },
                new KeyFrame { Cue = new Cue(1.0), Setters = { new Setter(Visual.OpacityProperty, 1.0) } },
            },
        };
        // Not awaited: the pulse runs alone, and a new change simply starts another animation on
        // the same visual.
        animacao.RunAsync(numero);
    }
}
