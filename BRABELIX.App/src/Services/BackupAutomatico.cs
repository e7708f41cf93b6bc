using System.Globalization;
using BRABELIX.Data.Backup;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>A cadência do backup automático: a cada tantos fechamentos ou tantos dias, o que vier primeiro.</summary>
public sealed record CadenciaDoBackup(int EveryNClosings, int EveryNDays);

/// <summary>
/// O backup automático: conta os fechamentos de cada base (na própria base, tabela
/// <c>contador_backup</c>) e, no fechamento em que a cadência vence, grava uma cópia na pasta de
/// backup, confere que ela abre, guarda a configuração junto e mantém só as mais recentes. Uma
/// falha fica anotada e é dita na abertura seguinte.
/// </summary>
public sealed class BackupAutomaticoService
{
    private static readonly CultureInfo Br = new("pt-BR");
    private readonly SessaoBanco _sessao;
    private readonly PreferenciasService _prefs;
    private readonly CanalAvisos _avisos;
    private readonly SqlCipherProvider _provider;
    private readonly BackupService _backup;

    public BackupAutomaticoService(SessaoBanco sessao, PreferenciasService prefs, CanalAvisos avisos,
        SqlCipherProvider provider, BackupService backup)
    {
        _sessao = sessao;
        _prefs = prefs;
        _avisos = avisos;
        _provider = provider;
        _backup = backup;
    }

    public CadenciaDoBackup Cadencia => new(_prefs.Atual.BackupCadenciaFechamentos, _prefs.Atual.BackupCadenciaDias);

    /// <summary>Onde vão as cópias da base: a pasta escolhida nas preferências, ou «backups» ao lado dela.</summary>
    public string PastaDe(string caminhoDaBase)
        => string.IsNullOrWhiteSpace(_prefs.Atual.PastaBackup)
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(caminhoDaBase))!, "backups")
            : _prefs.Atual.PastaBackup!;

    /// <summary>O <c>nuvem.json</c> deste perfil, que vai no pacote de configuração de cada cópia.</summary>
    public string CaminhoNuvem() => Path.Combine(PerfilDoProcesso.Pasta(), "nuvem.json");

    private static DateTimeOffset Agora => PerfilDoProcesso.Relogio().Agora;

    private ContadorBackup? Contador()
    {
        try { return _sessao.Conexao is { } c ? new ContadorBackupRepository(c).Obter() : null; }
        catch (Exception) { return null; }
    }

    // The counter is housekeeping, not the person's data: it is written even under the licence fence.
    private void GravarContador(int fechamentos, string? ultimo)
    {
        if (_sessao.Conexao is not { } c) return;
        using var _ = CercaDeEscrita.Suspender(c);
        new ContadorBackupRepository(c).Atualizar(fechamentos, ultimo);
    }

    /// <summary>O estado do backup da base aberta, para a tela de preferências.</summary>
    public EstadoDoBackup Estado()
    {
        var caminho = _sessao.CaminhoAtual;
        if (caminho is null || _sessao.Conexao is null)
            return new EstadoDoBackup(false, null, 0, "", false, Cadencia.EveryNClosings);
        var pasta = PastaDe(caminho);
        var contador = Contador();
        var alcancavel = BackupService.PastaGravavel(pasta, out var recusa);
        var mesmoDisco = string.Equals(Path.GetPathRoot(Path.GetFullPath(pasta)),
            Path.GetPathRoot(Path.GetFullPath(caminho)), StringComparison.OrdinalIgnoreCase);
        return new EstadoDoBackup(true, contador?.UltimoBackupEm, contador?.FechamentosDesdeUltimo ?? 0, pasta,
            mesmoDisco, Cadencia.EveryNClosings, alcancavel, alcancavel ? null : recusa);
    }

    /// <summary>
    /// O passo do fechamento (sair, fechar a janela): conta mais um fechamento e, vencida a
    /// cadência, grava a cópia. Nunca levanta.
    /// </summary>
    public void AoFechar(string? motivo = null)
    {
        var caminho = _sessao.CaminhoAtual;
        var conexao = _sessao.Conexao;
        if (caminho is null || conexao is null) return;
        try
        {
            var contador = Contador();
            var fechamentos = (contador?.FechamentosDesdeUltimo ?? 0) + 1;
            var ultimo = contador?.UltimoBackupEm;
            var dias = ultimo is not null && DateTimeOffset.TryParse(ultimo, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var u)
                ? (Agora - u).TotalDays : (double?)null;
            if (fechamentos < Cadencia.EveryNClosings && (dias is null || dias < Cadencia.EveryNDays))
            {
                GravarContador(fechamentos, ultimo);
                return;
            }
            var pasta = PastaDe(caminho);
            if (!BackupService.PastaGravavel(pasta, out var recusa))
                throw new IOException(recusa);
            var destino = Path.Combine(pasta, NomeDaCopia(caminho, Agora));
            _backup.BackupNow(conexao, destino);
            // The copy counts only when it opens with the base's password and passes the check.
            using (var prova = _provider.AbrirSomenteLeitura(destino, _sessao.SenhaRetida))
                if (!BackupService.BaseIntegra(prova, out var dano))
                    throw new IOException("a cópia gravada não passou na conferência: " + dano);
            try { new BackupBundleService().EmpacotarConfig(destino, _prefs.Arquivo, CaminhoNuvem()); }
            catch (Exception ex) { RegistroDeFalhas.Gravar(ex, "backup: config"); }
            GravarContador(0, Agora.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            RotacionarCopias(pasta, caminho, _prefs.Atual.BackupMaxCopias, BasesLembradas(_prefs.Atual));
            BackupDeuCerto();
        }
        catch (Exception ex)
        {
            RegistroDeFalhas.Gravar(ex, "backup: ao fechar" + (motivo is null ? "" : " (" + motivo + ")"));
            _prefs.Mutar(p => p.FalhaDoUltimoBackup =
                $"{Agora.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Br)}: {ex.Message}");
        }
    }

    /// <summary>Uma cópia foi feita: a falha anotada de antes deixa de valer.</summary>
    public void BackupDeuCerto()
    {
        if (_prefs.Atual.FalhaDoUltimoBackup is not null)
            _prefs.Mutar(p => p.FalhaDoUltimoBackup = null);
    }

    /// <summary>O aviso, uma vez, da falha do backup automático do fechamento anterior.</summary>
    public string? AvisoDaFalhaAnterior()
    {
        if (_prefs.Atual.FalhaDoUltimoBackup is not { } falha) return null;
        _prefs.Mutar(p => p.FalhaDoUltimoBackup = null);
        return "O backup automático do último fechamento NÃO foi feito (" + falha + "). "
               + "Faça um agora em Arquivo › Backup agora, ou confira a pasta de backup em Preferências.";
    }

    /// <summary>O lembrete da abertura quando o último backup é mais velho que o combinado (ou nunca houve, passada a cadência).</summary>
    public string? Lembrete()
    {
        var estado = Estado();
        if (!estado.BancoAberto) return null;
        if (estado.DiasDesde is { } dias && dias >= _prefs.Atual.BackupLembreteDias)
            return $"O último backup desta base tem {Plural.De(dias, "dia", "dias")}. Faça um agora: Arquivo › Backup agora.";
        if (estado.NuncaHouve && estado.FechamentosDesde >= Cadencia.EveryNClosings)
            return "Esta base ainda não tem nenhum backup. Faça um agora: Arquivo › Backup agora.";
        return null;
    }

    /// <summary>As cópias da base aberta na pasta de backup, da mais nova à mais velha.</summary>
    public IReadOnlyList<CopiaGuardada> CopiasGuardadas()
    {
        if (_sessao.CaminhoAtual is not { } caminho) return [];
        var pasta = PastaDe(caminho);
        return Directory.Exists(pasta)
            ? CopiasDe(pasta, caminho, BasesLembradas(_prefs.Atual))
                .Select(a => new CopiaGuardada(a.Caminho, a.Quando, new FileInfo(a.Caminho).Length))
                .ToList()
            : [];
    }

    /// <summary>O nome da cópia: o nome da base e o instante local, <c>casa_aaaaMMdd_HHmmss.db3</c>.</summary>
    public static string NomeDaCopia(string caminhoDaBase, DateTimeOffset quando)
        => Path.GetFileNameWithoutExtension(caminhoDaBase) + "_"
           + quando.ToLocalTime().ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".db3";

    /// <summary>Os nomes (sem extensão) das bases lembradas nas preferências.</summary>
    public static IReadOnlySet<string> BasesLembradas(Preferencias p)
        => p.Recentes.Select(r => Path.GetFileNameWithoutExtension(r.Caminho))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mantém as <paramref name="maxCopias"/> cópias mais novas da base (com os pacotes de
    /// configuração delas) e apaga as demais. Cópias de outra base lembrada cujo nome começa igual
    /// não são tocadas.
    /// </summary>
    public static void RotacionarCopias(string pasta, string caminhoDaBase, int maxCopias, IReadOnlySet<string> basesLembradas)
    {
        if (maxCopias < 1 || !Directory.Exists(pasta)) return;
        foreach (var velha in CopiasDe(pasta, caminhoDaBase, basesLembradas).Skip(maxCopias))
        {
            try
            {
                File.Delete(velha.Caminho);
                var pacote = BackupBundleService.PacoteDe(velha.Caminho);
                if (File.Exists(pacote)) File.Delete(pacote);
            }
            catch (Exception ex) { RegistroDeFalhas.Gravar(ex, "backup: rodízio"); }
        }
    }

    // The copies of one base: "<name>_yyyyMMdd_HHmmss.db3", newest first.
    private static IEnumerable<(string Caminho, DateTime? Quando)> CopiasDe(string pasta, string caminhoDaBase,
        IReadOnlySet<string> basesLembradas)
    {
        var nome = Path.GetFileNameWithoutExtension(caminhoDaBase);
        return Directory.EnumerateFiles(pasta, nome + "_*.db3")
            .Select(a => (Caminho: a, Stem: Path.GetFileNameWithoutExtension(a)))
            .Where(a => a.Stem.Length == nome.Length + 16
                        && !basesLembradas.Any(b => b.Length > nome.Length && !b.Equals(nome, StringComparison.OrdinalIgnoreCase)
                                                    && a.Stem.StartsWith(b + "_", StringComparison.OrdinalIgnoreCase)))
            .Select(a => (a.Caminho, Quando: DateTime.TryParseExact(a.Stem[^15..], "yyyyMMdd_HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var q) ? q : (DateTime?)null))
            .Where(a => a.Quando is not null)
            .OrderByDescending(a => a.Quando);
    }

    /// <summary>Um tamanho de arquivo para a pessoa: «512 bytes», «1,2 MB».</summary>
    public static string Tamanho(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => (bytes / 1024.0).ToString("N1", Br) + " KB",
        < 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024)).ToString("N1", Br) + " MB",
        _ => (bytes / (1024.0 * 1024 * 1024)).ToString("N1", Br) + " GB",
    };
}
