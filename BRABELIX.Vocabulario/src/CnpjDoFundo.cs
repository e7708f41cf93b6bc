namespace BRABELIX.Vocabulario;

/// <summary>
/// O CNPJ na MÁSCARA DO REGISTRO e a chave composta do cadastro: CNPJ + subclasse.
/// </summary>
public static class CnpjDoFundo
{
    /// <summary>14 dígitos viram <c>00.000.000/0000-00</c>; o resto passa aparado.</summary>
    public static string Pontuar(string cru)
    {
        // Every non-digit is dropped, so both masked and raw input work.
        var digitos = new string(cru.Where(char.IsDigit).ToArray());
        // Input that does not have exactly 14 digits is returned trimmed, not masked.
        if (digitos.Length != 14) return cru.Trim();
        // Example: "12345678000199" becomes "12.345.678/0001-99".
        return $"{digitos[..2]}.{digitos.Substring(2, 3)}.{digitos.Substring(5, 3)}/{digitos.Substring(8, 4)}-{digitos[12..]}";
    }

    /// <summary>A chave composta do cadastro — CNPJ pontuado + subclasse.</summary>
    public static string Chave(string cnpj, string subclasse) => Pontuar(cnpj) + "|" + subclasse;
}
