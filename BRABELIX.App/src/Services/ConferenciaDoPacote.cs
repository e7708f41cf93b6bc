using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;

namespace BRABELIX.App.Services;

/// <summary>
/// Confere o pacote baixado antes da troca: cada executável precisa ter assinatura válida, os da casa
/// precisam ser do editor da casa e o programa principal precisa ter a versão que o índice anunciou.
/// </summary>
public sealed class ConferenciaDoPacote
{
    /// <summary>O nome do editor no certificado de assinatura da casa.</summary>
    public const string EditorDaCasa = "EDITORA MODELO S.A.";

    /// <summary>O executável principal, que precisa ter a versão que o índice anunciou.</summary>
    public const string ProgramaPrincipal = "BRABELIX.App.exe";

    /// <summary>A pasta do pacote onde ficam os arquivos do aplicativo.</summary>
    public const string PastaNoPacote = "lib/app/";

    /// <summary>
    /// Each check is a delegate so signature, signer and publisher tests can be replaced; unset
    /// ones fall back to the platform checks.
    /// </summary>
    private readonly Func<string, bool> _assinaturaValida;
    private readonly Func<string, X509Certificate2?> _signatario;
    private readonly Func<X509Certificate2, bool> _daCasa;
    /// <summary>
    /// When null, nothing is compared with the installed copy and every executable is extracted and
    /// checked.
    /// </summary>
    private readonly string? _pastaEmUso;
    private readonly string _pastaTemporaria;

    public ConferenciaDoPacote(
        string? pastaEmUso = null,
        string? pastaTemporaria = null,
        Func<string, bool>? assinaturaValida = null,
        Func<string, X509Certificate2?>? signatario = null,
        Func<X509Certificate2, bool>? daCasa = null)
    {
        _pastaEmUso = pastaEmUso;
        _pastaTemporaria = pastaTemporaria ?? Path.Combine(Path.GetTempPath(), "BRABELIX", "conferencia");
        // Off Windows the default signature check returns false, so any package holding an
        // executable it has to check is rejected.
        _assinaturaValida = assinaturaValida ?? (c => OperatingSystem.IsWindows() && ArquivoAssinado.AssinaturaValidaNoWindows(c));
        _signatario = signatario ?? SignatarioDoArquivo;
        _daCasa = daCasa ?? EhDaCasa;
    }

    private static X509Certificate2? SignatarioDoArquivo(string caminho)
    {
        // Any failure to read a signer (unsigned file, unreadable file) becomes null, which the
        // caller reports as "not signed".
        try { return new X509Certificate2(X509Certificate.CreateFromSignedFile(caminho)); }
        catch { return null; }
    }

    /// <summary>O certificado do editor da casa, e apenas dele.</summary>
    public static bool EhDaCasa(X509Certificate2 c) =>
        Igual(Campo(c.SubjectName, "CN"), EditorDaCasa) && Igual(Campo(c.SubjectName, "O"), EditorDaCasa);

    /// <summary>Os assinados pela Microsoft e os emitidos pela .NET Foundation.</summary>
    public static bool EhTerceiroConhecido(X509Certificate2 c) =>
        Igual(Campo(c.SubjectName, "O"), "Microsoft Corporation")
        || Igual(Campo(c.IssuerName, "CN"), ".NET Foundation Projects Code Signing CA")
            && Igual(Campo(c.IssuerName, "O"), ".NET Foundation");

    /// <summary>
    /// Null fields never match; the value is trimmed and compared ignoring case.
    /// </summary>
    private static bool Igual(string? a, string b) => a is not null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

    private static string? Campo(X500DistinguishedName nome, string campo)
    {
        // Decoding one component per line without '+' lets a field be read by splitting on
        // newlines; the first matching field wins.
        foreach (var parte in nome
            .Decode(X500DistinguishedNameFlags.DoNotUsePlusSign | X500DistinguishedNameFlags.UseNewLines)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = parte.IndexOf('=');
            // i > 0 skips lines with no key or with '=' in first place.
            if (i > 0 && string.Equals(parte[..i].Trim(), campo, StringComparison.OrdinalIgnoreCase))
                return parte[(i + 1)..].Trim().Trim('"');
        }

        return null;
    }

    /// <summary>
    /// The main program (only at the package root), Squirrel.exe in any folder, and any file whose
    /// name starts with BRABELIX must be signed by the house publisher.
    /// </summary>
    private static bool ObrigatoriamenteDaCasa(string relativo)
    {
        var nome = Path.GetFileName(relativo);
        return string.Equals(relativo, ProgramaPrincipal, StringComparison.OrdinalIgnoreCase)
            || string.Equals(nome, "Squirrel.exe", StringComparison.OrdinalIgnoreCase)
            || nome.StartsWith("BRABELIX", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A versão em três números, sem sufixo de pré-lançamento ou metadados, para que a do índice e a do
    /// arquivo possam ser comparadas.
    /// </summary>
    private static string? TresNumeros(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var t = v.Trim();
        // Cuts at the first '-', '+' or space, so "1.4.2-beta+7" becomes "1.4.2".
        var c = t.IndexOfAny(['-', '+', ' ']);
        if (c >= 0) t = t[..c];
        if (!Version.TryParse(t, out var n)) return null;
        // A missing build number (Build == -1) becomes 0, so "1.4" and "1.4.0" compare equal; a
        // fourth number is dropped.
        return $"{n.Major}.{n.Minor}.{Math.Max(0, n.Build)}";
    }

    /// <summary>
    /// Confere o pacote sem trocar nada e apaga os temporários no fim.
    /// </summary>
    public ResultadoDaConferencia Conferir(string caminhoDoPacote, string versaoAnunciada, CancellationToken ct = default)
    {
        // Kept outside the try so every path can build the temp name from it; each extracted copy
        // is deleted in its own finally.
        string? temporario = null;
        try
        {
            if (!File.Exists(caminhoDoPacote))
                return ResultadoDaConferencia.Recusado("o pacote baixado não está no disco");

            var anunciada = TresNumeros(versaoAnunciada);
            if (anunciada is null)
                return ResultadoDaConferencia.Recusado("a versão anunciada é ilegível (" + versaoAnunciada + ")");

            Directory.CreateDirectory(_pastaTemporaria);
            // A fresh GUID per run keeps concurrent checks from sharing a temp file.
            temporario = Path.Combine(_pastaTemporaria, Guid.NewGuid().ToString("N"));

            using var z = ZipFile.OpenRead(caminhoDoPacote);
            var veioOExecutavel = false;
            var conferidos = 0;

            foreach (var entrada in z.Entries)
            {
                ct.ThrowIfCancellationRequested();

                var rel = entrada.FullName.Replace('\\', '/');
                // Only entries under lib/app/ count, and directory entries (empty Name) are
                // skipped.
                if (!rel.StartsWith(PastaNoPacote, StringComparison.OrdinalIgnoreCase) || entrada.Name.Length == 0)
                    continue;

                var noPacote = rel[PastaNoPacote.Length..];
                // Rejects "..", empty segments (a leading or doubled slash) and ':' (drive letters
                // or streams), so a path cannot leave the app folder.
                if (noPacote.Split('/').Any(p => p is ".." or "") || noPacote.Contains(':'))
                    return ResultadoDaConferencia.Recusado("o pacote traz um caminho fora da pasta do BRABELIX (" + noPacote + ")");

                // Whether a file is an executable comes from its MZ header, not its extension.
                var (executavel, impressao) = Examinar(entrada);
                if (!executavel)
                {
                    // Fora os executáveis, só importa a configuração de partida que pede código de fora do pacote.
                    if (!(noPacote.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
                            || noPacote.EndsWith(".runtimeconfig.dev.json", StringComparison.OrdinalIgnoreCase))
                        || !ConfiguracaoDePartidaPerigosa(entrada))
                        continue;

                    return ResultadoDaConferencia.Recusado(
                        $"a configuração de partida {noPacote} pede código de fora do pacote");
                }

                // Counted before the same-as-installed skip, so unchanged executables still count
                // toward the "no executable" check.
                conferidos++;
                var obrigatorio = ObrigatoriamenteDaCasa(noPacote);
                if (string.Equals(noPacote, ProgramaPrincipal, StringComparison.OrdinalIgnoreCase))
                    veioOExecutavel = true;

                // Os da casa são sempre conferidos; os demais, só quando diferem do que já está instalado.
                if (!obrigatorio && IgualAoQueRoda(noPacote, impressao))
                    continue;

                // O executável é extraído para ser conferido: assinatura válida, editor conhecido e,
                // no programa principal, a versão do índice.
                var tmp = temporario + Path.GetExtension(noPacote);
                try
                {
                    // The signature APIs need a file on disk; the real extension is kept for the
                    // checks that use it.
                    entrada.ExtractToFile(tmp, overwrite: true);

                    if (!_assinaturaValida(tmp))
                        return ResultadoDaConferencia.Recusado("o arquivo " + noPacote + " não tem assinatura válida");

                    // The certificate is disposed at the end of each iteration.
                    using var s = _signatario(tmp);
                    if (s is null)
                        return ResultadoDaConferencia.Recusado("o arquivo " + noPacote + " não está assinado");

                    var daCasa = _daCasa(s);
                    // Only house files are held to the house publisher; other files may come from
                    // the house or from a known third party.
                    if (obrigatorio && !daCasa)
                        return ResultadoDaConferencia.Recusado(
                            $"o arquivo {noPacote} foi assinado por outro editor ({s.GetNameInfo(X509NameType.SimpleName, false)})");

                    // Fora da casa, só editores conhecidos.
                    if (!daCasa && !EhTerceiroConhecido(s))
                        return ResultadoDaConferencia.Recusado(
                            $"o arquivo {noPacote} foi assinado por um editor desconhecido ({s.GetNameInfo(X509NameType.SimpleName, false)})");

                    if (string.Equals(noPacote, ProgramaPrincipal, StringComparison.OrdinalIgnoreCase))
                    {
                        var version = TresNumeros(FileVersionInfo.GetVersionInfo(tmp).FileVersion);
                        // Both sides are reduced to three numbers; an unreadable file version
                        // (null) never matches, because the announced one was already checked as
                        // non-null.
                        if (version != anunciada)
                            return ResultadoDaConferencia.Recusado(
                                "o BRABELIX.App.exe é da versão " + (version ?? "ilegível") + ", e o índice anunciou a " + anunciada);
                    }
                }
                finally
                {
                    Apagar(tmp);
                }
            }

            // The main program must be present even when every other executable was skipped or
            // checked.
            if (!veioOExecutavel)
                return ResultadoDaConferencia.Recusado("o pacote não traz o BRABELIX.App.exe");
            return conferidos > 0
                ? ResultadoDaConferencia.Aprovado
                : ResultadoDaConferencia.Recusado("o pacote não traz executável nenhum");
        }
        catch (OperationCanceledException)
        {
            return ResultadoDaConferencia.Recusado("a conferência foi interrompida");
        }
        catch (Exception ex)
        {
            // Any other failure (bad zip, I/O) rejects the package and reports only the exception
            // type, never its message.
            return ResultadoDaConferencia.Recusado("o pacote não pôde ser conferido (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>Diz se a entrada é executável (começa com MZ) e calcula o SHA-256 no mesmo fluxo, para não abrir o zip duas vezes.</summary>
    private static (bool Executavel, string Impressao) Examinar(ZipArchiveEntry entrada)
    {
        // One read gives both the MZ test and the SHA-256, so a large entry is decompressed only
        // once.
        using var fluxo = entrada.Open();
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920]; var primeiro = true; var mz = false;
        while (true)
        {
            var lidos = fluxo.Read(buffer, 0, buffer.Length);
            if (lidos <= 0) break;
            // Only the first chunk is tested for "MZ"; a first read shorter than 2 bytes counts as
            // not executable.
            switch (primeiro) { case true: mz = lidos >= 2 && buffer[0] == 0x4D && buffer[1] == 0x5A; primeiro = false; break; }
            sha.AppendData(buffer, 0, lidos);
        }

        return (mz, Convert.ToHexString(sha.GetHashAndReset()));
    }

    /// <summary>O arquivo que chegaria para cá já está aqui e tem este conteúdo: não há nada a trocar nele.</summary>
    private bool IgualAoQueRoda(string relativo, string impressao)
    {
        if (_pastaEmUso is null) return false;
        try
        {
            // Rebuilds the path inside the installed folder; the StartsWith check that follows
            // refuses anything that resolves outside it.
            var caminho = Path.GetFullPath(Path.Combine(_pastaEmUso, relativo.Replace('/', Path.DirectorySeparatorChar)));
            if (!caminho.StartsWith(Path.GetFullPath(_pastaEmUso), StringComparison.OrdinalIgnoreCase) || !File.Exists(caminho))
                return false;
            return string.Equals(ArquivoAssinado.Sha256De(caminho), impressao, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false; // arquivo preso ou desaparecido por um instante: não é motivo para deixar de conferir
        }
    }

    /// <summary>
    /// <c>StartupHook</c> e <c>additionalProbingPaths</c> do runtimeconfig.json são o jeito do .NET de pedir código de fora
    /// do pacote; o texto é procurado sem analisar o JSON, para que chaves em formatos diferentes entrem no mesmo resultado.
    /// </summary>
    private static bool ConfiguracaoDePartidaPerigosa(ZipArchiveEntry entrada)
    {
        // Matching the plain text catches these keys anywhere, even in comments or under other
        // names; a false positive rejects the package and never lets one through.
        using var l = new StreamReader(entrada.Open()); var texto = l.ReadToEnd();
        return new[] { "STARTUP_HOOKS", "StartupHook", "additionalProbingPaths", "APP_PATHS", "PROBING_DIRECTORIES" }
            .Any(p => texto.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Failing to delete must not change the result of the check.
    /// </summary>
    private static void Apagar(string caminho) { try { if (File.Exists(caminho)) File.Delete(caminho); } catch { /* temporário */ } }
}
