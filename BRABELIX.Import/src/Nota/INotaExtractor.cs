namespace BRABELIX.Import.Nota;

/// <summary>
/// Costura de extração de PDF para a nota de negociação: quem consome recebe a
/// lista posicionada pronta e não conhece biblioteca de PDF.
/// </summary>
public interface INotaExtractor
{
    /// <summary>
    /// Tokenização do texto do PDF em tokens posicionados.
    /// </summary>
    /// <param name="pdf">Bytes do PDF.</param>
    /// <returns>Lista de tokens posicionados.</returns>
    IReadOnlyList<TokenPosicionado> Extrair(byte[] pdf);
}
