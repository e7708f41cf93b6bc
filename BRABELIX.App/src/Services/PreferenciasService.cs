using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRABELIX.App.Services;

/// <summary>
/// Um banco do histórico de abertura (LRU), guardado nas preferências do app<br/>
/// (<c>prefs.json</c>, na pasta do perfil do processo).
/// </summary>
public sealed record BancoRecente(string Caminho, string Nome, string UltimoAcessoUtc);

/// <summary>
/// Serialized whole to prefs.json; a property left out of CopiarPara is not rolled back when Mutar
/// fails to save.
/// </summary>
public sealed class Preferencias
{
    public List<BancoRecente> Recentes { get; set; } = new();
    public string? UltimoBanco { get; set; }

    /// <summary>Fechamentos desde o último backup (contador incremental). — B09</summary>
    [Obsolete("Estado morto: a cadência vive em `contador_backup` (M006), dentro da base. U31.")]
    public int FechamentosDesdeBackup { get; set; }
    /// <summary>Quantos fechamentos puxam um backup. — B09</summary>
    public int BackupCadenciaFechamentos { get; set; } = 5;
    /// <summary>Dias desde o último backup que também puxam um. — B09</summary>
    public int BackupCadenciaDias { get; set; } = 7;
    /// <summary>Teto de cópias na pasta. — B09/B13</summary>
    public int BackupMaxCopias { get; set; } = 10;
    /// <summary>Dias sem backup para o lembrete aparecer. — B09/B13</summary>
    public int BackupLembreteDias { get; set; } = 14;
    /// <summary>Carimbo do último backup feito (UTC ISO-8601).</summary>
    [Obsolete("Estado morto: o carimbo vive em `contador_backup` (M006), dentro da base. U31.")]
    public string? UltimoBackupUtc { get; set; }
    /// <summary>Pasta dos backups.</summary>
    public string? PastaBackup { get; set; }

    /// <summary>O consentimento para comunicar falhas, com o carimbo de quando foi dado.</summary>
    public bool ConsentimentoComunicacaoFalha { get; set; }
    public string? ConsentimentoComunicacaoFalhaEm { get; set; }

    /// <summary>O consentimento de marketing (opt-in, desligado por padrão), com o carimbo.</summary>
    public bool ConsentimentoMarketing { get; set; }
    public string? ConsentimentoMarketingEm { get; set; }

    /// <summary>Panorama dos Cards (M015): mostrar ocultos/encerrados.</summary>
    public bool MostrarOcultas { get; set; }
    public bool MostrarEncerradas { get; set; }
    /// <summary>Lateral das Bases agrupada por tipo.</summary>
    public bool LateralPorTipo { get; set; }
    /// <summary>Itens ocultos no cockpit.</summary>
    public List<string> CockpitOcultos { get; set; } = new();
    /// <summary>Avisos silenciados ("não aparecer mais").</summary>
    public List<string> AvisosSilenciados { get; set; } = new();

    /// <summary>Janela do gráfico do cockpit, em meses.</summary>
    public int GraficoPeriodoMeses { get; set; } = 24;

    /// <summary>Largura da faixa lateral, em pixels. Nula = o padrão.</summary>
    public double? LarguraDaLateral { get; set; }

    /// <summary>Premissas da projeção, por chave.</summary>
    public Dictionary<string, string> PremissasDaProjecao { get; set; } = new();

    /// <summary>O dia da última procura de atualização. Nula = ainda não procurou.</summary>
    public string? UltimaProcuraDeAtualizacao { get; set; }

    /// <summary>A falha do último backup.</summary>
    public string? FalhaDoUltimoBackup { get; set; }

    /// <summary>Atualizar cotações/fatores ao abrir o banco.</summary>
    public bool AtualizarCotacoesAoAbrir { get; set; } = true;

    /// <summary>Detectar transferência na importação — default ligado.</summary>
    public bool DetectarTransferenciaNoImport { get; set; } = true;

    /// <summary>Etapas do "Atualizar tudo" desligadas pelo nome.</summary>
    public List<string> EtapasDesligadasDoAtualizarTudo { get; set; } = new();

    /// <summary>O tema da interface.</summary>
    public string Tema { get; set; } = "sistema";
}

/// <summary>Lê e grava as <see cref="Preferencias"/> em <c>prefs.json</c>.</summary>
public sealed class PreferenciasService
{
    readonly string _arquivo;

    /// <summary>
    /// Mutar keeps this reference when it rolls back, so holders of Atual see the restored values;
    /// RecarregarDepoisDaRestauracao replaces it with a new object.
    /// </summary>
    public Preferencias Atual { get; private set; }
    public string Arquivo => _arquivo;

    public PreferenciasService() : this(CaminhoPadrao()) { }

    public PreferenciasService(string arquivo)
    {
        _arquivo = arquivo;
        Atual = Carregar();
    }

    static string CaminhoPadrao() => Path.Combine(PerfilDoProcesso.Pasta(), "prefs.json");

    /// <summary>
    /// Set only when an unreadable file was moved aside at load; null when the file was missing or
    /// read cleanly.
    /// </summary>
    public string? ArquivoPreservado { get; private set; }

    Preferencias Carregar()
    {
        if (!File.Exists(_arquivo)) return new Preferencias();
        // A file holding the JSON literal null deserializes to null and is treated like malformed
        // JSON: preserved aside, then defaults.
        try { return JsonSerializer.Deserialize<Preferencias>(File.ReadAllText(_arquivo)) ?? Recomecar(); }
        catch { return Recomecar(); }
    }

    /// <summary>Guarda o arquivo ilegível à parte e recomeça com as preferências padrão.</summary>
    Preferencias Recomecar()
    {
        ArquivoPreservado = ArquivoDeConfig.Preservar(_arquivo);
        return new Preferencias();
    }

    /// <summary>
    /// Throws on any write failure; Mutar relies on that to roll back. Callers of Salvar directly
    /// get no rollback.
    /// </summary>
    public void Salvar() =>
        File.WriteAllText(_arquivo, JsonSerializer.Serialize(Atual, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Silencia um aviso ("não aparecer mais") e persiste.</summary>
    public bool Silenciar(string chave)
    {
        // Already silenced counts as success without rewriting the file, so repeated clicks never
        // duplicate the key.
        if (Atual.AvisosSilenciados.Contains(chave)) return true;
        return Mutar(p => p.AvisosSilenciados.Add(chave));
    }

    /// <summary>Se o aviso foi silenciado.</summary>
    public bool AvisoSilenciado(string chave) => Atual.AvisosSilenciados.Contains(chave);

    /// <summary>Define a visibilidade do panorama dos Cards e persiste.</summary>
    public bool DefinirLateral(bool mostrarOcultas, bool mostrarEncerradas) =>
        Mutar(p => { p.MostrarOcultas = mostrarOcultas; p.MostrarEncerradas = mostrarEncerradas; });

    /// <summary>Lateral por tipo (não mistura produtos).</summary>
    public bool DefinirLateralPorTipo(bool porTipo) => Mutar(p => p.LateralPorTipo = porTipo);

    /// <summary>
    /// Raised only after a successful save, never on a rolled-back change.
    /// </summary>
    public event Action? Mudou;

    #region Rede de mutação segura (banners sólidos)

    /// <summary>
    /// Muta as preferências e persiste de forma atômica: se o gravar falhar<br/>
    /// (disco cheio, caminho perdido, permissão), <b>desfaz a mudança em memória</b>,<br/>
    /// em vez de deixar o app rodando com um estado que a próxima execução não<br/>
    /// reproduziria. Devolve se conseguiu gravar — quem chama pode<br/>
    /// acender o banner de "as preferências ficaram em memória".
    /// </summary>
    public bool Mutar(Action<Preferencias> mudanca)
    {
        // The snapshot must be taken before the change runs; lists are mutated in place, so
        // holding the old references would not restore them.
        var antes = JsonSerializer.Serialize(Atual);
        mudanca(Atual);
        try
        {
            Salvar();
            // Inside the try, so an exception from a subscriber also triggers the rollback and
            // returns false even though the file was already written.
            Mudou?.Invoke();
            return true;
        }
        catch
        {
            // Reverte pelo snapshot serializado.
            var voltou = JsonSerializer.Deserialize<Preferencias>(antes);
            // Copying fields keeps the same object instead of swapping Atual, which subscribers
            // and bindings may hold.
            if (voltou is not null) CopiarPara(voltou, Atual);
            return false;
        }
    }

    /// <summary>Copia os campos do snapshot para o objeto VIVO preservando a referência.</summary>
    static void CopiarPara(Preferencias de, Preferencias para)
    {
        // Lists come from the freshly deserialized snapshot, so they replace the live list objects
        // rather than refilling them.
        para.Recentes = de.Recentes;
        para.UltimoBanco = de.UltimoBanco;
        para.PastaBackup = de.PastaBackup;
        para.BackupCadenciaFechamentos = de.BackupCadenciaFechamentos;
        para.BackupCadenciaDias = de.BackupCadenciaDias;
        para.BackupMaxCopias = de.BackupMaxCopias;
        para.BackupLembreteDias = de.BackupLembreteDias;
        para.DetectarTransferenciaNoImport = de.DetectarTransferenciaNoImport;
        para.MostrarOcultas = de.MostrarOcultas;
        para.MostrarEncerradas = de.MostrarEncerradas;
        para.LateralPorTipo = de.LateralPorTipo;
        para.AvisosSilenciados = de.AvisosSilenciados;
        para.ConsentimentoComunicacaoFalha = de.ConsentimentoComunicacaoFalha;
        para.ConsentimentoComunicacaoFalhaEm = de.ConsentimentoComunicacaoFalhaEm;
        para.ConsentimentoMarketing = de.ConsentimentoMarketing;
        para.ConsentimentoMarketingEm = de.ConsentimentoMarketingEm;
        para.GraficoPeriodoMeses = de.GraficoPeriodoMeses;
        para.LarguraDaLateral = de.LarguraDaLateral;
        para.UltimaProcuraDeAtualizacao = de.UltimaProcuraDeAtualizacao;
        para.AtualizarCotacoesAoAbrir = de.AtualizarCotacoesAoAbrir;
        para.EtapasDesligadasDoAtualizarTudo = de.EtapasDesligadasDoAtualizarTudo;
        para.PremissasDaProjecao = de.PremissasDaProjecao;
        para.CockpitOcultos = de.CockpitOcultos;
        para.FalhaDoUltimoBackup = de.FalhaDoUltimoBackup;
        // The obsolete backup counter and stamp are not copied back, so a failed save leaves their
        // mutated values in memory.
        para.Tema = de.Tema;
    }

    /// <summary>Registra a abertura de um banco no topo dos recentes (até 10) e persiste.</summary>
    public void RegistrarAbertura(string caminho, string agoraUtc)
    {
        var nome = Path.GetFileNameWithoutExtension(caminho);
        // Comparison ignores case, so the same path typed with different casing replaces its old
        // entry instead of adding a second one.
        Atual.Recentes.RemoveAll(r => string.Equals(r.Caminho, caminho, StringComparison.OrdinalIgnoreCase));
        Atual.Recentes.Insert(0, new BancoRecente(caminho, nome, agoraUtc));
        // Keeps at most 10: with 11 entries after the insert, RemoveRange(10, 1) drops the oldest.
        if (Atual.Recentes.Count > 10) Atual.Recentes.RemoveRange(10, Atual.Recentes.Count - 10);
        Atual.UltimoBanco = caminho;
        // Unlike Mutar, a failed save here throws to the caller and leaves the in-memory change in
        // place.
        Salvar();
        Mudou?.Invoke();
    }
    #endregion

    #region Restauração

    /// <summary>
    /// Recarrega DO DISCO as preferências depois de uma restauração, preservando do<br/>
    /// objeto vivo os recentes, o último banco e a pasta de backup.
    /// </summary>
    public void RecarregarDepoisDaRestauracao()
    {
        // Captured before the reload because the restored file may carry another machine's or an
        // older recents list and backup folder.
        var daMaquina = (Atual.Recentes, Atual.UltimoBanco, Atual.PastaBackup);
        Preferencias disco;
        try { disco = JsonSerializer.Deserialize<Preferencias>(File.ReadAllText(_arquivo)) ?? new Preferencias(); }
        catch { disco = Atual; }
        disco.Recentes = daMaquina.Item1;
        disco.UltimoBanco = daMaquina.Item2;
        disco.PastaBackup = daMaquina.Item3;
        Atual = disco;
        Salvar(); // também recria o arquivo se a restauração o tinha apagado
        // O tema recarregado volta a valer na hora.
        try { TemaDaCasa.Aplicar(Atual.Tema); } catch { }
        Mudou?.Invoke();
    }
    #endregion
}
