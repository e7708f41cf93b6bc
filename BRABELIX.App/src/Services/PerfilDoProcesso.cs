using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>
/// Decide, antes de o banco ser aberto, em qual perfil este processo trabalha: o perfil padrão do
/// sistema ou uma pasta alternativa apontada por <c>--perfil=&lt;caminho&gt;</c>. Também lê o relógio
/// forçado (<c>--agora=</c>), o arquivo de cotações (<c>--cotacoes=</c>) e o modo gravação
/// (<c>--gravacao</c>), que só valem junto com <c>--perfil</c>.
///
/// Sem argumento nenhum o BRABELIX roda no perfil padrão.
/// </summary>
public static class PerfilDoProcesso
{
    /// <summary>Sinalizador do perfil alternativo.</summary>
    public const string Sinalizador = "--perfil=";
    private static string? _alternativo;

    /// <summary>Sinalizador do relógio forçado. Só vale com <c>--perfil</c>.</summary>
    public const string SinalizadorRelogio = "--agora=";
    private static DateTimeOffset? _agora;

    /// <summary>
    /// Sinalizador do arquivo de cotações a usar: <c>--cotacoes=&lt;caminho do cotacoes.db&gt;</c>.
    /// Só vale com <c>--perfil</c>.
    /// </summary>
    public const string SinalizadorCotacoes = "--cotacoes=";

    /// <summary>
    /// Sinalizador do modo gravação: <c>--gravacao</c> (sem valor). Sob ele a faixa do perfil
    /// alternativo não aparece na tela. Só vale com <c>--perfil</c>.
    /// </summary>
    public const string SinalizadorGravacao = "--gravacao";

    /// <summary>Lê o <c>--perfil=</c>. Devolve <c>null</c> quando tudo correu bem, ou um aviso de 1 linha.</summary>
    public static string? Resolver(string[]? args)
    {
        // Only the first --perfil= counts; any later ones are ignored. The prefix match ignores
        // case, so "--PERFIL=" also works.
        var pedido = args?.FirstOrDefault(a => a.StartsWith(Sinalizador, StringComparison.OrdinalIgnoreCase));
        if (pedido is null) return null;                       // sem sinalizador — perfil padrão

        // Quotes are trimmed because a value quoted inside the argument, like --perfil="C:\x", can
        // reach args with them still attached.
        var caminho = pedido[Sinalizador.Length..].Trim().Trim('"');
        if (caminho.Length == 0)
            return "--perfil veio vazio: o BRABELIX segue no perfil padrão.";
        // A relative path would depend on the working directory at launch, so the profile could
        // land in a different folder on each run.
        if (!Path.IsPathFullyQualified(caminho))
            return $"--perfil exige caminho ABSOLUTO (veio «{caminho}»): o BRABELIX segue no perfil padrão.";

        try
        {
            // Creating the folder here makes a bad path fail now, with a message, rather than when
            // the database is first opened; the profile is only switched if this succeeds.
            Directory.CreateDirectory(caminho);
            _alternativo = Path.GetFullPath(caminho);          // só normaliza o caminho
            return null;
        }
        catch (Exception e)
        {
            return $"--perfil «{caminho}» não pôde ser criado ({e.GetType().Name}): o BRABELIX segue no perfil padrão.";
        }
    }

    /// <summary>
    /// Aplica o <c>--agora=</c> antes de qualquer leitura do relógio. Sem <c>--perfil</c> é ignorado,
    /// e uma data inválida também: o relógio segue o do sistema.
    /// </summary>
    public static string? ResolverRelogio(string[]? args)
    {
        var pedido = args?.FirstOrDefault(a => a.StartsWith(SinalizadorRelogio, StringComparison.OrdinalIgnoreCase));
        if (pedido is null) return null;

        // Depends on Resolver having run first: until --perfil is read, EhAlternativo is false and
        // --agora is refused even when both were passed.
        if (!EhAlternativo)
            return "--agora só vale junto com --perfil: no perfil padrão o relógio é o do sistema. Ignorado.";

        var texto = pedido[SinalizadorRelogio.Length..].Trim().Trim('"');
        // AssumeUniversal reads a date without an offset as UTC, and AdjustToUniversal converts
        // one with an offset, so _agora always holds offset zero; "2024-03-01T12:00-03:00" becomes
        // 15:00 UTC.
        if (!DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture,
                                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var agora))
            return $"--agora «{texto}» não é uma data ISO válida: o BRABELIX segue com o relógio do sistema.";

        _agora = agora;
        return null;
    }

    /// <summary>O relógio DESTE processo — forçado com o <c>--agora=</c>, ou o do sistema.</summary>
    public static IClockApp Relogio() =>
        _agora is { } agora ? new RelogioFixo(agora) : new RelogioDoSistema();

    /// <summary>O instante forçado pelo <c>--agora=</c> (em UTC), ou <c>null</c>.</summary>
    public static DateTimeOffset? RelogioForcado => _agora;

    /// <summary>O caminho de <c>--cotacoes=</c>, quando é válido: só com <c>--perfil</c>, e o arquivo tem de existir.</summary>
    public static string? CotacoesDaGravacao { get; private set; }

    /// <summary>Lê o <c>--cotacoes=</c>. Só vale junto com <c>--perfil</c>; caminho inexistente é ignorado.</summary>
    public static string? ResolverCotacoes(string[]? args)
    {
        var pedido = args?.FirstOrDefault(a => a.StartsWith(SinalizadorCotacoes, StringComparison.OrdinalIgnoreCase));
        if (pedido is null) return null;

        // Same ordering rule as --agora: Resolver must run before this, or a valid --cotacoes is
        // ignored.
        if (!EhAlternativo)
            return "--cotacoes só vale junto com --perfil: no perfil padrão as cotações são as do serviço. Ignorado.";

        var caminho = pedido[SinalizadorCotacoes.Length..].Trim().Trim('"');
        // IsPathRooted is looser than the IsPathFullyQualified check on --perfil:
        // "\dados\cotacoes.db" passes here and resolves against the current drive.
        if (!Path.IsPathRooted(caminho) || !File.Exists(caminho))
            return $"--cotacoes «{caminho}» não é um arquivo existente com caminho absoluto: ignorado.";

        CotacoesDaGravacao = caminho;
        return null;
    }

    /// <summary>O processo está em modo gravação (<c>--gravacao</c> junto com <c>--perfil</c>)?</summary>
    public static bool EmGravacao { get; private set; }

    /// <summary>Lê o <c>--gravacao</c>. Só vale junto com <c>--perfil</c>.</summary>
    public static string? ResolverGravacao(string[]? args)
    {
        // Unlike the valued flags, --gravacao must match a whole argument (after Trim), so
        // "--gravacao=1" or "--gravacaox" is not recognised.
        if (!(args?.Any(a => string.Equals(a.Trim(), SinalizadorGravacao, StringComparison.OrdinalIgnoreCase)) ?? false))
            return null;

        // Same ordering rule: needs Resolver already applied.
        if (!EhAlternativo)
            return "--gravacao só vale junto com --perfil: no perfil padrão não há faixa a esconder. Ignorado.";

        EmGravacao = true;
        return null;
    }

    /// <summary>
    /// Esquece os sinalizadores — os testes sobem mais de uma janela no mesmo processo, e o
    /// sinalizador não pode escorrer de um teste para o outro.
    /// </summary>
    public static void Esquecer()
    {
        _alternativo = null;
        _agora = null;
        CotacoesDaGravacao = null;
        EmGravacao = false;
        // Also resets the installation state, so a test that follows starts from the same state as
        // a fresh process.
        AmbienteDaInstalacao.Esquecer();
    }

    /// <summary>O perfil alternativo está definido?</summary>
    public static bool EhAlternativo => _alternativo is not null;

    /// <summary>O caminho do perfil alternativo, ou <c>null</c>.</summary>
    public static string? PastaAlternativa => _alternativo;

    /// <summary>Mostra a faixa do perfil alternativo na tela? Não sob <c>--gravacao</c>.</summary>
    public static bool MostraFaixaDoPerfil => EhAlternativo && !EmGravacao;

    /// <summary>
    /// A pasta DESTE perfil (garantida a existência): a do <c>--perfil</c>, ou a padrão em ApplicationData.
    /// </summary>
    public static string Pasta()
    {
        // Each call creates the folder again, so code that deletes it between calls still gets a
        // folder that exists.
        var pasta = _alternativo ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AmbienteDaInstalacao.NomeDaPasta);

        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>A pasta do usuário do Windows.</summary>
    public static string PastaDoUsuarioDoWindows() =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Onde o PDF do Dashboard é gravado: a subpasta <c>saida</c> do perfil alternativo, ou, no perfil
    /// padrão, a pasta decidida por <see cref="PastaDeSaidaLocal"/>.
    /// </summary>
    public static string PastaDeSaida()
    {
        if (_alternativo is null)
            return PastaDeSaidaLocal(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                     Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        // In the alternate profile the reports stay inside that folder, never in the user's
        // Documents.
        var pasta = Path.Combine(_alternativo, "saida");

        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>
    /// Decide a pasta de saída do perfil padrão: dentro de Documentos quando ela existe e não é
    /// sincronizada; senão, dentro da pasta do usuário.
    /// </summary>
    public static string PastaDeSaidaLocal(string? documentos, string perfilDoUsuario)
    {
        // Null, blank or synced Documents all fall back to the user folder, keeping reports out of
        // cloud sync.
        var pastaDocumentos = !string.IsNullOrWhiteSpace(documentos)
                              && !PastaSincronizada.Avaliar(documentos).Sincronizada;

        var pasta = pastaDocumentos
            ? Path.Combine(documentos!, AmbienteDaInstalacao.NomeDaPasta)
            : Path.Combine(perfilDoUsuario, AmbienteDaInstalacao.NomeDaPasta);

        // Failure is swallowed so that only choosing a path never throws; the path is still
        // returned.
        try
        {
            Directory.CreateDirectory(pasta);
        }
        catch
        {
            // quem grava checa de novo e devolve a mensagem
        }

        return pasta;
    }

    /// <summary>
    /// O texto da faixa do perfil alternativo, com o caminho resolvido e, se houver, o relógio forçado;
    /// <c>null</c> no perfil padrão.
    /// </summary>
    public static string? AvisoDeTela
    {
        get
        {
            if (_alternativo is not null)
            {
                // The path shown is the normalised one from GetFullPath, not the raw argument
                // text.
                var texto = $"PERFIL ALTERNATIVO: o BRABELIX está guardando configuração em «{_alternativo}», Não na pasta do seu usuário. É um modo de teste — feche e reabra sem «--perfil» para voltar ao normal.";

                // The clock line is added only together with --perfil, since --agora is refused
                // without it.
                if (_agora is { } agora)
                    texto += $" ⏰ E o RELÓGIO está forçado em {agora:yyyy-MM-dd HH:mm} UTC.";

                return texto;
            }

            return null;
        }
    }
}
