using BRABELIX.Data.Provider;

namespace BRABELIX.App.Services;

/// <summary>
/// Um tipo de falha com as <b>mesmas saídas, em ordem</b>, em toda a tela que
/// abre, troca ou fecha base: a escada de falha, num lugar só.
/// </summary>
public sealed record Escada(TipoFalha Tipo, string Mensagem,
    IReadOnlyList<AcaoEscada> Acoes);

/// <summary>
/// A classificação de uma falha + a escada em ordem. Quem chama <b>mostra
/// cada ação</b> na ordem em que vêm.
/// </summary>
public static class EscadaFalha
{
    /// <summary>
    /// A mensagem de senha que não confere.
    /// </summary>
    public const string SenhaNaoConfere =
        "A senha não confere. Confira as maiúsculas e tente de novo. Se você" +
        " tem certeza da senha, o arquivo pode estar danificado: nesse caso," +
        " restaure um backup.";

    /// <summary>
    /// These instances are shared by every Escada, so callers tell actions apart by their first
    /// field, not by reference.
    /// </summary>
    private static readonly AcaoEscada TentarDeNovo = new AcaoEscada("tentar", "Tentar de novo");
    private static readonly AcaoEscada Localizar = new AcaoEscada("localizar", "Localizar…");
    private static readonly AcaoEscada Restaurar = new AcaoEscada("restaurar", "Restaurar backup");
    private static readonly AcaoEscada AbrirOutro = new AcaoEscada("abrir-outro", "Abrir outro…");
    private static readonly AcaoEscada CriarNovo = new AcaoEscada("criar-novo", "Criar novo");

    /// <summary>
    /// O que cada falha <b>significa</b> e as saídas dela, em ordem. Para o
    /// código de UI que não tem a exceção na mão e mostra um <b>tipo</b>.
    /// </summary>
    public static Escada Para(TipoFalha tipo) => tipo switch
    {
        // A escada CHEIA: #1 "Tentar de novo"; Restaurar quando o arquivo
        // pode estar danificado.
        TipoFalha.Trancado => new Escada(tipo,
            "Este arquivo só abre com senha. Digite a senha e tente de novo." +
            " Se esta base nunca teve senha, o arquivo pode estar danificado:" +
            " nesse caso, restaure um backup.",
            new[] { TentarDeNovo, Restaurar, AbrirOutro, CriarNovo }),

        // O arquivo ESTÁ íntegro — tente de novo em vez de oferecer restaurar
        // o que não se perdeu.
        TipoFalha.EmUso => new Escada(tipo,
            "Este arquivo está em uso por outro programa (outra janela do" +
            " BRABELIX, a sincronização da nuvem ou o antivírus). Ele não está" +
            " danificado e nada foi alterado. Feche o outro programa e" +
            " tente de novo.",
            new[] { TentarDeNovo, AbrirOutro, CriarNovo }),

        TipoFalha.SemPermissao => new Escada(tipo,
            "O BRABELIX não pôde gravar neste arquivo: ele está marcado como" +
            " somente leitura, ou a pasta não permite gravar. Ele não está" +
            " danificado e nada foi alterado. Tire a marca de somente leitura," +
            " ou copie a base para outra pasta, e tente de novo.",
            new[] { TentarDeNovo, AbrirOutro, CriarNovo }),

        // O arquivo do usuário está íntegro: tente de novo ou libere espaço.
        TipoFalha.SemEspaco => new Escada(tipo,
            "O disco está cheio: o BRABELIX não conseguiu abrir a base. Ela não" +
            " está danificada e nada foi alterado. Libere espaço e tente de" +
            " novo.",
            new[] { TentarDeNovo, AbrirOutro, CriarNovo }),

        // Arquivo de zero bytes = sync/cópia que falhou.
        TipoFalha.Vazio => new Escada(tipo,
            "Este arquivo está vazio: não há dados nele, o que costuma ser" +
            " uma cópia ou sincronização que falhou. Nada foi alterado." +
            " Restaure um backup ou abra outro arquivo.",
            new[] { Restaurar, AbrirOutro, CriarNovo }),

        TipoFalha.NaoEncontrado => new Escada(tipo,
            "Não encontramos o arquivo neste caminho. Ele pode ter sido movido" +
            " ou renomeado.",
            new[] { Localizar, AbrirOutro, CriarNovo }),

        TipoFalha.Corrompido => new Escada(tipo,
            "O arquivo parece danificado (não é senha errada)." +
            " Restaure um backup para recuperar seus dados.",
            new[] { Restaurar, AbrirOutro, CriarNovo }),

        TipoFalha.NaoEBase => new Escada(tipo,
            "Este arquivo não é uma base do BRABELIX: ele tem dados, mas não tem o" +
            " registro de versão que o BRABELIX usa. NADA foi alterado nele. Se você" +
            " apontou o arquivo errado, abra outro; se esta era a sua base, restaure" +
            " um backup.",
            new[] { AbrirOutro, Restaurar, CriarNovo }),

        TipoFalha.MaisNova => new Escada(tipo,
            "Este arquivo foi gravado por uma versão MAIS NOVA do BRABELIX: ele está" +
            " íntegro, mas esta versão não sabe lê-lo. Atualize o BRABELIX e abra de" +
            " novo — não restaure um backup por cima dele.",
            new[] { AbrirOutro, CriarNovo }),

        _ => throw new ArgumentOutOfRangeException(nameof(tipo)),
    };

    /// <summary>
    /// A mensagem da falha <b>mais nova</b>, com as versões: restaurar um
    /// backup por cima não a conserta.
    /// </summary>
    public static string MensagemMaisNova(DowngradeBlockedException d) =>
        Para(TipoFalha.MaisNova).Mensagem +
        $" (O arquivo está no schema v{d.DbVersion}; esta versão conhece até a v{d.AppMaxVersion}.)";

    /// <summary>
    /// Order matters: existence is checked first, and Downgrade, schema and password exceptions
    /// must come before the generic SqliteException, UnauthorizedAccessException and IOException
    /// tests that would swallow them.
    /// </summary>
    public static TipoFalha Classificar(string path, Exception ex)
    {
        // Primeiro a existência (não depende de tipo de exceção).
        if (!File.Exists(path)) return TipoFalha.NaoEncontrado;

        // A newer file is intact, so this check has to come before anything that could return
        // Corrompido and lead to restoring a backup over it.
        if (ex is DowngradeBlockedException) return TipoFalha.MaisNova;

        // Os dados existem mas NÃO SÃO BASE BRABELIX.
        if (ex is EsquemaSemControleException) return TipoFalha.NaoEBase;

        // "NotADatabase" é passphrase inválida ou cabeçalho faltando.
        if (ex is InvalidPasswordException)
            return ClassificarNotADb(path);

        // A path that exists but raises not-found is still reported as NaoEncontrado.
        if (ex is FileNotFoundException or DirectoryNotFoundException)
            return TipoFalha.NaoEncontrado;

        if (ex is ArquivoVazioException) return TipoFalha.Vazio;

        // An interrupted migration takes the class of its inner exception only when that is EmUso,
        // SemPermissao or Corrompido; any other inner class falls through and is judged by the
        // outer exception itself.
        if (ex is MigracaoInterrompidaException mi && mi.InnerException is not null)
        {
            // The inner exception is classified twice on this path, once to test and once to
            // return, so every probe it triggers, such as the write probe or the header read, runs
            // twice.
            var c = Classificar(path, mi.InnerException);
            if (c is TipoFalha.EmUso
                or TipoFalha.SemPermissao or TipoFalha.Corrompido)
                return Classificar(path, mi.InnerException);
        }

        // Another window holding the base is reported as in use, with no offer to restore.
        if (ex is BaseEmOutraJanelaException) return TipoFalha.EmUso;

        // Antes do anel de IO.
        if (ex is Microsoft.Data.Sqlite.SqliteException se)
        {
            // Only the low byte is compared, so an extended result code maps to its primary code:
            // 0x20A (IOERR_READ) masks to 10 (IOERR) and falls to Corrompido, 0x305
            // (BUSY_SNAPSHOT) masks to 5 and gives EmUso.
            return (se.SqliteErrorCode & 0xFF) switch
            {
                // SQLITE_BUSY / SQLITE_LOCKED
                5 or 6 => TipoFalha.EmUso,
                // READONLY
                8 => TipoFalha.SemPermissao,
                // CANTOPEN não força Corrompido: uma sonda de gravação decide.
                14 => CausaDoNaoAbre(path),
                // FULL
                13 => TipoFalha.SemEspaco,
                // NOTADB/CORRUPT/IOERR e o resto.
                _ => TipoFalha.Corrompido,
            };
        }

        // Anything that reaches this point without being matched counts as permission for
        // UnauthorizedAccessException and as in use for IOException.
        if (ex is UnauthorizedAccessException) return TipoFalha.SemPermissao;
        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so they
        // must stay matched above this line or they would become EmUso.
        if (ex is IOException) return TipoFalha.EmUso;

        // An unknown exception defaults to damaged, which offers restoring a backup.
        return TipoFalha.Corrompido;
    }

    /// <summary>
    /// O CANTOPEN da lib: uma sonda de gravação com
    /// <see cref="FileShare.ReadWrite"/>. <c>IOException</c> →
    /// <see cref="TipoFalha.EmUso"/>; qualquer outro caso →
    /// <see cref="TipoFalha.SemPermissao"/>. Nunca <c>NaoEncontrado</c> — o
    /// File.Exists já respondeu.
    /// </summary>
    private static TipoFalha CausaDoNaoAbre(string path)
    {
        try
        {
            // The probe opens for read and write with FileShare.ReadWrite, so it still succeeds
            // beside plain readers and writers; only a sharing clash raises IOException and points
            // to EmUso.
            using var _ = new FileStream(path, FileMode.Open,
                FileAccess.ReadWrite, FileShare.ReadWrite);
            // If the probe succeeds, nothing is holding the file, so the open failure is put down
            // to permission.
            return TipoFalha.SemPermissao;
        }
        catch (UnauthorizedAccessException) { return TipoFalha.SemPermissao; }
        catch (IOException) { return TipoFalha.EmUso; }
        catch (Exception) { return TipoFalha.SemPermissao; }
    }

    /// <summary>
    /// "NotADatabase" confunde passphrase inválida com cabeçalho faltando.
    /// Arquivo menor que 512 bytes ou que não é múltiplo de 512 não é base;
    /// os 16 primeiros bytes todos zero ⇒ cabeçalho zerado, arquivo
    /// danificado. Qualquer outro caso: <c>Trancado</c>.
    /// </summary>
    private static TipoFalha ClassificarNotADb(string path)
    {
        try
        {
            var len = new FileInfo(path).Length;
            // A file shorter than 512 bytes or not a whole multiple of 512 is not a base at all:
            // 1000 bytes gives NaoEBase, while 4096 bytes goes on to the header check.
            if (len < 512 || len % 512 != 0)
                return TipoFalha.NaoEBase;
            using var fs = File.OpenRead(path);
            var cab = new byte[16];
            // Sixteen leading zero bytes mean a zeroed header, which is damage rather than a
            // password; a short read skips this test and ends in Trancado.
            if (fs.Read(cab, 0, 16) == 16 && cab.All(b => b == 0))
                return TipoFalha.Corrompido;
        }
        catch { /* testemunho indisponível → Trancado */ }
        // Reached when the header is not all zeros or when the file could not be read, so any
        // doubt becomes a password prompt rather than damage.
        return TipoFalha.Trancado;
    }
}
