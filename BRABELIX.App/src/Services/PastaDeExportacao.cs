using System;
using System.IO;

namespace BRABELIX.App.Services;

/// <summary>Textos sobre a pasta de exportação: a nota da pasta padrão e a forma abreviada de um caminho.</summary>
public static class PastaDeExportacao
{
    /// <summary>A nota que acompanha a pasta quando ela é a pasta de saída padrão; vazia nos demais casos.</summary>
    public static string NotaDaPastaPadrao(string? pasta)
    {
        if (string.IsNullOrWhiteSpace(pasta)) return "";
        // Both sides are normalised, so differences in case, trailing separators or relative form
        // still match.
        if (Normalizar(pasta) != Normalizar(PerfilDoProcesso.PastaDeSaida())) return "";
        return " (a pasta do BRABELIX no seu usuário, fora da nuvem)";
    }

    /// <summary>O caminho com a pasta do usuário trocada por "…".</summary>
    public static string Abreviar(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return "";
        var usuario = PerfilDoProcesso.PastaDoUsuarioDoWindows().TrimEnd('\\', '/');
        // The separator check stops a folder like "C:\Users\ana2" from matching the user folder
        // "C:\Users\ana"; the length check needs at least one character after it.
        if (usuario.Length > 0
            && caminho.Length > usuario.Length + 1
            && caminho.StartsWith(usuario, StringComparison.OrdinalIgnoreCase)
            && (caminho[usuario.Length] == '\\' || caminho[usuario.Length] == '/'))
        {
            return "…" + Path.DirectorySeparatorChar + caminho.Substring(usuario.Length + 1);
        }
        return caminho;
    }

    private static string Normalizar(string p)
    {
        try
        {
            // If GetFullPath rejects the path, the comparison falls back to the trimmed,
            // upper-cased text.
            return Path.GetFullPath(p.Trim()).TrimEnd('\\', '/').ToUpperInvariant();
        }
        catch
        {
            return p.Trim().ToUpperInvariant();
        }
    }
}
