namespace BRABELIX.App.Services;

/// <summary>Um arquivo de configuração que não se lê mais é guardado à parte, nunca apagado.</summary>
public static class ArquivoDeConfig
{
    /// <summary>
    /// Move <paramref name="arquivo"/> para o lado, com a data no nome
    /// (<c>prefs.json.ilegivel-20260101-120000</c>), e devolve o caminho novo; nulo quando o arquivo
    /// não existe ou não pôde ser movido.
    /// </summary>
    public static string? Preservar(string arquivo)
    {
        try
        {
            if (!File.Exists(arquivo)) return null;
            var destino = $"{arquivo}.ilegivel-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Move(arquivo, destino, overwrite: true);
            return destino;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
