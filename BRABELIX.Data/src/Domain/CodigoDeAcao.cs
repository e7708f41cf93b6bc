using System.Text.RegularExpressions;

namespace BRABELIX.Data.Domain;

/// <summary>
/// O código B3 de uma ação: a raiz de quatro caracteres e o número da espécie — ON 3, PN 4,
/// PNA a PND 5 a 8, UNIT 11 (PETR4, BBAS3, B3SA3, TAEE11).
/// </summary>
public static partial class CodigoDeAcao
{
    [GeneratedRegex(@"^[A-Z][A-Z0-9]{3}([3-8]|11)$")]
    private static partial Regex Rx();

    /// <summary>O texto, sem espaços e em maiúsculas, é o código de uma ação.</summary>
    public static bool EhAcao(string? codigo) => Rx().IsMatch((codigo ?? "").Trim().ToUpperInvariant());
}
