namespace BRABELIX.App.Services;

/// <summary>Um arquivo do lote de lançamento, com o seu tipo e a razão.</summary>
public sealed record ArquivoDoLote(string Caminho, TipoDeArquivo Tipo, string Razao)
{
    /// <summary>
    /// Only the file name, without its folder.
    /// </summary>
    public string Nome => Path.GetFileName(Caminho);
}
