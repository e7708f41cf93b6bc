using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace BRABELIX.App.Views;

/// Busca por digitação segura em comboboxes preenchidos: ao receber letras, selecionar o
/// item correspondente. Liga-se por Behaviors:BuscaNaLista.Ligada="True" em cada ComboBox.
/// Refutados: (1) ComboBox tem editor de texto interno desde o Avalonia 11 (IsEditable é
/// o legado); (2) com IsTextSearchEnabled ligado + view por-tarefa, a 1ª tecla era engolida
/// (BringIntoView) e o acento do "~" do til morto caía na busca e o cancelava.
/// Decidido: busca PRÓPRIA — frase acumulada por pausa (1,2 s = sem pausa, igual ao sistema
/// operacional); prefixo (codepoint eco varia por plataforma); acento E caixa ignorados via
/// CompareInfo("pt-BR") genuína com IgnoreCase|IgnoreNonSpace (refutado ordinal+NFD); aceita
/// codepoint sozinho (tecla isolada); linha removida do catálogo não é casada (Selecionavel).
public static class BuscaNaLista
{
    private static readonly CompareInfo Comparar = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;
    private const CompareOptions SemAcentoNemCaixa = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
    private const long PausaQueRecomecaMs = 1200;
    /// <summary>
    /// State is keyed weakly per ComboBox, so a discarded list does not keep its phrase alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, Estado> _estado = new();

    private sealed class Estado { public long Ultima; public string Termo = ""; }

    public static readonly AttachedProperty<bool> LigadaProperty =
        AvaloniaProperty.RegisterAttached<ComboBox, bool>("Ligada", typeof(BuscaNaLista));

    public static bool GetLigada(ComboBox alvo) => alvo.GetValue(LigadaProperty);
    public static void SetLigada(ComboBox alvo, bool valor) => alvo.SetValue(LigadaProperty, valor);

    static BuscaNaLista()
        => LigadaProperty.Changed.AddClassHandler<ComboBox>(AoLigar);

    private static void AoLigar(ComboBox lista, AvaloniaPropertyChangedEventArgs e)
    {
        // Removing first keeps repeated true assignments from adding the handler twice.
        lista.RemoveHandler(InputElement.TextInputEvent, AoDigitar);
        if (e.NewValue is true)
            lista.AddHandler(InputElement.TextInputEvent, AoDigitar, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
    }

    private static void AoDigitar(object? remetente, TextInputEventArgs e)
    {
        // Evento já tratado (um editor dentro da lista ficou com ele): o mundo dele não é o nosso.
        if (e.Handled) return;
        if (remetente is not ComboBox lista || string.IsNullOrEmpty(e.Text)) return;
        var itens = lista.ItemsSource;
        if (itens == null) return;
        if (lista is SeletorDeCategoria) return; // catálogo de árvore: busca subiria no ancestral

        var estado = _estado.GetOrCreateValue(lista);
        var agora = Environment.TickCount64;
        // A gap over 1200 ms starts a new phrase; on the first key Ultima is 0, so the phrase
        // always starts empty.
        if (agora - estado.Ultima > PausaQueRecomecaMs) estado.Termo = "";
        estado.Termo += e.Text;
        estado.Ultima = agora;
        var achado = Achar(itens, estado.Termo);
        if (achado != null)
        {
            lista.SelectedItem = achado;
            lista.ScrollIntoView(achado);
        }
        // The key is consumed even with no match, so typed text does not fall through to other
        // handlers.
        e.Handled = true;
    }

    /// Busca pura (testável): prefixo sem acento nem caixa; sem prefixo, a primeira
    /// ocorrência contendo o termo; itens com Selecionavel=false (removidos do catálogo)
    /// ficam de fora.
    public static object? Achar(IEnumerable itens, string termo)
    {
        // Trimming makes a lone space an empty term, which matches nothing rather than every
        // entry.
        termo = (termo ?? "").Trim();
        if (termo.Length == 0) return null;
        object? contem = null;
        foreach (var item in itens)
        {
            if (item == null) continue;
            var selecionavel = item.GetType().GetProperty("Selecionavel")?.GetValue(item);
            // Only an explicit false excludes an item; an item with no Selecionavel property, or
            // one that is not a bool, stays searchable.
            if (selecionavel is bool naoSelecionavel && !naoSelecionavel) continue;
            var texto = (item.ToString() ?? "").Trim();
            // The first prefix match wins at once, so entry order decides ties; "contains" matches
            // are only a fallback.
            if (Comparar.IsPrefix(texto, termo, SemAcentoNemCaixa)) return item;
            // Only the first containing item is kept, so a later prefix match still beats an
            // earlier containing one.
            if (contem == null && Comparar.IndexOf(texto, termo, SemAcentoNemCaixa) >= 0) contem = item;
        }
        return contem;
    }
}
