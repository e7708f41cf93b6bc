namespace BRABELIX.Vocabulario;

/// <summary>O tipo de um documento fiscal brasileiro.</summary>
public enum TipoDeDocumento
{
    Cpf,
    Cnpj,
}

/// <summary>
/// O documento conferido: se é válido, o tipo que os dígitos dizem, os dígitos sem pontuação e,
/// quando não vale, a mensagem para a tela.
/// </summary>
public sealed record DocumentoValidado(bool Valido, TipoDeDocumento? Tipo, string Normalizado, string? Mensagem);

/// <summary>
/// CPF (11 dígitos) e CNPJ (14 dígitos) conferidos pelos dígitos verificadores (módulo 11).
/// </summary>
public static class DocumentoFiscal
{
    public static DocumentoValidado Validar(string? documento)
    {
        // Punctuation and spaces are dropped; any other character makes the document invalid.
        var texto = (documento ?? "").Trim();
        var digitos = new string(texto.Where(char.IsDigit).ToArray());
        if (texto.Any(c => !char.IsDigit(c) && c is not ('.' or '-' or '/' or ' ')))
            return new(false, null, digitos, "tem caracteres que não são números — confira o documento.");
        return digitos.Length switch
        {
            11 => Conferido(digitos, TipoDeDocumento.Cpf, "CPF"),
            14 => Conferido(digitos, TipoDeDocumento.Cnpj, "CNPJ"),
            _ => new(false, null, digitos,
                $"tem {digitos.Length} dígitos — o CPF tem 11 e o CNPJ, 14."),
        };
    }

    private static DocumentoValidado Conferido(string d, TipoDeDocumento tipo, string nome)
    {
        // A run of one repeated digit passes the check-digit sum, but no such number is issued.
        bool valido = d.Distinct().Count() > 1 && DigitosConferem(d, tipo);
        return new(valido, tipo, d, valido ? null : $"o {nome} {d} não confere com os dígitos verificadores — confira os números.");
    }

    private static bool DigitosConferem(string d, TipoDeDocumento tipo)
    {
        int n = d.Length - 2;
        return Digito(d[..n], tipo) == d[n] - '0' && Digito(d[..(n + 1)], tipo) == d[n + 1] - '0';
    }

    /// <summary>
    /// The check digit over the given prefix: CPF weights count down from length + 1; CNPJ
    /// weights run 2 to 9 from the right and start again.
    /// </summary>
    private static int Digito(string prefixo, TipoDeDocumento tipo)
    {
        int soma = 0;
        for (int i = 0; i < prefixo.Length; i++)
        {
            int peso = tipo == TipoDeDocumento.Cpf
                ? prefixo.Length + 1 - i
                : 2 + (prefixo.Length - 1 - i) % 8;
            soma += (prefixo[i] - '0') * peso;
        }
        int resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }
}
