using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BRABELIX.Data.Domain;

/// <summary>
/// O resultado de uma leitura de valor digitado: ok, ambíguo (a forma casa com duas leituras na grafia brasileira)
/// ou inválido.
/// </summary>
public enum LeituraDeDinheiro
{
    Ok,
    Ambigua,
    Invalida,
}

/// <param name="Situacao">O resultado da leitura — a leitura nunca lança.</param>
/// <param name="Valor">O valor lido quando <see cref="Situacao"/> é <see cref="LeituraDeDinheiro.Ok"/>.</param>
/// <param name="Mensagem">O motivo, para o usuário, quando ambíguo ou inválido. Null em Ok.</param>
public readonly record struct DinheiroLido(LeituraDeDinheiro Situacao, decimal Valor, string? Mensagem)
{
    /// <summary>Se a leitura resultou em um valor utilizável.</summary>
    public bool EhOk => Situacao == LeituraDeDinheiro.Ok;
}

/// <summary>
/// Lê valores em reais, taxas e preços digitados na <b>grafia brasileira</b>: milhar é o ponto e o decimal é a
/// vírgula, <c>6.000,50</c>. O que pode ser lido de duas formas volta como ambíguo, sem escolher por conta própria.
/// </summary>
public static class DinheiroDigitado
{
    /// <summary>
    /// Thousands groups only, with no decimal part, as in "1.500" or "12.345.678"; at least one dot
    /// is required, so plain digits fall to InteiroCru.
    /// </summary>
    private static readonly Regex MilharPt = new(@"^\d{1,3}(\.\d{3})+$", RegexOptions.Compiled);
    /// <summary>
    /// Comma with one or two decimals, either properly grouped ("6.000,50"), ungrouped ("6000,5")
    /// or with no integer part (",50").
    /// </summary>
    private static readonly Regex DecimalVirgula = new(@"^\d{1,3}(\.\d{3})*,\d{1,2}$|^\d+,\d{1,2}$|^,\d{1,2}$", RegexOptions.Compiled);
    private static readonly Regex InteiroCru = new(@"^\d+$", RegexOptions.Compiled);
    /// <summary>
    /// A single dot followed by exactly two digits, as in "1.50"; it cannot overlap MilharPt, which
    /// needs groups of three.
    /// </summary>
    private static readonly Regex PontoDuasCasas = new(@"^\d+\.\d{2}$", RegexOptions.Compiled);
    /// <summary>
    /// Preço com até 18 casas decimais depois da vírgula, com ou sem ponto de milhar.
    /// </summary>
    private static readonly Regex PrecoComCasas = new(@"^(\d{1,3}(\.\d{3})+|\d+),\d{1,18}$", RegexOptions.Compiled);

    /// <summary>
    /// Lê um valor em reais com até 2 casas decimais.
    /// </summary>
    /// <param name="bruto">O texto digitado.</param>
    /// <param name="permiteNegativo"><c>true</c> onde o valor negativo é legítimo.</param>
    public static DinheiroLido Ler(string? bruto, bool permiteNegativo = false)
    {
        var texto = (bruto ?? "").Trim();
        if (texto.Length == 0)
        {
            return new(LeituraDeDinheiro.Invalida, 0m, "Informe o valor — ex.: 6.000,50.");
        }
        // Only a leading minus counts, and spaces may follow it ("- 10" is -10); the sign is
        // reapplied to the parsed value at the end.
        bool ahead = texto.StartsWith('-');
        if (ahead)
        {
            if (!permiteNegativo)
            {
                return new(LeituraDeDinheiro.Invalida, 0m, "Valor negativo não vale aqui — informe um número positivo.");
            }

            texto = texto[1..].TrimStart();
        }

        // Anything but ASCII digits, dots and commas is refused here, including "R$", inner spaces
        // and a second minus.
        foreach (var ch in texto)
        {
            if (!char.IsAsciiDigit(ch) && ch != '.' && ch != ',')
            {
                return new(LeituraDeDinheiro.Invalida, 0m,
                    $"«{bruto!.Trim()}» tem caractere que número não tem — use dígitos, ponto de milhar e vírgula decimal (ex.: 6.000,50).");
            }
        }
        decimal valor;
        try
        {
            // Dots are dropped and the comma becomes the decimal point: "6.000,50" becomes
            // "6000.50", which parses to 6000.50.
            if (InteiroCru.IsMatch(texto) || DecimalVirgula.IsMatch(texto))
            {
                valor = decimal.Parse(texto.Replace(".", "").Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            else if (MilharPt.IsMatch(texto))
            {
                // milhar puro: 1.500 → 1500
                valor = decimal.Parse(texto.Replace(".", ""), CultureInfo.InvariantCulture);
            }
            else if (PontoDuasCasas.IsMatch(texto))
            {
                // ponto seguido de exatamente duas casas: 1.50 é lido como decimal
                valor = decimal.Parse(texto, CultureInfo.InvariantCulture);
            }
            else
            {
                // A dot with no comma that fits neither pattern above ("1.5") is ambiguous; comma
                // plus dot out of Brazilian order ("1,000.50") is ambiguous; a comma with more
                // than two decimals and no dot ("1,234") is invalid.
                if (!texto.Contains(','))
                {
                    return new(LeituraDeDinheiro.Ambigua, 0m,
                        $"«{bruto!.Trim()}» é ambíguo — pode ser decimal ou milhar. Escreva com vírgula (ex.: 1,50) ou com o milhar completo (ex.: 1.500).");
                }
                if (texto.Contains('.'))
                {
                    return new(LeituraDeDinheiro.Ambigua, 0m,
                        $"«{bruto!.Trim()}» parece grafia americana — na grafia brasileira o ponto é milhar e a vírgula é o decimal. Escreva ex.: 6.000,50.");
                }
                return new(LeituraDeDinheiro.Invalida, 0m,
                    $"«{bruto!.Trim()}» não é um valor em reais — dinheiro tem até 2 casas decimais (ex.: 6.000,50).");
            }
        }
        catch (OverflowException)
        {
            return new(LeituraDeDinheiro.Invalida, 0m,
                $"«{bruto!.Trim()}» é grande demais para um valor em reais — confira os dígitos.");
        }
        return new(LeituraDeDinheiro.Ok, ahead ? -valor : valor, null);
    }

    /// <summary>
    /// Lê uma taxa em %: até 4 dígitos inteiros e até 6 casas decimais, com vírgula ou ponto.
    /// </summary>
    /// <param name="bruto">O texto digitado.</param>
    public static DinheiroLido LerTaxa(string? bruto)
    {
        var texto = (bruto ?? "").Trim();
        if (texto.Length == 0)
        {
            return new(LeituraDeDinheiro.Invalida, 0m, "Informe a taxa em % — ex.: 0,875.");
        }
        // At most four integer digits, with no sign and no thousands grouping; the dot is always
        // the decimal mark here, so "1.000" reads as 1.
        if (!Regex.IsMatch(texto, @"^\d{1,4}([.,]\d{1,6})?$"))
        {
            return new(LeituraDeDinheiro.Invalida, 0m,
                $"«{texto}» não é uma taxa — use até 6 casas decimais, com vírgula ou ponto (ex.: 0,875).");
        }
        try
        {
            var canjeado = decimal.Parse(texto.Replace(',', '.'), CultureInfo.InvariantCulture);
            return new(LeituraDeDinheiro.Ok, canjeado, null);
        }
        catch (OverflowException)
        {
            return new(LeituraDeDinheiro.Invalida, 0m, $"«{texto}» é grande demais para uma taxa.");
        }
    }

    /// <summary>
    /// Lê um preço unitário. Primeiro tenta como valor em reais (<see cref="Ler"/>); se não der, aceita até 18 casas
    /// decimais depois da vírgula, com o ponto só no milhar.
    /// </summary>
    public static DinheiroLido LerPreco(string? bruto)
    {
        // Ler runs without negatives, so a minus sign is always refused, and anything Ler accepts
        // keeps its own reading.
        var ler = Ler(bruto);
        if (ler.EhOk)
        {
            return ler;
        }
        var texto = (bruto ?? "").Trim();
        // A comma with more decimals overrides Ler's refusal: "1,234" gives 1.234, and
        // "341.810,683288994", which Ler calls ambiguous, gives 341810.683288994.
        if (!PrecoComCasas.IsMatch(texto))
        {
            // só a recusa por casas decimais ganha a mensagem própria de preço; as demais seguem como vieram
            if (!(ler.Mensagem ?? "").Contains("2 casas", StringComparison.Ordinal))
            {
                return ler;
            }
            return new(LeituraDeDinheiro.Invalida, 0m,
                $"«{texto}» não é um preço — use a vírgula decimal, até 18 casas, e o ponto só no milhar (ex.: 341.810,683288994).");
        }
        try
        {
            var valor = decimal.Parse(texto.Replace(".", "").Replace(',', '.'), CultureInfo.InvariantCulture);
            return new(LeituraDeDinheiro.Ok, valor, null);
        }
        catch (OverflowException)
        {
            return new(LeituraDeDinheiro.Invalida, 0m, $"«{texto}» é grande demais para um preço — confira os dígitos.");
        }
    }

    /// <summary>
    /// O preço formatado em pt-BR: ao menos 2 casas decimais e as demais só quando existem, sem arredondar até 18 casas.
    /// </summary>
    public static string FormaDoPreco(decimal valor) =>
        valor.ToString("#,##0.00################", CultureInfo.GetCultureInfo("pt-BR"));
}
