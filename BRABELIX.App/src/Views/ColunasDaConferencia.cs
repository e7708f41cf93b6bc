using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>
/// Larguras condicionais da grade vista pela Inclusão e pela conferência.
/// O modo da Inclusão é o padrão da grade; estes dois sobrepõem por cima,
/// recolhendo o que a janela estreita ou o que só a conferência mostra.
/// </summary>
public static class ColunasDaConferencia
{
    /// <summary>
    /// Com ela ligada, recolhe as colunas Referência, Leader005, Conferência
    /// e Opções. Recolher é zerar a largura.
    /// </summary>
    public static readonly AttachedProperty<bool> SoAsDaConferenciaProperty =
        AvaloniaProperty.RegisterAttached<Grid, bool>("SoAsDaConferencia", typeof(ColunasDaConferencia), false);

    /// <summary>Arrumação estreita: a grade não cabia na janela; recolhem-se a Referência e a Conferência.</summary>
    public static readonly AttachedProperty<bool> EstreitaProperty =
        AvaloniaProperty.RegisterAttached<Grid, bool>("Estreita", typeof(ColunasDaConferencia), false);

    /// <summary>
    /// Indices are column positions in the grid, not names; reordering the grid's columns requires
    /// updating both arrays.
    /// </summary>
    private static readonly int[] QueRecolhem = { 1, 4, 6, 7 }; // Referência, Leader005, Conferência, Opções
    private static readonly int[] QueRecolhemNaEstreita = { 1, 6 }; // Referência, Conferência
    // Largura original de cada coluna, por grade, guardada na primeira aplicação;
    // a ConditionalWeakTable não prende a grade.
    private static readonly ConditionalWeakTable<Grid, GridLength[]> Originais = new();

    public static bool GetSoAsDaConferencia(Grid alvo) => alvo.GetValue(SoAsDaConferenciaProperty);
    public static void SetSoAsDaConferencia(Grid alvo, bool valor) => alvo.SetValue(SoAsDaConferenciaProperty, valor);
    public static bool GetEstreita(Grid alvo) => alvo.GetValue(EstreitaProperty);
    public static void SetEstreita(Grid alvo, bool valor) => alvo.SetValue(EstreitaProperty, valor);

    static ColunasDaConferencia()
    {
        // Either property changing recomputes the whole layout from both values, so the order in
        // which they are set does not matter.
        SoAsDaConferenciaProperty.Changed.AddClassHandler<Grid>((g, _) => Aplicar(g));
        EstreitaProperty.Changed.AddClassHandler<Grid>((g, _) => Aplicar(g));
    }

    private static void Aplicar(Grid g)
    {
        // Grids with fewer than nine columns are left untouched, so the fixed indices below never
        // run past the end.
        if (g.ColumnDefinitions.Count < 9) return;
        // The widths are captured once, on the first call for this grid, so later calls restore
        // the original widths rather than zeros left by an earlier collapse.
        var larguras = Originais.GetValue(g, x => x.ColumnDefinitions.Select(c => c.Width).ToArray());
        // Conferência vence estreita; sem nenhum dos modos, todas voltam à largura original.
        int[] recolhidas = GetSoAsDaConferencia(g) ? QueRecolhem : GetEstreita(g) ? QueRecolhemNaEstreita : Array.Empty<int>();
        // Every column is rewritten on each call, which is what restores columns collapsed by the
        // other mode.
        for (int i = 0; i < g.ColumnDefinitions.Count; i++)
            g.ColumnDefinitions[i].Width = recolhidas.Contains(i) ? new GridLength(0) : larguras[i];
    }
}
