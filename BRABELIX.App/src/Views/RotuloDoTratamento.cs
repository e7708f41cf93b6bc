using System;
using System.Globalization;
using Avalonia.Data.Converters;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Views;

/// <summary>
/// Rotulo do TRATAMENTO fiscal em PT. O valor gravado e o slug
/// (<c>despesa</c>, <c>receita</c>); so o que o usuario le e traduzido,
/// nunca o que se grava.
/// </summary>
public sealed class RotuloDoTratamento : IValueConverter
{
    /// <summary>
    /// This is a shared, stateless instance for XAML bindings.
    /// </summary>
    public static readonly RotuloDoTratamento Instancia = new();

    /// <summary>
    /// Tradução de um código para o rótulo. <c>despesa</c>, <c>receita</c> e
    /// <c>nao_consumo</c> têm rótulo próprio; texto que começa com "(" passa como está;
    /// os demais vêm do catálogo de <see cref="TratamentoFiscal"/>.
    /// </summary>
    public static string De(string codigo) => codigo switch
    {
        "despesa" => "Despesa",
        "receita" => "Receita",
        "nao_consumo" =>
            "Não é consumo (aporte, amortização, previdência)",
        "" or null => "",
        _ when codigo.StartsWith('(') => codigo,
        _ => TratamentoFiscal.Rotulo(codigo),
    };

    /// <summary>
    /// Only strings are translated; null and other types pass through. In De, empty or null is
    /// matched before StartsWith, so StartsWith never runs on null.
    /// </summary>
    public object? Convert(object? value, Type targetType,
        object? parameter, CultureInfo culture) =>
        value is string s ? De(s) : value;

    public object? ConvertBack(object? value, Type targetType,
        object? parameter, CultureInfo culture) => value;
}
