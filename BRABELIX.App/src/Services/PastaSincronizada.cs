using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BRABELIX.App.Services;

/// <summary>O resultado da avaliação de uma pasta: se é sincronizada, por qual serviço, e o aviso ao usuário.</summary>
public sealed record VeredictoDaPasta(bool Sincronizada, string? Servico, string? Aviso);

/// <summary>
/// Reconhece pastas mantidas por serviços de sincronização na nuvem, onde a base aberta corre risco de corrupção,
/// e escolhe a pasta padrão da base fora delas.
/// </summary>
public static class PastaSincronizada
{
    /// <summary>
    /// Matching is by substring of the lower-case path, so any folder name containing "mega" is
    /// flagged as MEGA.
    /// </summary>
    private static readonly (string Trecho, string Servico)[] Conhecidos =
    {
        ("onedrive", "OneDrive"),
        ("dropbox", "Dropbox"),
        ("google drive", "Google Drive"),
        ("googledrive", "Google Drive"),
        ("icloud drive", "iCloud Drive"),
        ("iclouddrive", "iCloud Drive"),
        ("box sync", "Box"),
        ("pcloudrive", "pCloud"),
        ("mega", "MEGA"),
        ("sync.com", "Sync.com"),
        ("nextcloud", "Nextcloud"),
    };

    /// <summary>Avalia o caminho pelo nome dos serviços conhecidos e pelas raízes do OneDrive no ambiente.</summary>
    public static VeredictoDaPasta Avaliar(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return new VeredictoDaPasta(false, null, null);

        string completo;
        try
        {
            completo = Path.GetFullPath(caminho);
        }
        catch
        {
            completo = caminho;
        }
        // Separators are turned into backslashes and the case is lowered, so the service names and
        // environment roots compare in one form.
        var minusculo = completo.Replace('/', '\\').ToLowerInvariant();

        var conhecido = Conhecidos.FirstOrDefault(c => minusculo.Contains(c.Trecho));
        if (conhecido.Servico is not null) return Acusar(conhecido.Servico);

        foreach (var raiz in RaizesDoAmbiente())
        {
            if (string.IsNullOrWhiteSpace(raiz)) continue;
            string raizNormalizada;
            try
            {
                raizNormalizada = Path.GetFullPath(raiz).Replace('/', '\\').ToLowerInvariant();
            }
            catch
            {
                continue;
            }
            // Roots of three characters or fewer, such as "c:\", are ignored, so a drive root
            // never marks every path as OneDrive.
            if (raizNormalizada.Length > 3 && minusculo.StartsWith(raizNormalizada, StringComparison.Ordinal))
                return Acusar("OneDrive");
        }
        return new VeredictoDaPasta(false, null, null);
    }

    private static IEnumerable<string?> RaizesDoAmbiente()
    {
        yield return Environment.GetEnvironmentVariable("OneDrive");
        yield return Environment.GetEnvironmentVariable("OneDriveCommercial");
        yield return Environment.GetEnvironmentVariable("OneDriveConsumer");
    }

    private static VeredictoDaPasta Acusar(string servico)
        => new VeredictoDaPasta(true, servico,
            "Esta pasta é sincronizada pelo " + servico
            + ". A base de dados fica ABERTA enquanto você usa o BRABELIX, e o sincronizador pode travá-lo ou copiá-lo pela metade — o risco real é CORRUPÇÃO, e ela aparece só no dia em que o BRABELIX não abrir mais. O recomendado é uma pasta local. Se você quiser mesmo aqui, pode — mas configure o backup (Arquivo › Backup agora) e NÃO conte com o "
            + servico + " como cópia de segurança da base viva.");

    /// <summary>
    /// A pasta padrão da base: a de saída no perfil alternativo; senão Documentos, se não for sincronizada; senão os
    /// dados locais do aplicativo; por fim a pasta do usuário.
    /// </summary>
    public static string PastaPadraoDaBase()
    {
        if (PerfilDoProcesso.EhAlternativo) return PerfilDoProcesso.PastaDeSaida();

        var documentos = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Documents is used only when it is not synced; otherwise the order falls through to local
        // application data and then the user profile.
        if (!string.IsNullOrWhiteSpace(documentos) && !Avaliar(documentos).Sincronizada)
            return Path.Combine(documentos, AmbienteDaInstalacao.NomeDaPasta);

        var locais = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(locais))
            return Path.Combine(locais, AmbienteDaInstalacao.NomeDaPasta);

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), AmbienteDaInstalacao.NomeDaPasta);
    }
}
