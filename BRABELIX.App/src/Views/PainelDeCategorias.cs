using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRABELIX.App.Views;

// Pintor do agrupamento por categoria: cada bloco ocupa o espaço de que precisa, empilhado
// na ordem dos blocos que o seletor dá.
//
// Caça ao foco: a navegação por teclado segue essa mesma ordem, e não a ordem das crianças.
public sealed class PainelDeCategorias : Panel, INavigableContainer
{
    private readonly SeletorDeCategoria _dono;

    // Caminho do Avalonia, que instancia pelo construtor sem parâmetros. Sem o dono a ordem
    // é a da pintura: o painel continua funcionando.
    public PainelDeCategorias() { }

    internal PainelDeCategorias(SeletorDeCategoria dono) => _dono = dono;

    private List<Control> NaOrdem()
    {
        if (_dono is null) return Children.ToList();
        // Children are sorted by the block the selector gives for each DataContext, with ties kept
        // in child order, so blocks in the same position stay stable.
        return Children.Select((c, i) => (c, i))
            .OrderBy(x => _dono.BlocoDe(x.c.DataContext))
            .ThenBy(x => x.i)
            .Select(x => x.c)
            .ToList();
    }

    protected override Size MeasureOverride(Size disponivel)
    {
        // Height is unbounded so each block reports the full height it needs. The panel's height
        // is the sum of those heights.
        var irrestrito = disponivel.WithHeight(double.PositiveInfinity);
        double largura = 0, altura = 0;
        foreach (var filho in Children)
        {
            filho.Measure(irrestrito);
            // Hidden children still get measured, but they add no width or height.
            if (!filho.IsVisible) continue;
            largura = Math.Max(largura, filho.DesiredSize.Width);
            altura += filho.DesiredSize.Height;
        }
        return new Size(largura, altura);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        foreach (var filho in NaOrdem())
        {
            if (!filho.IsVisible)
            {
                // Colapsado não pode ocupar chão nem desenhar.
                filho.Arrange(new Rect(0, y, final.Width, 0));
                continue;
            }
            filho.Arrange(new Rect(0, y, final.Width, filho.DesiredSize.Height));
            y += filho.DesiredSize.Height;
        }
        return final;
    }

    // direction/wrap: as teclas de seta e de tabulação; com wrap o ciclo volta ao começo.
    public IInputElement? GetControl(NavigationDirection direction, IInputElement? from, bool wrap)
    {
        var visiveis = NaOrdem().Where(c => c.IsVisible).ToList();
        if (visiveis.Count == 0) return null;
        var origem = from as Control;
        // A from outside the visible blocks gives -1, so Next goes to the first block and Previous
        // goes to the last.
        int atual = origem is null ? -1 : visiveis.IndexOf(origem);
        int alvo = direction switch
        {
            NavigationDirection.First => 0,
            NavigationDirection.Last => visiveis.Count - 1,
            NavigationDirection.Next or NavigationDirection.Down => atual + 1,
            NavigationDirection.Previous or NavigationDirection.Up => atual < 0 ? visiveis.Count - 1 : atual - 1,
            _ => -1,
        };
        if (wrap && visiveis.Count > 0 &&
            direction is NavigationDirection.Next or NavigationDirection.Previous
                      or NavigationDirection.Down or NavigationDirection.Up)
            alvo = (alvo + visiveis.Count) % visiveis.Count;
        // Without wrap, moving past either end returns null.
        return alvo >= 0 && alvo < visiveis.Count ? visiveis[alvo] : null;
    }
}
