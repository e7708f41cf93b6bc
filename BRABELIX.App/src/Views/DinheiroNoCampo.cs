using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using BRABELIX.Data.Domain;

namespace BRABELIX.App.Views;

// Liga um campo de texto a um valor em dinheiro: mostra com duas casas no formato
// brasileiro e, ao voltar, só grava o que foi lido como valor válido.
public sealed class DinheiroNoCampo : IValueConverter {
    public static readonly DinheiroNoCampo Instancia = new();
    /// <summary>
    /// Fixed to Brazilian format whatever culture the binding passes, so 1234.5 shows as
    /// "1.234,50".
    /// </summary>
    static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Values that are not decimals pass through as their text, and null stays null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is decimal d ? d.ToString("N2", Br) : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
        // Texto que não se lê como valor deixa o valor ligado como está.
        var li = DinheiroDigitado.Ler(value as string, true);
        // DoNothing leaves the bound source untouched, so a half-typed or unreadable entry never
        // overwrites the stored amount.
        return li.EhOk
            ? (object?)li.Valor
            : BindingOperations.DoNothing;
    }
}
