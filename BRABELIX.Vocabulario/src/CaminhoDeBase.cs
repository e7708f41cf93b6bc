namespace BRABELIX.Vocabulario;

/// <summary>
/// A barreira de entrada de um caminho escolhido na tela (a pasta da base, de uma exportação, de
/// um relatório): a recusa sai ANTES de tocar o disco, com a mensagem para a tela; null é aceito.
/// </summary>
public static class CaminhoDeBase
{
    /// <summary>A recusa da pasta, ou null.</summary>
    public static string? Recusa(string? pasta)
    {
        if (string.IsNullOrWhiteSpace(pasta)) return "Escolha a pasta.";
        if (pasta.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return $"A pasta «{pasta}» tem caracteres que não cabem num caminho.";
        // A relative path would land wherever the process happens to be running.
        if (!Path.IsPathFullyQualified(pasta))
            return $"A pasta «{pasta}» não é um caminho completo: escolha a pasta pelo botão ou escreva o caminho desde a raiz.";
        if (File.Exists(pasta)) return $"«{pasta}» é um arquivo, não uma pasta.";
        return null;
    }

    /// <summary>A recusa da base (arquivo .db3) de nome <paramref name="nome"/> na pasta, ou null.</summary>
    public static string? RecusaArquivo(string? pasta, string nome) => RecusaArquivoCom(pasta, nome, ".db3");

    /// <summary>A recusa do arquivo <paramref name="nome"/>+<paramref name="extensao"/> na pasta, ou null.</summary>
    public static string? RecusaArquivoCom(string? pasta, string nome, string extensao)
    {
        if (Recusa(pasta) is { } recusa) return recusa;
        if (string.IsNullOrWhiteSpace(nome) || nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return $"«{nome}» não serve como nome de arquivo.";
        var caminho = Path.Combine(pasta!, nome + extensao);
        if (Directory.Exists(caminho)) return $"«{caminho}» já é uma pasta.";
        return null;
    }
}
