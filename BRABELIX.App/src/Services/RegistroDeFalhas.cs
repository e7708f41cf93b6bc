namespace BRABELIX.App.Services;

/// <summary>
/// Onde a interface anota o que falha por dentro: uma linha em <c>falhas.log</c>, na pasta do perfil do
/// usuário.
/// </summary>
public static class RegistroDeFalhas
{
    /// <summary>
    /// Null until set directly or by TravarNaBancada; while null, Pasta is recomputed from the
    /// process profile on every read.
    /// </summary>
    private static string? _pasta;

    /// <summary>
    /// A pasta do registro. Sem valor definido, é a do perfil alternativo do processo, quando há um, ou a
    /// do perfil real (<see cref="PastaDoPerfilReal"/>).
    /// </summary>
    public static string Pasta
    {
        // Only the alternative profile's folder is passed; in the real profile PastaPadrao falls
        // back to PastaDoPerfilReal, so a blank alternative folder also ends up there.
        get => _pasta ?? PastaPadrao(PerfilDoProcesso.EhAlternativo, PerfilDoProcesso.EhAlternativo ? PerfilDoProcesso.Pasta() : null);
        set => _pasta = value;
    }

    /// <summary>
    /// A pasta do perfil alternativo, quando ele existe e tem pasta; senão, a do perfil real.
    /// </summary>
    public static string PastaPadrao(bool perfilAlternativo, string? pastaDoPerfil) =>
        perfilAlternativo && !string.IsNullOrWhiteSpace(pastaDoPerfil)
            ? pastaDoPerfil
            : PastaDoPerfilReal;

    /// <summary>
    /// Aciona a trava da bancada: o registro passa a ir para <paramref name="pastaDaBancada"/> e nunca
    /// grava no perfil real.
    /// </summary>
    public static void TravarNaBancada(string pastaDaBancada)
    {
        // The flag is set before the folder so that the check in CaminhoGirado compares against
        // the bench folder; nothing here ever clears it.
        _travadoNaBancada = true;
        _pasta = pastaDaBancada;
    }

    /// <summary>
    /// Setting Pasta afterwards does not undo the lock, but a bench-locked process that points
    /// Pasta back at the real profile gets an exception on each write.
    /// </summary>
    public static bool TravadoNaBancada => _travadoNaBancada;
    private static bool _travadoNaBancada;

    /// <summary>
    /// O caminho do registro, girando o arquivo para <see cref="ArquivoAnterior"/> quando passa do teto.
    /// </summary>
    private static string CaminhoGirado()
    {
        // Travado na bancada, o registro recusa a pasta do perfil real.
        if (_travadoNaBancada
            && string.Equals(Path.GetFullPath(Pasta).TrimEnd(Path.DirectorySeparatorChar),
                             Path.GetFullPath(PastaDoPerfilReal).TrimEnd(Path.DirectorySeparatorChar),
                             StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Na bancada, o registro de falhas não grava no perfil real.");
        // The folder is created before the size check so the first write on a fresh profile has
        // somewhere to go.
        Directory.CreateDirectory(Pasta);
        var caminho = Path.Combine(Pasta, Arquivo);
        try
        {
            // Rotation failures are swallowed: with the old file locked, writing continues into
            // the oversized falhas.log rather than losing the line.
            var atual = new FileInfo(caminho);
            // Strictly greater: a file of exactly 1,048,576 bytes keeps growing until the next
            // write finds it past the cap.
            if (atual.Exists && atual.Length > TetoEmBytes)
                File.Move(caminho, Path.Combine(Pasta, ArquivoAnterior), overwrite: true);
        }
        catch { }
        // Exceptions from the bench check and from CreateDirectory are not caught here; Anotar and
        // Gravar turn them into a null return.
        return caminho;
    }

    public const string Arquivo = "falhas.log";

    /// <summary>Teto do registro: passado de 1 MB, rola para o <c>falhas.1.log</c>.</summary>
    public const long TetoEmBytes = 1_048_576;

    /// <summary>A rolagem de um pedaço só.</summary>
    public const string ArquivoAnterior = "falhas.1.log";

    /// <summary>
    /// Acrescenta uma linha livre ao mesmo registro de falhas (<c>falhas.log</c>), na mesma pasta rotativa
    /// de <c>Gravar</c>. Nula quando o lugar está tomado.
    /// </summary>
    public static string? Anotar(string linha, string origem, DateTimeOffset? agora = null)
    {
        try
        {
            // Rotation happens before the append, so the line that pushes the file past the cap
            // still lands in falhas.log.
            var caminho = CaminhoGirado();
            File.AppendAllText(caminho,
                $"{agora ?? DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{origem}] {linha}\n\n");
            return caminho;
        }
        catch
        {
            // Any failure, including the bench refusal, comes back as null instead of throwing, so
            // logging never interrupts the caller.
            return null;
        }
    }

    /// <summary>
    /// Registra uma exceção, com a pilha inteira. Nula quando o lugar está tomado (arquivo aberto na
    /// varredura do antivírus, etc.).
    /// </summary>
    public static string? Gravar(Exception ex, string origem = "interface", DateTimeOffset? agora = null)
    {
        try
        {
            var caminho = CaminhoGirado();
            // StackTrace is null for an exception that was never thrown, which leaves an empty
            // line before the separator.
            File.AppendAllText(caminho,
                $"{agora ?? DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{origem}] {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            return caminho;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A pasta do perfil real do usuário, em <c>LocalApplicationData</c>, em todo processo.
    /// </summary>
    public static string PastaDoPerfilReal { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRABELIX");
}
