using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BRABELIX.App.Services;

/// <summary>Assinatura estavel de um erro para agrupar: fica com o tipo do erro + os primeiros quadros da pilha, sem os parametros.</summary>
public static class CrashAssinatura
{
    /// <summary>Hash curto sobre (tipo + 3 primeiros quadros da pilha). Mesmo erro em instalacoes diferentes cai na mesma assinatura.</summary>
    public static string De(Exception ex)
    {
        // Null stack trace (exception never thrown) gives an empty frame list, so only the type is
        // hashed.
        var quadros = ex.StackTrace?.Split('\n') ?? Array.Empty<string>();
        var centrais = quadros.Select(l => l.Trim())
            .Where(l => l.StartsWith("em ") || l.StartsWith("at "))
            .Select(l => { var i = l.IndexOf('('); return i > 0 ? l[..i] : l; })
            .Take(3);
        var baseStr = (ex.GetType().FullName ?? "Exception") + "|" + string.Join(">", centrais);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(baseStr));
        // Only the first 12 hex characters (48 bits) of the SHA-256 are kept.
        return "SIG-" + Convert.ToHexString(hash)[..12];
    }

    /// <summary>Primeiros quadros da pilha (sem o prefixo “em ”/“at ” e sem os parametros) pra gravar no crash.</summary>
    public static IReadOnlyList<string> Quadros(Exception ex)
    {
        var quadros = ex.StackTrace?.Split('\n') ?? Array.Empty<string>();
        return quadros.Select(l => l.Trim())
            .Where(l => l.StartsWith("em ") || l.StartsWith("at "))
            .Select(l => { var i = l.IndexOf('('); return (i > 0 ? l[..i] : l)[3..].Trim(); })
            .Take(3)
            .ToList();
    }
}
