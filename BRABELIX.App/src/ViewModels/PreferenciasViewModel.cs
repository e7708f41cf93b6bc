using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Um aviso do catálogo com a escolha "não perguntar de novo", persistida nas preferências.</summary>
public sealed class AvisoVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly PreferenciasService _prefs;
    private readonly Action _aoMudar;
    private readonly Action<string> _dizer;

    public AvisoVM(AvisoCatalogado aviso, PreferenciasService prefs, Action aoMudar, Action<string> dizer)
    {
        Aviso = aviso;
        _prefs = prefs;
        _aoMudar = aoMudar;
        _dizer = dizer;
    }

    /// <summary>O aviso por dentro — a chave, a tela, a ação e a descrição.</summary>
    public AvisoCatalogado Aviso { get; }

    /// <summary>A tela onde o aviso aparece.</summary>
    public string Onde => Aviso.Onde;

    /// <summary>O que a pessoa reconhece: a ação que o aviso contém; sem ela, a tela.</summary>
    public string Rotulo => Aviso.Acao ?? Aviso.Onde;

    /// <summary>Onde o aviso aparece e o que o dispara — para a pessoa reconhecer sem ler o diálogo inteiro.</summary>
    public string Descricao => Aviso.Descricao;

    /// <summary>"Não perguntar de novo" deste aviso. Grava no ato (<see cref="PreferenciasService.Mutar"/>); se o
    /// disco recusar, diz isso e a caixa volta a refletir o que está gravado.</summary>
    public bool Silenciado
    {
        get => _prefs.AvisoSilenciado(Aviso.Chave);
        set
        {
            // Bail out when nothing changed, so that re-binding the checkbox neither writes to
            // disk nor fires notifications.
            if (value == Silenciado) return;
            if (!_prefs.Mutar(p =>
            {
                if (value)
                {
                    // Guards against a duplicate key in the silenced list, since the list is kept
                    // as a plain collection.
                    if (!p.AvisosSilenciados.Contains(Aviso.Chave)) p.AvisosSilenciados.Add(Aviso.Chave);
                }
                else p.AvisosSilenciados.Remove(Aviso.Chave);
            }))
            {
                _dizer("Não consegui GRAVAR a preferência (o disco recusou) — o aviso continua como estava.");
            }
            // Notifies even when the write fails, so the checkbox re-reads the stored value and
            // drops the click that was refused.
            OnPropertyChanged();
            // Lets the page recompute TemAvisoSilenciado, which enables the bulk undo.
            _aoMudar();
        }
    }

    /// <summary>O desfazer em lote (<c>PreferenciasViewModel.DesfazerSilenciadosCommand</c>) limpa a lista no disco —
    /// avisa cada caixa para refletir o estado novo.</summary>
    public void NotificarSilenciado() => OnPropertyChanged(nameof(Silenciado));
}

/// <summary>
/// Preferências do usuário — backup, importação, avisos, privacidade, gráficos e aparência. Cada controle grava no
/// ato, no setter — ninguém precisa clicar em salvar. As seções aparecem uma por vez, ou pela busca.
/// </summary>
public sealed class PreferenciasViewModel : ViewModelBase
{
    private readonly PreferenciasService _prefs;
    private readonly BackupAutomaticoService? _backup;
    private readonly Func<string> _agoraUtc;

    public PreferenciasViewModel(PreferenciasService prefs, BackupAutomaticoService? backup = null,
        Func<string>? agoraIso = null)
    {
        _prefs = prefs;
        _backup = backup;
        // The default stamp is UTC in ISO form with a literal Z, for example 2024-03-05T14:07:09Z.
        // Tests can inject a fixed clock instead.
        _agoraUtc = agoraIso ?? (() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));

        // Os avisos do produto, cada um com a sua caixa — o que está na lista silenciadora não pergunta.
        foreach (var aviso in CatalogoAvisos.Todos)
            Avisos.Add(new AvisoVM(aviso, prefs, aoMudar: () => OnPropertyChanged(nameof(TemAvisoSilenciado)), Dizer));
        // O tema pode mudar por outra tela — reflete sem regravar.
        prefs.Mudou += NotificarTema;
    }

    private string _secaoAtiva = "Backup";
    private string _busca = "";

    /// <summary>As seções, na ordem da página.</summary>
    public IReadOnlyList<string> Secoes { get; } = ["Backup", "Importação", "Avisos", "Privacidade", "Gráficos", "Aparência"];

    /// <summary>A seção aberta quando não há busca. Escolher uma seção encerra a busca.</summary>
    public string SecaoAtiva
    {
        get => _secaoAtiva;
        set
        {
            // Nothing happens when the same section is chosen again, so clicking the open section
            // does not clear the search.
            if (!SetProperty(ref _secaoAtiva, value)) return;
            if (!string.IsNullOrWhiteSpace(_busca))
            {
                // The field is set directly so the Busca setter does not run, and visibility is
                // notified only once, just below.
                _busca = "";
                OnPropertyChanged(nameof(Busca));
            }
            NotificarVisibilidade();
        }
    }

    /// <summary>A busca: com texto, aparecem as seções cujo nome ou palavras-chave o contêm, sem olhar acentos.</summary>
    public string Busca
    {
        get => _busca;
        set
        {
            if (SetProperty(ref _busca, value)) NotificarVisibilidade();
        }
    }

    /// <summary>
    /// Decomposes with FormD and drops the combining marks, so "Importação" becomes "Importacao"
    /// and a search for "importacao" matches it.
    /// </summary>
    private static string SemAcento(string s)
    {
        var decomposto = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposto.Length);
        foreach (var c in decomposto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// With a search, a section shows if its keywords or its own name contain the trimmed term,
    /// ignoring case and accents, so several sections can show at once. Without a search, only the
    /// active section shows.
    /// </summary>
    private bool SecaoVisivel(string secao) =>
        !string.IsNullOrWhiteSpace(Busca)
            ? SemAcento(PalavrasPorSecao[secao] + " " + secao).Contains(SemAcento(Busca.Trim()), StringComparison.OrdinalIgnoreCase)
            : string.Equals(SecaoAtiva, secao, StringComparison.Ordinal);

    public bool MostraBackup => SecaoVisivel("Backup");
    public bool MostraImportacao => SecaoVisivel("Importação");
    public bool MostraAvisos => SecaoVisivel("Avisos");
    public bool MostraPrivacidade => SecaoVisivel("Privacidade");
    public bool MostraGraficos => SecaoVisivel("Gráficos");
    public bool MostraAparencia => SecaoVisivel("Aparência");

    /// <summary>
    /// Only meaningful during a search, since without one the active section is always visible.
    /// </summary>
    public bool BuscaSemResultado => !string.IsNullOrWhiteSpace(Busca) &&
        !MostraBackup && !MostraImportacao && !MostraAvisos && !MostraPrivacidade && !MostraGraficos && !MostraAparencia;

    /// <summary>
    /// Every Mostra* property and BuscaSemResultado depend on both Busca and SecaoAtiva, so both
    /// setters must raise them all.
    /// </summary>
    private void NotificarVisibilidade()
    {
        OnPropertyChanged(nameof(MostraBackup));
        OnPropertyChanged(nameof(MostraImportacao));
        OnPropertyChanged(nameof(MostraAvisos));
        OnPropertyChanged(nameof(MostraPrivacidade));
        OnPropertyChanged(nameof(MostraGraficos));
        OnPropertyChanged(nameof(MostraAparencia));
        OnPropertyChanged(nameof(BuscaSemResultado));
    }

    /// <summary>Os avisos do catálogo, cada um com a sua caixa de "não perguntar de novo".</summary>
    public ObservableCollection<AvisoVM> Avisos { get; } = [];

    public IReadOnlyList<string> OpcoesDeTema { get; } =
        TemaDaCasa.Escolhas.Select(TemaDaCasa.Rotulo).ToList();

    public IReadOnlyList<int> PeriodosDisponiveis { get; } = GraficoPeriodos.Disponiveis;

    public string? Resultado { get; private set; }

    /// <summary>O tema mudou por outra tela — a caixa reflete sem regravar.</summary>
    public void NotificarTema() => OnPropertyChanged(nameof(TemaEscolhido));

    private void Dizer(string msg) { Resultado = msg; OnPropertyChanged(nameof(Resultado)); }

    /// <summary>Grava a mudança nas preferências; se o disco recusar, diz isso e devolve <c>false</c>.</summary>
    private bool Gravar(Action<Preferencias> mudanca)
    {
        var foi = _prefs.Mutar(mudanca);
        if (!foi)
            Dizer("Não consegui GRAVAR a preferência (o disco recusou) — o valor anterior foi mantido.");
        return foi;
    }

    public int BackupCadenciaFechamentos
    {
        get => _prefs.Atual.BackupCadenciaFechamentos;
        set
        {
            if (value == BackupCadenciaFechamentos) return;
            // Rejects zero and negative values without writing, then notifies so the field snaps
            // back to the stored value.
            if (value < 1) { Dizer("A cadência por fechamentos precisa ser ao menos 1 — nada mudou."); NotificarBackup(); return; }
            // A frase só se confirma se o gravar confirmou.
            if (Gravar(p => p.BackupCadenciaFechamentos = value)) Dizer(FraseCadencia);
            // Always notifies, so after a failed write the fields show what is stored rather than
            // what was typed.
            NotificarBackup();
        }
    }

    public int BackupCadenciaDias
    {
        get => _prefs.Atual.BackupCadenciaDias;
        set
        {
            if (value == BackupCadenciaDias) return;
            if (value < 1) { Dizer("A cadência por dias precisa ser ao menos 1 — nada mudou."); NotificarBackup(); return; }
            if (Gravar(p => p.BackupCadenciaDias = value)) Dizer(FraseCadencia);
            NotificarBackup();
        }
    }

    public int BackupMaxCopias
    {
        get => _prefs.Atual.BackupMaxCopias;
        set
        {
            if (value == BackupMaxCopias) return;
            if (value < 1) { Dizer("O número de cópias precisa ser ao menos 1 — nada mudou."); NotificarBackup(); return; }
            if (Gravar(p => p.BackupMaxCopias = value))
                Dizer($"A rotação vai manter as {value} cópias mais novas (a mais velha sai no próximo backup).");
            NotificarBackup();
        }
    }

    public int BackupLembreteDias
    {
        get => _prefs.Atual.BackupLembreteDias;
        set
        {
            if (value == BackupLembreteDias) return;
            if (value < 1) { Dizer("O lembrete precisa ser ao menos 1 dia — nada mudou."); NotificarBackup(); return; }
            if (Gravar(p => p.BackupLembreteDias = value))
                Dizer($"Aviso quando o último backup passar de {Plural.De(value, "dia", "dias")}.");
            NotificarBackup();
        }
    }

    /// <summary>
    /// With a backup service, the cadence shown is the service's own, which can differ from the
    /// stored preferences. Without one, it comes from the preferences.
    /// </summary>
    public string FraseCadencia => _backup is null
        ? $"Backup automático a cada {Plural.De(_prefs.Atual.BackupCadenciaFechamentos, "fechamento", "fechamentos")} " +
          $"ou {Plural.De(_prefs.Atual.BackupCadenciaDias, "dia", "dias")} — o que vier primeiro."
        : $"Backup automático a cada {Plural.De(_backup.Cadencia.EveryNClosings, "fechamento", "fechamentos")} " +
          $"ou {Plural.De(_backup.Cadencia.EveryNDays, "dia", "dias")} — o que vier primeiro.";

    /// <summary>O estado do backup da base aberta, em frase.</summary>
    public string FraseEstadoBackup => _backup?.Estado().Frase ??
        "Abra uma base para ver o estado do backup.";

    private void NotificarBackup()
    {
        OnPropertyChanged(nameof(BackupCadenciaFechamentos));
        OnPropertyChanged(nameof(BackupCadenciaDias));
        OnPropertyChanged(nameof(BackupMaxCopias));
        OnPropertyChanged(nameof(BackupLembreteDias));
        OnPropertyChanged(nameof(FraseCadencia));
        OnPropertyChanged(nameof(FraseEstadoBackup));
    }

    public bool DetectarTransferenciaNoImport
    {
        get => _prefs.Atual.DetectarTransferenciaNoImport;
        set
        {
            if (value == DetectarTransferenciaNoImport) return;
            if (Gravar(p => p.DetectarTransferenciaNoImport = value))
                Dizer(value
                    ? "Na prévia do OFX, a linha oposta já existente vira CANDIDATO a transferência — desmarcado, à sua espera."
                    : "A prévia do OFX não vai mais marcar candidatos a transferência.");
            OnPropertyChanged();
        }
    }

    /// <summary>Há ao menos um aviso silenciado — o que habilita o desfazer em lote.</summary>
    public bool TemAvisoSilenciado => _prefs.Atual.AvisosSilenciados.Count > 0;

    private RelayCommand? _cmdDesfazerSilenciadosCommand;
    /// <summary>
    /// Created lazily and cached, so the binding always sees the same command instance.
    /// </summary>
    public RelayCommand DesfazerSilenciadosCommand => _cmdDesfazerSilenciadosCommand ??= new RelayCommand(() =>
    {
        if (!TemAvisoSilenciado) { Dizer("Nenhum aviso está silenciado."); return; }
        // Clears the whole list in a single write. Each AvisoVM must then be told to re-read,
        // because they hold no state of their own.
        if (Gravar(p => p.AvisosSilenciados.Clear()))
        {
            foreach (var a in Avisos) a.NotificarSilenciado();
            Dizer("Todos os avisos voltaram a perguntar.");
        }
        // Notified even if the write failed, so the enabled state tracks the disk.
        OnPropertyChanged(nameof(TemAvisoSilenciado));
    });

    /// <summary>O consentimento para o relato automático de falha, com o carimbo de quando foi dado.</summary>
    public bool ConsentimentoComunicacaoFalha
    {
        get => _prefs.Atual.ConsentimentoComunicacaoFalha;
        set
        {
            if (value == ConsentimentoComunicacaoFalha) return;
            if (Gravar(p =>
            {
                p.ConsentimentoComunicacaoFalha = value;
                // Autorizou: carimba QUANDO (auditável); revogou: tira o carimbo velho.
                p.ConsentimentoComunicacaoFalhaEm = value ? _agoraUtc() : null;
            }))
                Dizer(value
                    ? "Consentimento dado: se o BRABELIX quebrar, ele envia sozinho um relato de falha — um código aleatório " +
                      "desta instalação (não é o da licença), a categoria «falha» e a assinatura do erro; sem a versão, " +
                      "sem o sistema, sem seus dados — e guarda o protocolo em Ajuda › Reportar problema…."
                    : "Consentimento revogado: nenhum relato de falha é enviado sozinho.");
            OnPropertyChanged();
            // The stamp text is derived from the stored timestamp and must be refreshed along with
            // the checkbox.
            OnPropertyChanged(nameof(CarimboComunicacaoFalha));
        }
    }

    /// <summary>O carimbo do consentimento ativo, UTC. Nulo enquanto o consentimento está revogado.</summary>
    public string? CarimboComunicacaoFalha => _prefs.Atual.ConsentimentoComunicacaoFalhaEm is { } em ? "dado em " + em : null;

    /// <summary>Atualizar tudo em segundo plano ao abrir uma base.</summary>
    public bool AtualizarCotacoesAoAbrir
    {
        get => _prefs.Atual.AtualizarCotacoesAoAbrir;
        set
        {
            if (value == AtualizarCotacoesAoAbrir) return;
            if (Gravar(p => p.AtualizarCotacoesAoAbrir = value))
                Dizer(value
                    ? "Ao abrir uma base, o BRABELIX vai atualizar tudo em segundo plano (cotações, cotas, taxas, tabelas e as novidades " +
                      "das contas vinculadas); à nuvem vão só os códigos dos seus ativos."
                    : "Ao abrir, o BRABELIX não toca mais a nuvem — use «Atualizar tudo» no Início quando quiser.");
            OnPropertyChanged();
        }
    }

    /// <summary>O consentimento de marketing, com o carimbo de quando foi dado.</summary>
    public bool ConsentimentoMarketing
    {
        get => _prefs.Atual.ConsentimentoMarketing;
        set
        {
            if (value == ConsentimentoMarketing) return;
            if (Gravar(p =>
            {
                p.ConsentimentoMarketing = value;
                // Same rule as the crash-report consent: grant stamps the current UTC time, and
                // revoke removes the stamp.
                p.ConsentimentoMarketingEm = value ? _agoraUtc() : null;
            }))
                Dizer(value
                    ? "Registrado. Hoje o BRABELIX NÃO envia nada de marketing — se um dia enviar, será só com este registro de pé."
                    : "Consentimento de marketing revogado.");
            OnPropertyChanged();
            OnPropertyChanged(nameof(CarimboMarketing));
        }
    }

    public string? CarimboMarketing => _prefs.Atual.ConsentimentoMarketingEm is { } em ? "dado em " + em : null;

    /// <summary>O tema, pelo rótulo; escolher grava e aplica na hora.</summary>
    public string TemaEscolhido
    {
        get => TemaDaCasa.Rotulo(_prefs.Atual.Tema);
        set
        {
            // Matches by the display label, so an unknown label gives null and is ignored.
            var escolha = TemaDaCasa.Escolhas.FirstOrDefault(e => TemaDaCasa.Rotulo(e) == value);
            // Compares against the normalized stored theme, so a stored value that differs only in
            // form does not cause a pointless rewrite.
            if (escolha is null || escolha == TemaDaCasa.Normalizar(_prefs.Atual.Tema)) return;
            if (Gravar(p => p.Tema = escolha))
            {
                // The theme is applied only after the write succeeds, so the screen never shows a
                // theme that was not saved.
                TemaDaCasa.Aplicar(escolha);
                Dizer(escolha == "sistema"
                    ? "O BRABELIX segue o tema do Windows (claro ou escuro, o que estiver lá)."
                    : "O BRABELIX fica no tema " + TemaDaCasa.Rotulo(escolha).ToLowerInvariant() + ", qualquer que seja o do Windows.");
            }
            // Always notifies, so a rejected or failed choice puts the combo box back on the
            // stored label.
            OnPropertyChanged();
        }
    }

    /// <summary>Quantos meses o gráfico do extrato mostra ao abrir — um dos <see cref="PeriodosDisponiveis"/>.</summary>
    public int GraficoPeriodoMeses
    {
        get => _prefs.Atual.GraficoPeriodoMeses;
        set
        {
            if (value == GraficoPeriodoMeses) return;
            // Only values from PeriodosDisponiveis are accepted. Anything else is rejected without
            // writing.
            if (!PeriodosDisponiveis.Contains(value))
            {
                Dizer("O período precisa ser um de: " + string.Join(", ", PeriodosDisponiveis) + " meses — nada mudou.");
                OnPropertyChanged();
                return;
            }
            if (Gravar(p => p.GraficoPeriodoMeses = value))
                Dizer($"O gráfico do extrato passa a abrir mostrando {value} meses.");
            OnPropertyChanged();
        }
    }

    /// <summary>As palavras que a busca acha em cada seção, sem acento.</summary>
    private static readonly Dictionary<string, string> PalavrasPorSecao = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Backup"] = "backup cadencia fechamentos dias copias rotacao lembrete pasta config bundle",
        ["Importação"] = "importacao import ofx transferencia detectar previa candidato par",
        ["Avisos"] = "avisos silenciar nao perguntar de novo conciliado desfazer catalogo",
        ["Privacidade"] = "privacidade consentimento lgpd falha crash marketing telemetria revogar cotacoes cotacao atualizar abrir abertura internet",
        ["Gráficos"] = "graficos grafico periodo meses 12 24 36 60 extrato eixo",
        ["Aparência"] = "aparencia tema claro escuro modo noturno dark windows cores",
    };
}

/// <summary>Linha da apuração de resgate PGBL/VGBL: plano, regime, data, valores, alíquota, imposto e o porquê da
/// base.</summary>
public sealed record ResgateLinha(ResgateApurado R)
{
    private static readonly CultureInfo Br = new("pt-BR");

    private static string N(decimal v) => v.ToString("N2", Br);

    public string Plano => R.Plano.Nome;
    public string Tipo => (R.Plano.Plano ?? "—").ToUpperInvariant();
    public string Regime => R.Plano.RegimeTributario ?? "—";
    public string Data => R.DataResgate;
    public string DataFmt => DataDoDominio.ParaTela(R.DataResgate);

    /// <summary>Os anos de acumulação; com mais de um aporte, quantos foram (consumidos em PEPS).</summary>
    public string PrazoFmt
    {
        get
        {
            var fatias = R.Fatias;
            return fatias is null || fatias.Count <= 1
                ? Plural.De(R.AnosDeAcumulacao, "ano", "anos") ?? ""
                : $"{Plural.De(R.AnosDeAcumulacao, "ano", "anos")} · {fatias.Count} aportes (PEPS)";
        }
    }

    public string ResgateFmt => N(R.ValorResgate);
    public string AportesFmt => N(R.SomaAportes);
    public string BaseFmt => N(R.Resultado.Base);
    /// <summary>
    /// P2 in pt-BR turns 0.15 into "15,00%".
    /// </summary>
    public string AliquotaFmt => R.Resultado.Aliquota.ToString("P2", Br);
    public string ImpostoFmt => N(R.Resultado.Imposto);
    public string PorQue => R.PorQueEssaBase;
}
