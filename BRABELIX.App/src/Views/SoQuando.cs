using System.Linq;
using Avalonia.Data.Converters;

namespace BRABELIX.App.Views;

/// <summary>
/// Mostra o primeiro valor SÓ quando o segundo é verdade. Serve para rotular
/// blocos aninhados sem empilhar títulos: o título só aparece quando aquele
/// bloco tem conteúdo visível.
/// </summary>
public static class SoQuando
{

    public static readonly IMultiValueConverter Verdadeiro =
        new FuncMultiValueConverter<object, object>(valores =>
        {
            var lista = valores.ToList();
            // Null unless exactly two bindings arrive and the second is a boxed true; an unset or
            // non-bool flag also hides the title.
            return lista.Count == 2 && lista[1] is bool b && b ? lista[0] : null;
        });
}
