using System.Globalization;

namespace BRABELIX.Import.Pdf;

/// <summary>
/// As leituras comuns aos leitores de PDF: números em pt-BR e no formato americano, datas montadas
/// das partes, o ano, e o motivo de uma falha dito para a tela.
/// </summary>
public static class LeituraDoPdf
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Dígitos da parte inteira que um valor lido pode ter: acima disso é lixo da leitura.</summary>
    private const int DigitosNoTeto = 15;

    /// <summary>A mensagem quando o PDF não abre.</summary>
    public const string PdfProtegido = "o PDF está protegido por senha ou danificado: abra-o, salve (ou imprima em PDF) sem a senha e importe esse arquivo";

    /// <summary>
    /// Se o número (já com <paramref name="separadorDecimal"/> como único separador) cabe no teto
    /// de <see cref="DigitosNoTeto"/> dígitos na parte inteira.
    /// </summary>
    public static bool CabeNoTeto(string numero, char separadorDecimal)
    {
        var t = numero.Trim().TrimStart('+', '-');
        var i = t.IndexOf(separadorDecimal);
        var inteiro = (i < 0 ? t : t[..i]).TrimStart('0');
        return inteiro.Length <= DigitosNoTeto;
    }

    /// <summary>Número em pt-BR («1.234,5678», «-10,5»); <c>null</c> quando não é um, ou não cabe.</summary>
    public static decimal? Br(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var t = texto.Trim();
        if (!CabeNoTeto(t.Replace(".", ""), ',')) return null;
        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint, PtBr, out var v)
            ? v : null;
    }

    /// <summary>Número com ponto decimal («1234.56», «-0.5»); <c>null</c> quando não é um, ou não cabe.</summary>
    public static decimal? Invariante(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var t = texto.Trim();
        if (!CabeNoTeto(t, '.')) return null;
        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    /// <summary>A data aaaa-mm-dd montada das partes; <c>null</c> quando não existe no calendário ou sai de 1900–2100.</summary>
    public static string? DataIso(string? ano, string? mes, string? dia)
    {
        if (!int.TryParse(ano, NumberStyles.None, CultureInfo.InvariantCulture, out var a)
            || !int.TryParse(mes, NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            || !int.TryParse(dia, NumberStyles.None, CultureInfo.InvariantCulture, out var d))
            return null;
        if (a is < 1900 or > 2100 || m is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(a, m)) return null;
        return new DateTime(a, m, d).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>O ano de quatro dígitos, entre 1900 e 2100; <c>null</c> fora disso.</summary>
    public static int? Ano(string? texto)
        => int.TryParse(texto?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var a) && a is >= 1900 and <= 2100 && texto!.Trim().Length == 4
            ? a : null;

    /// <summary>Por que o arquivo não foi lido, numa frase para a tela.</summary>
    public static string MotivoParaTela(Exception ex) => ex switch
    {
        InvalidOperationException or FormatException => ex.Message,
        FileNotFoundException or DirectoryNotFoundException => "o arquivo não foi encontrado: ele pode ter sido movido ou apagado",
        UnauthorizedAccessException => "o BRABELIX não tem permissão para abrir o arquivo",
        IOException => "o arquivo não pôde ser aberto (ele pode estar aberto em outro programa)",
        _ => "o arquivo não é um PDF que o BRABELIX consiga ler (está danificado ou é outro tipo de arquivo)",
    };
}
