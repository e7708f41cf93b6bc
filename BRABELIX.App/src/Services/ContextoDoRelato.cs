using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BRABELIX.App.Services;

/// <summary>
/// O contexto que acompanha um relato ao suporte: versão, fase da licença, sistema, as últimas rotas e
/// uma etiqueta da base que não revela o caminho.
/// </summary>
public static class ContextoDoRelato
{
    /// <summary>
    /// Quantas das últimas rotas vão no relato.
    /// </summary>
    public const int MaximoDeRotas = 20;

    /// <param name="carimbo">O momento do relato, informado por quem chama.</param>
    public static Pacote Montar(
        string versao,
        string? faseDaLicenca,
        string so,
        IReadOnlyList<string> ultimasRotas,
        string? caminhoDaBase,
        string? carimbo = null,
        string? sal = null)
    {
        // Keeps only the 20 most recent routes, oldest first.
        var rotas = ultimasRotas.TakeLast(MaximoDeRotas).ToList();
        // Skips the report screen's own route so the screen the user came from is named; if only
        // report routes remain, the last route is used.
        var tela = rotas.LastOrDefault(r => r != "tela.relato") ?? rotas.LastOrDefault();
        var contexto = JsonSerializer.Serialize(new
        {
            versao,
            carimbo,
            fase = faseDaLicenca,
            so,
            rotas,
            baseHash = HashDaBase(caminhoDaBase, sal),
        });
        return new Pacote(versao, tela, contexto);
    }

    /// <summary>
    /// O nome da tela de uma rota: o trecho antes de ':', se for uma palavra de até 64 letras, dígitos,
    /// '_', '.' ou '-'; qualquer outra coisa vira nulo.
    /// </summary>
    public static string? NomeDaTela(string? rota)
    {
        if (string.IsNullOrWhiteSpace(rota)) return null;
        var candidato = rota.Trim();
        var dois = candidato.IndexOf(':');
        if (dois >= 0) candidato = candidato[..dois];
        // A 65-character name or one containing a space or '/' gives null; "conta:42" gives
        // "conta".
        return candidato.Length is > 0 and <= 64 && Regex.IsMatch(candidato, @"^[A-Za-z0-9_.\-]+$")
            ? candidato
            : null;
    }

    /// <summary>
    /// O canal como o relato o chama — «estavel» ou «teste».
    /// </summary>
    public static string CanalDoRelato(CanalDeAtualizacao canal) =>
        canal == CanalDeAtualizacao.Teste ? "teste" : "estavel";

    /// <summary>
    /// O contexto de um relato de falha: a versão, o canal, as rotas filtradas por <see cref="NomeDaTela"/>
    /// e a assinatura da exceção.
    /// </summary>
    /// <param name="canal">Opcional: sem ele, vale o canal da instalação.</param>
    public static Pacote MontarDaFalha(Exception ex, IReadOnlyList<string> ultimasRotas, string? versao = null, CanalDeAtualizacao? canal = null, string? carimbo = null)
    {
        var v = string.IsNullOrWhiteSpace(versao) ? RegistroTelas.VersaoLocal() : versao.Trim();
        // Filtering comes before TakeLast, so up to 20 valid names are kept even when rejected
        // routes sit among them.
        var rotas = ultimasRotas.Select(NomeDaTela).Where(n => n is not null).Select(n => n!).TakeLast(MaximoDeRotas).ToList();
        var tela = rotas.LastOrDefault();

        var contexto = JsonSerializer.Serialize(new
        {
            fase = "falha",
            versao = v,
            carimbo,
            canal = CanalDoRelato(canal ?? AmbienteDaInstalacao.Canal),
            rotas,
            assinatura = CrashAssinatura.De(ex),
            excecao = ex.GetType().FullName ?? nameof(Exception),
            quadros = CrashAssinatura.Quadros(ex),
        });
        return new Pacote(v, tela, contexto);
    }

    /// <summary>
    /// Uma etiqueta curta da base, tirada do caminho sem revelá-lo. Caixa e espaços nas pontas não mudam
    /// a etiqueta; com sal, ela sai por HMAC.
    /// </summary>
    public static string? HashDaBase(string? caminho, string? sal = null)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return null;
        // Trim and lowercase first, so " C:\Dados\A.db" and "c:\dados\a.db" give the same tag.
        var bytes = Encoding.UTF8.GetBytes(caminho.Trim().ToLowerInvariant());

        var digest = string.IsNullOrEmpty(sal)
            ? SHA256.HashData(bytes)
            : HMACSHA256.HashData(Encoding.UTF8.GetBytes("brabelix-relato|" + sal), bytes);
        // Keeps the first 16 hex characters, 64 of the 256 bits; enough to tell databases apart,
        // not to be unique.
        return Convert.ToHexString(digest).ToLowerInvariant()[..16];
    }

    /// <param name="Tela">A última rota, sem contar a do próprio relato.</param>
    public sealed record Pacote(string Versao, string? Tela, string Contexto);
}
