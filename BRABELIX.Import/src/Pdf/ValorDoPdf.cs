using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BRABELIX.Import.Pdf;

/// <summary>
/// Os valores e as datas como os bancos brasileiros os imprimem nos PDFs: «1.234,56», «-1.234,56»,
/// «1.234,56-», «R$ 1.234,56», «dd/mm/aaaa» e o mês por nome.
/// </summary>
public static class ValorDoPdf
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Sinal na frente (também depois do «R$») ou o menos atrás; milhar com ponto e duas casas
    /// depois da vírgula.
    /// </summary>
    private static readonly Regex RxValor = new(
        @"^(?<s1>[+\-−])?\s*(?:R\$\s*)?(?<s2>[+\-−])?\s*(?<n>\d{1,3}(?:\.\d{3})+|\d+),(?<c>\d{2})\s*(?<s3>-)?$",
        RegexOptions.Compiled);

    private static readonly Regex RxData = new(@"^(\d{2})/(\d{2})/(\d{4})$", RegexOptions.Compiled);
    private static readonly Regex RxDiaMes = new(@"^(\d{2})/(\d{2})$", RegexOptions.Compiled);

    private static readonly string[] Meses = ["jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez"];

    /// <summary>Se o texto tem a forma de um valor em reais.</summary>
    public static bool Parece(string? texto) => texto is not null && RxValor.IsMatch(texto.Trim());

    /// <summary>O valor em reais; <c>null</c> quando o texto não tem a forma de um, ou não cabe.</summary>
    public static decimal? Ler(string? texto)
    {
        if (texto is null) return null;
        var m = RxValor.Match(texto.Trim());
        if (!m.Success) return null;
        var inteiro = m.Groups["n"].Value.Replace(".", "");
        if (inteiro.TrimStart('0').Length > 15) return null;
        var v = decimal.Parse(inteiro + "." + m.Groups["c"].Value, CultureInfo.InvariantCulture);
        var negativo = m.Groups["s1"].Value is "-" or "−" || m.Groups["s2"].Value is "-" or "−" || m.Groups["s3"].Success;
        return negativo ? -v : v;
    }

    /// <summary>Se o valor traz o menos atrás («1.234,56-»), como a coluna de saídas de alguns extratos.</summary>
    public static bool TemMenosAtras(string? texto) => texto is not null && RxValor.Match(texto.Trim()) is { Success: true } m && m.Groups["s3"].Success;

    /// <summary>O valor para uma frase da tela: «1.234,56».</summary>
    public static string Br(decimal valor) => valor.ToString("N2", PtBr);

    /// <summary>
    /// Se duas somas fecham: a diferença fica abaixo de meio centavo, o arredondamento de quem
    /// imprimiu.
    /// </summary>
    public static bool Fecha(decimal a, decimal b) => Math.Abs(a - b) < 0.005m;

    /// <summary>«dd/mm/aaaa» em aaaa-mm-dd; <c>null</c> quando não é uma data do calendário.</summary>
    public static string? Data(string? texto)
    {
        var m = texto is null ? null : RxData.Match(texto.Trim());
        return m is { Success: true } ? LeituraDoPdf.DataIso(m.Groups[3].Value, m.Groups[2].Value, m.Groups[1].Value) : null;
    }

    /// <summary>
    /// «dd/mm» no extrato do mês <paramref name="mes"/>/<paramref name="ano"/>: um mês depois do
    /// mês do extrato é do ano anterior (o saldo de 31/12 no extrato de janeiro).
    /// </summary>
    public static string? DiaMes(string? texto, int mes, int ano)
    {
        var m = texto is null ? null : RxDiaMes.Match(texto.Trim());
        if (m is not { Success: true }) return null;
        var mm = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        var aaaa = mm > mes ? ano - 1 : ano;
        return LeituraDoPdf.DataIso(aaaa.ToString("0000", CultureInfo.InvariantCulture), m.Groups[2].Value, m.Groups[1].Value);
    }

    /// <summary>O mês pelo nome ou pela abreviação («jan», «MARÇO», «Set»); 0 quando não é um mês.</summary>
    public static int Mes(string? nome)
    {
        if (nome is null) return 0;
        var semAcento = new string(nome.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        if (semAcento.Length < 3) return 0;
        return Array.IndexOf(Meses, semAcento[..3]) + 1;
    }
}
