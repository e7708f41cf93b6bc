/*
 * The view model behind the reports screen. It reads a period's cash flow, spending by category,
 * net worth over time, money flow and result from RelatorioGerencialService, and turns them into
 * observable lists, charts and formatted strings. PeriodoCommand, RecarregarCommand, TrocarRecorte
 * and the constructor all end in Recarregar. Recarregar reads either on the calling thread or on a
 * worker with its own connection. It then stores the result with the period it belongs to, refills
 * the lists and charts, re-reads the Metas surplus and raises change notifications for every
 * derived string. The year grid and the Evolução tab load only when their tab becomes active. Both
 * export paths share the same sequence: an optional save dialog, a path check, then writing the
 * PDF or XLSX through PapelService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

public sealed class RelatoriosViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed pt-BR culture for every "C2", "N2" and "P2" format here, so amounts show with a comma
    /// for decimals and a dot for thousands whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Bound to the main connection and to the current recorte. TrocarRecorte replaces it, so the
    /// synchronous reload, the evolution tab and the grid (when its recorte matches) always use the
    /// latest one.
    /// </summary>
    private BRABELIX.Data.Services.RelatorioGerencialService _svc;
    /// <summary>
    /// Factory for a second connection. The background reload opens one per read and disposes it
    /// when the worker finishes; without it, reads run on the caller's thread.
    /// </summary>
    private readonly System.Func<Microsoft.Data.Sqlite.SqliteConnection>? _conexaoParalela;
    /// <summary>
    /// Progress and cancellation source for the background reload. It must be present together with
    /// the connection factory, otherwise Recarregar falls back to the synchronous path.
    /// </summary>
    private readonly TrabalhoEmCurso? _espera;
    /// <summary>
    /// Today's date as an ISO "yyyy-MM-dd" string, fixed at construction. Code below slices it with
    /// [..4], [5..7], [..7] and [..10], so it must start with those ten characters.
    /// </summary>
    private readonly string _hoje;

    /// <summary>
    /// Tab keys used by the Aba setter and VerAbaCommand. AbaGrade and AbaEvolucao, declared
    /// further down, are also accepted.
    /// </summary>
    public const string AbaReceita = "receita";
    public const string AbaParaOndeFoi = "para-onde-foi";
    public const string AbaPatrimonio = "patrimonio";
    public const string AbaInflacao = "inflacao";
    /// <summary>
    /// Month abbreviations, with index 0 for January. They serve as the grid header and as the
    /// answer of MesDoSaldoDoAno.
    /// </summary>
    private static readonly string[] MesesDoAno =
        { "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };

    /// <summary>
    /// Whose numbers the screen shows. It starts as Família unless the constructor receives another
    /// recorte.
    /// </summary>
    private BRABELIX.Data.Services.RecorteDoRelatorio _recorte = BRABELIX.Data.Services.RecorteDoRelatorio.Familia;
    private string _aba = AbaReceita;
    private RelayCommand<string>? _cmdVerAba;
    /// <summary>
    /// Cache for the object produced by FabricaDaInflacao, so the inflation screen is built once
    /// and reused when the tab is revisited.
    /// </summary>
    private object? _inflacao;
    private string? _avisoNavegacao;
    private RelayCommand<string>? _cmdIr;

    public string Aba
    {
        get => _aba;
        set
        {
            // Unknown tab keys are ignored without error. The inflation key is also ignored when
            // no factory was supplied: setting "inflacao" with FabricaDaInflacao null leaves the
            // current tab in place.
            if (value is not (AbaReceita or AbaParaOndeFoi or AbaPatrimonio or AbaInflacao or AbaGrade or AbaEvolucao)
                || (value == AbaInflacao && !TemAbaInflacao))
                return;
            // SetProperty returns false when the value is unchanged, so clicking the already
            // active tab neither notifies nor reloads the grid or the evolution data.
            if (!SetProperty(ref _aba, value))
                return;
            // These flags and TelaDaInflacao derive from _aba and need their own notifications.
            // The grid and evolution flags are raised inside AoTrocarDeAba.
            foreach (var p in new[] { nameof(AbaReceitaAtiva), nameof(AbaParaOndeFoiAtiva), nameof(AbaPatrimonioAtiva),
                nameof(AbaInflacaoAtiva), nameof(AbaDosNumeros), nameof(TelaDaInflacao) })
                OnPropertyChanged(p);
            AoTrocarDeAba();
        }
    }

    public bool AbaReceitaAtiva => _aba == AbaReceita;
    public bool AbaParaOndeFoiAtiva => _aba == AbaParaOndeFoi;
    public bool AbaPatrimonioAtiva => _aba == AbaPatrimonio;
    public bool AbaInflacaoAtiva => _aba == AbaInflacao;
    /// <summary>
    /// True for the receita, para-onde-foi and patrimonio tabs: the three that show the period
    /// numbers loaded by Recarregar.
    /// </summary>
    public bool AbaDosNumeros => _aba is not (AbaInflacao or AbaGrade or AbaEvolucao);

    /// <summary>
    /// Created on first access and kept. A null argument is ignored, and other values go through
    /// the Aba setter's validation.
    /// </summary>
    public RelayCommand<string> VerAbaCommand
        => _cmdVerAba ??= new RelayCommand<string>(aba =>
        {
            if (aba is not null)
                Aba = aba;
        });

    public System.Func<object>? FabricaDaInflacao { get; init; }
    public bool TemAbaInflacao => FabricaDaInflacao is not null;

    /// <summary>
    /// Returns null unless the inflation tab is active. On the first access while active, it
    /// invokes the factory and caches the result in _inflacao.
    /// </summary>
    public object? TelaDaInflacao
    {
        get
        {
            if (!AbaInflacaoAtiva)
                return null;
            return _inflacao ??= FabricaDaInflacao?.Invoke();
        }
    }

    /// <summary>
    /// Receives a route and returns a message. IrCommand stores that message in AvisoNavegacao for
    /// the screen to show.
    /// </summary>
    public System.Func<string, string>? Navegar { get; init; }
    public bool PodeNavegar => Navegar is not null;

    public string? AvisoNavegacao { get => _avisoNavegacao; private set => SetProperty(ref _avisoNavegacao, value); }

    public RelayCommand<string> IrCommand
        => _cmdIr ??= new RelayCommand<string>(rota =>
        {
            // Does nothing when the route is null or no navigation function was supplied, so the
            // command is harmless on windows that cannot navigate.
            if (rota is not null && Navegar is not null)
                AvisoNavegacao = Navegar(rota);
        });

    /// <summary>
    /// The three tables are cleared and refilled in place by each reload, so bindings keep the same
    /// collection instances.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<LinhaFluxo> Fluxo { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<LinhaGasto> Gastos { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<LinhaPatrimonio> Patrimonio { get; } = new();

    /// <summary>
    /// Each chart keeps its caption and receives its drawing, description and table from
    /// AtualizarGraficos or MostrarSankey.
    /// </summary>
    public GraficoVM GraficoFluxo { get; } = new("Receita e despesa por mês — verde: receita · vermelho: despesa");
    public GraficoVM GraficoPatrimonio { get; } = new("Evolução patrimonial no tempo — o retrato no fim de cada mês");
    public GraficoVM GraficoTendencia { get; } = new("Gasto por mês — a saída de cada mês; o mês corrente vai até hoje");
    public GraficoVM GraficoSankey { get; } = new("De onde veio e para onde foi: a largura de cada faixa é o valor");
    /// <summary>
    /// PeriodoCommand argument for the window from the current month through the three following
    /// months.
    /// </summary>
    public const string AtalhoDosProximos = "proximos";

    private BRABELIX.Data.Services.PapelDosRelatoriosService _papel;
    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;
    /// <summary>
    /// Default export folder. It is replaced by EscolherPastaCommand and by each successful export,
    /// which records where the file went.
    /// </summary>
    private string _pasta = PerfilDoProcesso.PastaDeSaida();

    private ISeletorDeArquivo? _seletor;
    private RelayCommand? _escolherPastaCommand;
    private RelayCommand<string>? _cmdPeriodo;
    private string? _resultado;
    /// <summary>
    /// Result of the last successful read. It is null before the first one and after a failed one,
    /// and that null makes the summary cards show "—" and turns PodeExportar off.
    /// </summary>
    private BRABELIX.Data.Services.ResultadoDoPeriodo? _r;

    /// <summary>
    /// The same connection passed to the constructor. It serves the reconciliation seals, the
    /// stored «Qual sobra ver» choice and the Metas projection.
    /// </summary>
    private readonly Microsoft.Data.Sqlite.SqliteConnection _connDoSelo;

    public RecorteDoRelatorio Recorte => _recorte;

    public bool AbrirNoFluxo { get; init; }

    /// <summary>
    /// Every optional argument has a fallback. Without hojeIso the local date is used, and without
    /// both the connection factory and espera every reload runs synchronously.
    /// </summary>
    public RelatoriosViewModel(
        Microsoft.Data.Sqlite.SqliteConnection conn,
        string? hojeIso = null,
        System.Func<Microsoft.Data.Sqlite.SqliteConnection>? conexaoParalela = null,
        TrabalhoEmCurso? espera = null,
        BRABELIX.Data.Services.RecorteDoRelatorio? recorte = null)
    {
        _conexaoParalela = conexaoParalela;
        _espera = espera;
        _recorte = recorte ?? BRABELIX.Data.Services.RecorteDoRelatorio.Familia;
        _connDoSelo = conn;
        // Formatted with the invariant culture so the slicing below always finds "yyyy-MM-dd".
        var hoje = hojeIso ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _svc = new RelatorioGerencialService(conn, hoje) { Recorte = _recorte };
        _conn = conn;
        _hoje = hoje;
        // Ate starts at the current month. For a hoje in month 03 of year Y it is "Y-03".
        _ate = hoje[..7];
        var d = int.Parse(hoje[..4]);
        var m = int.Parse(hoje[5..7]);
        // Eleven months before the first day of the current month, so the default period covers
        // twelve months inclusive. For March of year Y, De becomes April of year Y−1.
        var ini = new DateTime(d, m, 1).AddMonths(-11);
        _de = ini.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // The commands must exist before Recarregar runs, because the view binds to them as soon
        // as the object is built.
        RecarregarCommand = new RelayCommand(Recarregar);
        ExportarPdfCommand = new RelayCommand(() => ExportarAsync(".pdf"));
        ExportarXlsxCommand = new RelayCommand(() => ExportarAsync(".xlsx"));
        // The export document builder wraps the same service, so exports follow the current
        // recorte.
        _papel = new PapelDosRelatoriosService(_svc);
        // The first read runs last, after every field it uses (_svc, _de, _ate, _hoje) has been
        // set.
        Recarregar();
    }

    private string _de;
    /// <summary>
    /// Typed values are normalized by MesDigitado. Setting De or Ate does not reload by itself;
    /// RecarregarCommand or PeriodoCommand does.
    /// </summary>
    public string De { get => _de; set => SetProperty(ref _de, MesDigitado(value)); }

    private string _ate;
    public string Ate { get => _ate; set => SetProperty(ref _ate, MesDigitado(value)); }

    /// <summary>
    /// Accepts "MM/yyyy" or "MM-yyyy" and rewrites them as "yyyy-MM", so "03/2024" becomes
    /// "2024-03". It also turns "yyyy/MM" into "yyyy-MM". Anything else, including an already
    /// correct "yyyy-MM", comes back only trimmed, and null becomes an empty string.
    /// </summary>
    private static string MesDigitado(string texto)
    {
        string digitado = (texto ?? "").Trim();
        var resto = System.Text.RegularExpressions.Regex.Match(digitado, @"^(\d{2})[/-](\d{4})$");
        if (resto.Success)
            return $"{resto.Groups[2].Value}-{resto.Groups[1].Value}";
        resto = System.Text.RegularExpressions.Regex.Match(digitado, @"^(\d{4})/(\d{2})$");
        return resto.Success ? $"{resto.Groups[1].Value}-{resto.Groups[2].Value}" : digitado;
    }

    public string CausaSemValorFmt { get {
        // Takes the hint of the last net worth row that has one, so the most recent month's cause
        // wins. An empty hint yields no text.
        var f = Patrimonio.LastOrDefault(l => l.DicaFmt != null)?.DicaFmt;
        return f is { Length: > 0 } ? "Sem valor conhecido: " + f : "";
    } }
    public bool TemCausaSemValor => CausaSemValorFmt.Length > 0;

    private BRABELIX.App.Services.TendenciaDoGasto? _tendencia;
    /// <summary>
    /// Both conditions are needed: a trend with a number and a chart that actually drew something.
    /// </summary>
    public bool TemTendencia => _tendencia is { TemNumero: true } && GraficoTendencia.TemDesenho;
    public string TendenciaFmt => _tendencia?.Frase ?? "";

    /// <summary>O mesmo número, uma linha por mês: para quem não vê o desenho e para o resumo</summary>
    public string TendenciaPorMesFmt => _tendencia?.PorMes ?? "";

    public RelayCommand RecarregarCommand { get; }

    /// <summary>
    /// Builds the period from today's month and reloads. "3" means the current month and the two
    /// before it. "12" means twelve months. "ano" runs from January through the current month, so
    /// in May it covers January to May. "proximos" runs from the current month to three months
    /// ahead. Any other value selects the current month alone.
    /// </summary>
    public RelayCommand<string> PeriodoCommand
        => _cmdPeriodo ??= new RelayCommand<string>(qual =>
        {
            var hoje = System.DateTime.ParseExact(_hoje[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var mes = new System.DateTime(hoje.Year, hoje.Month, 1);
            (De, Ate) = qual switch
            {
                "3" => (mes.AddMonths(-2).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                        mes.ToString("yyyy-MM", CultureInfo.InvariantCulture)),
                "12" => (mes.AddMonths(-11).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                         mes.ToString("yyyy-MM", CultureInfo.InvariantCulture)),
                "ano" => (new System.DateTime(mes.Year, 1, 1).ToString("yyyy-MM", CultureInfo.InvariantCulture),
                          mes.ToString("yyyy-MM", CultureInfo.InvariantCulture)),
                // os próximos: do mês corrente aos três meses seguintes
                AtalhoDosProximos => (mes.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                                      mes.AddMonths(3).ToString("yyyy-MM", CultureInfo.InvariantCulture)),
                _ => (mes.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                      mes.ToString("yyyy-MM", CultureInfo.InvariantCulture))
            };
            // The new period is read at once. Typing into De or Ate only takes effect after
            // RecarregarCommand.
            Recarregar();
        });
    public RelayCommand ExportarPdfCommand { get; }
    public RelayCommand ExportarXlsxCommand { get; }

    /// <summary>Quem abre a pessoa da família troca o recorte sem montar outra janela</summary>
    public void TrocarRecorte(BRABELIX.Data.Services.RecorteDoRelatorio recorte)
    {
        // Choosing the same recorte again is a no-op, which avoids a needless reload.
        if (recorte == _recorte) return;
        _recorte = recorte;
        // The recorte is set when a service is created, so a new service and a new export builder
        // are made rather than changing the old ones.
        _svc = new RelatorioGerencialService(_conn, _hoje) { Recorte = recorte };
        _papel = new BRABELIX.Data.Services.PapelDosRelatoriosService(_svc);
        OnPropertyChanged(nameof(Recorte));
        Recarregar();
    }

    public string Pasta
    {
        get => _pasta;
        // PastaCurta is computed from Pasta and is notified only when the folder really changes.
        set { if (SetProperty(ref _pasta, value)) OnPropertyChanged(nameof(PastaCurta)); }
    }

    /// <summary>
    /// The folder name goes through PastaDeExportacao.Abreviar before it is shown.
    /// </summary>
    public string PastaCurta
        => "Grava em " + PastaDeExportacao.Abreviar(Pasta);

    /// <summary>
    /// O diálogo do sistema para escolher a pasta. Cada janela liga o seu. Nulo quando não há janela.
    /// </summary>
    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        // The setter always notifies, even for the same value, so TemSeletor stays in step with
        // the window that attaches or detaches its dialog.
        set { _seletor = value; OnPropertyChanged(nameof(Seletor)); OnPropertyChanged(nameof(TemSeletor)); }
    }

    public bool TemSeletor => Seletor is not null;

    /// <summary>
    /// Without a selector it does nothing. When the selector reports itself unavailable, its
    /// message goes to Exportado. A cancelled or blank choice leaves Pasta as it was.
    /// </summary>
    public RelayCommand EscolherPastaCommand => _escolherPastaCommand ??= new RelayCommand(async () =>
    {
        if (Seletor is null)
            return;
        string? escolhida;
        try
        {
            escolhida = await Seletor.EscolherPastaAsync("Pasta onde gravar os relatórios");
        }
        catch (SeletorIndisponivelException avisa)
        {
            Exportado = avisa.Message;
            return;
        }
        if (!string.IsNullOrWhiteSpace(escolhida))
            Pasta = escolhida;
    });

    private string? _exportado;
    /// <summary>O aviso correto da escrita: caminho inválido, pasta que não existe, permissão</summary>
    public string? Exportado { get => _exportado; private set => SetProperty(ref _exportado, value); }

    /// <summary>
    /// The period actually loaded, as opposed to De and Ate, which the user may have edited since.
    /// Exports, the empty-period text and the totals detail use these. Both are null after a failed
    /// read.
    /// </summary>
    private string? _dePeriodo;
    private string? _atePeriodo;
    // a sobra escolhida em Metas: os outros números do topo da tela casam com ela
    private BRABELIX.Data.Services.SobraDoHistorico? _pelaDeMetas;

    /// <summary>
    /// Exports only what was loaded. The suggested name comes from the loaded period. With a
    /// selector, the user's path replaces the folder and name. The path is checked by
    /// RecusaArquivoCom, then the document is built for the loaded period and written as PDF or
    /// XLSX. Every failure, including exceptions from writing, ends as a message in Exportado and
    /// never escapes.
    /// </summary>
    private async Task ExportarAsync(string extensao)
    {
        try
        {
            // Without a loaded result there is nothing to build, either before the first read or
            // after a failed one.
            if (_r is null)
            {
                Exportado = "Não há relatório para exportar: veja um período válido antes.";
                return;
            }
            // For a loaded period from A to B, the suggested name is "BRABELIX-relatorios-A-a-B",
            // without an extension.
            var nome = "BRABELIX-relatorios-" + _dePeriodo + "-a-" + _atePeriodo;
            var pasta = Pasta;
            // The period is captured before the dialog's await, so the document matches the
            // suggested name even if a reload changes the fields while the dialog is open.
            var de = _dePeriodo;
            var ate = _atePeriodo;

            if (Seletor is ISeletorDeArquivo seletor)
            {
                string? escolhido;
                try
                {
                    escolhido = await seletor.EscolherOndeSalvarAsync(
                        "Salvar o relatório",
                        nome,
                        extensao == ".pdf" ? "Documento PDF" : "Planilha do Excel",
                        extensao,
                        Pasta);
                }
                catch (SeletorIndisponivelException avisa)
                {
                    Exportado = avisa.Message;
                    return;
                }
                if (string.IsNullOrWhiteSpace(escolhido))
                {
                    Exportado = "Nada foi gravado: a janela «Salvar como» fechou sem um lugar escolhido.";
                    return;
                }
                // The case-insensitive check keeps "x.PDF" as it is, while a name typed without an
                // extension, such as "relatorio", becomes "relatorio.pdf".
                if (!escolhido.EndsWith(extensao, StringComparison.OrdinalIgnoreCase))
                    escolhido += extensao;
                // GetDirectoryName returns null for a root path, and then the current folder is
                // used.
                pasta = System.IO.Path.GetDirectoryName(escolhido) ?? Pasta;
                nome = System.IO.Path.GetFileNameWithoutExtension(escolhido);
            }

            // Returns null when the path is acceptable. Otherwise it returns the reason shown to
            // the user, and nothing is written.
            var recusa = CaminhoDeBase.RecusaArquivoCom(pasta, nome, extensao);
            if (recusa is not null)
            {
                Exportado = "O arquivo NÃO foi gravado: " + recusa;
                return;
            }
            // De and ate are not null here: both reload paths set _r and the period together and
            // clear them together, and _r was checked above.
            var doc = _papel.Montar(de!, ate!);
            var caminho = System.IO.Path.Combine(pasta, nome + extensao);
            if (extensao == ".pdf")
                BRABELIX.Data.Services.PapelService.EscreverPdf(doc, caminho);
            else
                BRABELIX.Data.Services.PapelService.EscreverXlsx(doc, caminho);
            // Remembers where the file went, so the next export or dialog starts there.
            Pasta = pasta;
            Exportado = "Gravado: " + caminho + PastaDeExportacao.NotaDaPastaPadrao(pasta)
                + " — é relatório de APOIO: não substitui o programa da Receita"
                + " nem os informes oficiais.";
        }
        catch (Exception e)
        {
            Exportado = "O arquivo NÃO foi gravado: " + MensagemDeArquivo.De(e);
        }
    }

    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// <summary>
    /// Null-forgiving access: callers are expected to read this only after a successful load.
    /// </summary>
    public (string de, string ate) PeriodoLido => (_dePeriodo!, _atePeriodo!);

    /// <summary>
    /// True only when a result exists and has no data. A failed or missing read gives false, so the
    /// empty-period text does not appear under an error.
    /// </summary>
    public bool PeriodoVazio => _r is { TemDado: false };
    public string PeriodoVazioFmt
    {
        get
        {
            if (!PeriodoVazio)
                return "";
            // Ordinal comparison of "yyyy-MM" strings follows calendar order. A period starting at
            // or before the current month gets the "no data" text, while one starting next month
            // or later gets the "not started yet" text.
            if (_dePeriodo is null
                || string.CompareOrdinal(_dePeriodo, _hoje[..7]) <= 0)
                return $"Não há lançamento nenhum entre {_dePeriodo} e {_atePeriodo}. "
                    + "Isto NÃO quer dizer que você não ganhou nem gastou — "
                    + "quer dizer que o BRABELIX não tem o dado desse período.";
            return $"O período de {_dePeriodo} a {_atePeriodo} ainda não começou: " +
                "não há lançamento nele. Os compromissos da Agenda, se houver, " +
                "estão na tabela abaixo.";
        }
    }

    public string ReceitaFmt { get {
        if (_r is not { TemDado: true })
            return "—";
        // When the Metas surplus is selected and could be read, its receita replaces the report's,
        // so the top cards match the Metas screen.
        var receita = _pelaDeMetas?.Receita ?? _r.Receita;
        return receita.ToString("C2", Br);
    } }
    public string DespesaFmt { get {
        if (_r is not { TemDado: true })
            return "—";
        var despesa = _pelaDeMetas?.Despesa ?? _r.Despesa;
        return despesa.ToString("C2", Br);
    } }
    public string SobraFmt { get {
        if (_r is not { TemDado: true })
            return "—";
        // The Metas sobra is computed here as receita minus despesa. For receita 10,000 and
        // despesa 7,500 it shows 2.500,00 in reais.
        var sobra = _pelaDeMetas is null ? _r.Sobra
                    : _pelaDeMetas.Receita - _pelaDeMetas.Despesa;
        return sobra.ToString("C2", Br);
    } }

    /// <summary>A faixa «Qual sobra ver» de Metas, a mesma da caixa «Sobra» da Visão geral</summary>
    public IReadOnlyList<QualSobra.Opcao> OpcoesDaSobra => QualSobra.Opcoes;

    public QualSobra.Opcao SobraEscolhida
    {
        // Read from the database on every access, so it reflects the stored choice rather than a
        // cached one.
        get => QualSobra.OpcaoAtual(_connDoSelo);
        set
        {
            // A null value or the already stored value changes nothing.
            if (value is null || value.Valor == QualSobra.Ler(_connDoSelo))
                return;
            try
            {
                // ExigirEscrita runs before the write. If it or Gravar throws, the message goes to
                // Resultado and the notifications below still run, so the control falls back to
                // what is stored.
                ExigirEscrita();
                QualSobra.Gravar(_connDoSelo, value.Valor);
            }
            catch (Exception e)
            {
                Resultado = MensagemDeErroDaBase.Para(e, "gravação");
            }
            OnPropertyChanged(nameof(SobraEscolhida));
            // The choice changes which receita and despesa the cards use, so the Metas surplus is
            // re-read and every number is notified.
            LerASobraDeMetas();
            NotificarNumeros();
        }
    }

    /// <summary>
    /// Clears the Metas surplus first, and fills it only when a period is loaded, the recorte is
    /// not the companies', and the stored choice is "metas". A database, argument or format error
    /// leaves it null, so the cards quietly use the report's own numbers.
    /// </summary>
    private void LerASobraDeMetas()
    {
        _pelaDeMetas = null;
        if (_dePeriodo is null || _atePeriodo is null
            || _recorte.Empresas || QualSobra.Ler(_connDoSelo) != "metas")
            return;
        try
        {
            // Uses the loaded period, not the edited De and Ate, so the Metas numbers line up with
            // the rest of the screen.
            _pelaDeMetas = new BRABELIX.Data.Services.ProjecaoIndependenciaService(_connDoSelo)
                .SobraDoPeriodo(_dePeriodo, _atePeriodo);
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException
            or ArgumentException or FormatException) { }
    }
    public string SobraRegraFmt { get {
        if (_r is not { TemDado: true })
            return "";
        // The explanation changes with the surplus in use, because the two calculations treat
        // uncategorized entries differently.
        return _pelaDeMetas is null
            ? "Sobra: a receita menos a despesa de consumo deste período, com os gastos sem categoria na despesa. A sobra de Metas é outra conta: a média por mês dos 12 meses fechados, sem os lançamentos sem categoria."
            : "Sobra pela conta de Metas (a escolha «Qual sobra ver»): a receita menos a despesa de consumo deste período nas contas em reais da família, sem os lançamentos sem categoria. Pela conta de Relatórios, os gastos sem categoria entram na despesa.";
    } }
    public bool TemSobraRegra => SobraRegraFmt.Length > 0;

    /// <summary>
    /// With the Metas surplus, the rate is (receita − despesa) / receita, rounded to four places
    /// away from zero. Receita 10,000 and despesa 7,500 give 0.25, shown as 25,00 with a percent
    /// sign. A receita of zero or less shows "—" instead of dividing. Without Metas, the report's
    /// own rate is used.
    /// </summary>
    public string PoupancaFmt { get {
        var meta = _pelaDeMetas;
        if (meta is null)
        {
            if (_r?.TaxaDePoupanca is not { } taxa)
                return "—";
            return taxa.ToString("P2", Br);
        }
        if (meta.Receita <= 0m)
            return "—";
        return Math.Round((meta.Receita - meta.Despesa) / meta.Receita, 4,
            MidpointRounding.AwayFromZero).ToString("P2", Br);
    } }
    public string DasEmpresasFmt { get {
        if (_r is not { TemDado: true })
            return "";
        // Only one line appears: money from the companies takes precedence over money paid to the
        // partners.
        if (_r.DasEmpresas != 0m)
            return "Das suas empresas (pró-labore, dividendos): " + _r.DasEmpresas.ToString("C2", Br) + ", dentro da receita";
        if (_r.ParaOsSocios != 0m)
            return "Para os sócios: " + _r.ParaOsSocios.ToString("C2", Br) + ", fora da despesa";
        return "";
    } }
    public bool TemDasEmpresas => DasEmpresasFmt.Length > 0;

    public string RessalvasFmt { get {
        var partes = Ressalvas();
        return partes.Count == 0 ? "" : "O que este relatório precisa dizer: " + string.Join(" · ", partes) + ".";
    } }

    public string RessalvasResumoFmt { get {
        // Runs the same checks as RessalvasFmt, giving a count such as "2 ressalvas nestes
        // números", or an empty string when there are none.
        int n = Ressalvas().Count;
        return n <= 0 ? "" : Plural.De(n, "ressalva", "ressalvas") + " nestes números";
    } }

    /// <summary>Cada ressalva numa frase só: o que saiu ou entrou fora do que conta, e o lançamento ainda sem categoria</summary>
    private List<string> Ressalvas()
    {
        var partes = new List<string>();
        if (_r is not { TemDado: true })
            return partes;
        // The amounts sent to the companies and to the partners have their own sentences, so they
        // are removed here. ForaQueSaiu 1,000 with ParaAsEmpresas 300 and ParaOsSocios 200 reports
        // 500 as money turned into assets.
        var forasSaida = _r.ForaQueSaiu - _r.ParaAsEmpresas - _r.ParaOsSocios;
        // Likewise, money from the partners is reported on its own and is excluded from the
        // generic entries outside the revenue.
        var forasEntrada = _r.ForaQueEntrou - _r.DosSocios;
        if (forasSaida != 0m)
            partes.Add(forasSaida.ToString("C2", Br) + " saíram da conta e não são despesa (aporte, amortização, previdência: dinheiro virando patrimônio)");
        if (forasEntrada != 0m)
            partes.Add(forasEntrada.ToString("C2", Br) + " entraram na conta e não são receita (resgate ou estorno de aporte: patrimônio virando dinheiro)");
        if (_r.Aberturas != 0m)
            partes.Add(_r.Aberturas.ToString("C2", Br)
                + " são saldos de abertura (o 31/12 da declaração ou o saldo inicial informado pela instituição): não são dinheiro que andou, ficam fora do movimento e entram só no patrimônio");
        if (_r.DasEmpresas != 0m)
            partes.Add(_r.DasEmpresas.ToString("C2", Br)
                + " vieram das suas empresas por transferência e estão na receita (pró-labore, dividendos: a categoria que você escolher diz qual)");
        if (_r.ParaAsEmpresas != 0m)
            partes.Add(_r.ParaAsEmpresas.ToString("C2", Br)
                + " saíram para as suas empresas e não são despesa");
        if (_r.ParaOsSocios != 0m)
            partes.Add(_r.ParaOsSocios.ToString("C2", Br)
                + " saíram para os sócios e não são despesa da empresa");
        if (_r.DosSocios != 0m)
            partes.Add(_r.DosSocios.ToString("C2", Br)
                + " entraram dos sócios e não são receita da empresa");
        if (_r.TemSemCategoria)
            partes.Add(Plural.De(_r.SemCategoria, "lançamento", "lançamentos") + " ainda estão sem categoria: as saídas contam como despesa (o dinheiro saiu), mas você ainda não disse no quê");
        if (_r.TemCreditoSemCategoria)
            partes.Add($"{_r.CreditoSemCategoria.ToString("C2", Br)} "
                + "entraram sem categoria e não foram contados como receita — "
                + "costuma ser transferência da sua outra conta, e chamá-la "
                + "de renda deixaria a sua taxa de poupança otimista por engano");
        // Shown as an absolute value because the difference can have either sign; the sentence
        // only gives its size.
        if (_r.ContrapartidaDaPlanilha != 0m)
            partes.Add($"{Math.Abs(_r.ContrapartidaDaPlanilha).ToString("C2", Br)} são a diferença entre receita e despesa dos meses trazidos da sua planilha: são totais do mês e não passaram por uma conta do BRABELIX");
        if (_r.TemDataImpossivel)
            partes.Add(Plural.De(_r.DataImpossivel, "lançamento", "lançamentos") + $" com data impossível ({_r.ValorDataImpossivel.ToString("C2", Br)}) ficaram fora deste relatório — corrija a data no extrato");
        return partes;
    }
    public bool TemRessalvas => RessalvasFmt.Length > 0;
    /// <summary>
    /// Export is allowed whenever a result exists, even one without data.
    /// </summary>
    public bool PodeExportar => _r is not null;

    /// <summary>
    /// Recomputed from the database on every read. Recarregar notifies it first so the seals
    /// refresh with each reload.
    /// </summary>
    public string SelosDeConciliacaoTxt =>
        ConferenciaDaImplantacao.ResumoDosSelos(_connDoSelo);

    /// <summary>
    /// The synchronous path is used whenever either the connection factory or the progress source
    /// is missing.
    /// </summary>
    private void Recarregar()
    {
        OnPropertyChanged(nameof(SelosDeConciliacaoTxt));

        // sem a conexão paralela ou sem o aviso de espera, a leitura fica na thread da janela
        if (_conexaoParalela is null || _espera is null)
        {
            RecarregarSincrono();
            return;
        }
        // The task is not awaited. RecarregarForaDaThreadDaUi handles its own exceptions and turns
        // them into messages.
        _ = RecarregarForaDaThreadDaUi();
    }

    /// <summary>
    /// Reads the four reports on a worker with a separate connection, then applies them only if no
    /// newer reload started meanwhile. Cancellation keeps the previous screen, while any other
    /// error clears it. In both outcomes the Metas surplus and the numbers are refreshed in
    /// finally.
    /// </summary>
    private async Task RecarregarForaDaThreadDaUi()
    {
        // De and Ate are captured now, so edits made during the read do not mix two periods.
        var de = De;
        var ate = Ate;
        // Each call takes a new number. If reloads A and B are started in that order, A gets n and
        // B gets n+1, and when A finishes it sees the mismatch and leaves the lists alone.
        var minha = ++_leituraPedida;
        // Four progress steps match the four Passo calls below. The using block ends the progress
        // display when the method exits.
        using var andamento = _espera!.Iniciar("Carregando relatórios", 4);
        var token = andamento.Token;
        try
        {
            var (fluxo, gastos, patr, res, fluxoDin) = await Task.Run(() =>
            {
                // The worker's connection lives only inside this lambda. The service is built on
                // it with the current recorte because _svc is tied to the main connection.
                using var paralela = _conexaoParalela!();
                var servico = new RelatorioGerencialService(paralela, _hoje) { Recorte = _recorte };
                // The token is checked between the reads, so a cancellation stops before the next
                // query rather than in the middle of one.
                token.ThrowIfCancellationRequested();
                var fl = servico.FluxoDeCaixa(de, ate);
                andamento.Passo(1, "fluxo de caixa");
                token.ThrowIfCancellationRequested();
                var g = servico.GastosPorCategoria(de, ate);
                andamento.Passo(2, "gastos por categoria");
                token.ThrowIfCancellationRequested();
                var p = servico.EvolucaoPatrimonial(de, ate);
                andamento.Passo(3, "evolução patrimonial");
                token.ThrowIfCancellationRequested();
                // The money flow and the result share the fourth step.
                var din = servico.FluxoDoDinheiro(de, ate);
                var rs = servico.Resultado(de, ate);
                andamento.Passo(4, "resultado");
                return (fl, g, p, rs, din);
            }, token);

            // UI: atualiza as listas só se o período ainda for o pedido
            if (minha != _leituraPedida)
                return;
            Fluxo.Clear();
            Gastos.Clear();
            Patrimonio.Clear();
            // The loaded period is recorded together with the result, which is what exports and
            // messages rely on.
            _r = res;
            _dePeriodo = de;
            _atePeriodo = ate;
            foreach (var m in fluxo)
                Fluxo.Add(new LinhaFluxo(m));
            foreach (var g in gastos)
                Gastos.Add(new LinhaGasto(g));
            foreach (var p in patr)
                Patrimonio.Add(new LinhaPatrimonio(p));
            AtualizarGraficos(fluxo, patr);
            MostrarFluxoDoDinheiro(fluxoDin);
            Resultado = null;
        }
        catch (OperationCanceledException)
        {
            // The previous period's data stays on screen, and its range is named when one was
            // loaded.
            Resultado = "Leitura cancelada — a tela continua com o período anterior"
                + (_dePeriodo is null ? "" : $" ({_dePeriodo} a {_atePeriodo})") + ".";
        }
        catch (Exception e)
        {
            // Keeps only the text before " (Parameter", dropping the parameter suffix that
            // ArgumentException adds to its message.
            Resultado = e.Message.Split(" (Parameter", StringSplitOptions.None)[0];
            // Everything is cleared so that no numbers from an earlier period remain next to the
            // error.
            Exportado = null;
            _r = null;
            _dePeriodo = _atePeriodo = null;
            Fluxo.Clear();
            Gastos.Clear();
            Patrimonio.Clear();
            LimparGraficos();
        }
        finally
        {
            // Runs after success, cancellation, error and also a stale result, so the cards always
            // match whatever is currently loaded.
            LerASobraDeMetas();
            NotificarNumeros();
        }
    }

    /// <summary>
    /// O andamento deste carregamento: só o que ele pediu põe tela de volta.
    /// </summary>
    private int _leituraPedida;

    /// <summary>
    /// All reads finish before any list is cleared, so an exception in one of them goes straight to
    /// the catch, which empties the screen and shows the message.
    /// </summary>
    private void RecarregarSincrono()
    {
        try
        {
            var fluxo = _svc.FluxoDeCaixa(De, Ate);
            var gastos = _svc.GastosPorCategoria(De, Ate);
            var patr = _svc.EvolucaoPatrimonial(De, Ate);
            var res = _svc.Resultado(De, Ate);
            // Uses the same De and Ate as the reads above, so the Sankey covers the same months as
            // the tables.
            var fluxoDin = _svc.FluxoDoDinheiro(De, Ate);   // o mesmo período do relatório de cima
            Fluxo.Clear();
            Gastos.Clear();
            Patrimonio.Clear();
            _r = res;
            _dePeriodo = De;
            _atePeriodo = Ate;
            foreach (var m in fluxo)
                Fluxo.Add(new LinhaFluxo(m));
            foreach (var g in gastos)
                Gastos.Add(new LinhaGasto(g));
            foreach (var p in patr)
                Patrimonio.Add(new LinhaPatrimonio(p));
            AtualizarGraficos(fluxo, patr);
            MostrarFluxoDoDinheiro(fluxoDin);
            Resultado = null;
        }
        catch (Exception e)
        {
            Resultado = e.Message.Split(" (Parameter", StringSplitOptions.None)[0];
            Exportado = null;
            _r = null;
            _dePeriodo = _atePeriodo = null;
            Fluxo.Clear();
            Gastos.Clear();
            Patrimonio.Clear();
            LimparGraficos();
        }
        finally
        {
            LerASobraDeMetas();
            NotificarNumeros();
        }
    }

    /// <summary>
    /// As séries dos dois gráficos nos mesmos meses do demonstrativo
    /// </summary>
    private void AtualizarGraficos(
        IReadOnlyList<MesDoFluxo> fluxo, IReadOnlyList<PontoDoPatrimonio> patr)
    {
        // One accumulated value per month, in the same order as fluxo, so index i matches the
        // month in the Select below.
        var acumulada = RelatorioGerencialService.SobraAcumulada(fluxo);
        // Months without data get null instead of zeros, so the bars separate missing months from
        // months with no movement.
        var pares = fluxo.Select((m, i) => new ParDaSerie(
            m.Competencia,
            m.TemDado ? m.Receita : null,
            m.TemDado ? m.Despesa : null,
            m.TemDado ? m.ForaQueSaiu : null,
            m.TemDado ? m.ForaQueEntrou : null,
            m.TemDado ? m.DasEmpresas : null,
            m.TemDado ? m.ParaOsSocios : null,
            acumulada[i])).ToList();
        // Each chart receives a drawing at 720 by 280, the output of its Descrever and Tabela
        // functions, and a lambda that redraws the same series at any given width and height.
        GraficoFluxo.Mostrar(
            Graficos.BarrasPareadas(pares, 720, 280),
            Graficos.DescreverBarras(pares), Graficos.TabelaDeBarras(pares),
            (largura, altura) => Graficos.BarrasPareadas(pares, largura, altura));

        var pontos = patr.Select(p => new PontoDaSerie(
            p.Competencia, p.TemDado ? p.Total : null, p.SemValor > 0)).ToList();
        GraficoPatrimonio.Mostrar(
            Graficos.Linha(pontos, 720, 280),
            Graficos.DescreverLinha("Evolução patrimonial", pontos),
            Graficos.TabelaDeLinha(pontos, "patrimônio"),
            (largura, altura) => Graficos.Linha(pontos, largura, altura));

        // The trend is computed from the same months and today's date. Its points feed the third
        // chart.
        _tendencia = BRABELIX.App.Services.TendenciaDoGasto.De(fluxo, _hoje);
        var gasto = _tendencia.Pontos;
        GraficoTendencia.Mostrar(
            Graficos.Linha(gasto, 720, 280),
            Graficos.DescreverLinha("Gasto por mês", gasto),
            Graficos.TabelaDeLinha(gasto, "gasto"),
            (largura, altura) => Graficos.Linha(gasto, largura, altura));
        // TemTendencia depends on both _tendencia and the chart, so it is notified only after both
        // are set.
        NotificarTendencia();
    }

    private void NotificarTendencia()
    {
        foreach (var p in new[] { nameof(TemTendencia), nameof(TendenciaFmt), nameof(TendenciaPorMesFmt) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Empties all three charts and the Sankey, the last through MostrarFluxoDoDinheiro(null),
    /// which also rebuilds the legends and closes any open group.
    /// </summary>
    private void LimparGraficos()
    {
        GraficoFluxo.Esvaziar();
        GraficoPatrimonio.Esvaziar();
        GraficoTendencia.Esvaziar();
        _tendencia = null;
        NotificarTendencia();
        MostrarFluxoDoDinheiro(null);
    }

    private void NotificarNumeros()
    {
        foreach (var p in new[] { nameof(PeriodoVazio), nameof(PeriodoVazioFmt), nameof(ReceitaFmt), nameof(DespesaFmt),
            nameof(SobraFmt), nameof(SobraRegraFmt), nameof(TemSobraRegra), nameof(PoupancaFmt), nameof(RessalvasFmt),
            nameof(TemRessalvas), nameof(RessalvasResumoFmt), nameof(DasEmpresasFmt), nameof(TemDasEmpresas), nameof(PodeExportar),
            nameof(CausaSemValorFmt), nameof(TemCausaSemValor) })
            OnPropertyChanged(p);
        // The large cards read the same state, so they are notified along with the rest.
        NotificarNumerosDoPeriodo();
    }

    private const string Oculto = "oculto";

    public bool TemNumerosDoPeriodo => _r is { TemDado: true };

    /// <summary>
    /// The total comes from the category rows now in Gastos, not from the result. In discreet mode
    /// it shows the word "oculto" instead of a value.
    /// </summary>
    public string TotalGastoGrandeFmt => !TemNumerosDoPeriodo ? "—"
        : EsconderValores ? Oculto
        : NumerosDasTelas.TotalGasto(Gastos.Select(g => g.G)).ToString("C2", Br);

    /// <summary>
    /// Counts the category rows and, when a period is loaded, names its first and last months, as
    /// in "em 3 categorias, de X a Y".
    /// </summary>
    public string TotalGastoDetalhe => !TemNumerosDoPeriodo ? ""
        : "em " + Plural.De(Gastos.Count, "categoria", "categorias")
            + (_dePeriodo is { } de && _atePeriodo is { } ate
                ? $", de {Graficos.MesCurto(de)} a {Graficos.MesCurto(ate)}" : "");

    public string ResultadoGrandeFmt
    {
        get
        {
            if (_r is not { TemDado: true } r)
                return "—";
            if (EsconderValores)
                return Oculto;
            // The sign is written out, and negatives use the minus sign character. A sobra of −250
            // shows as the minus sign followed by the amount 250,00 in reais.
            return r.Sobra > 0m
                ? "+" + r.Sobra.ToString("C2", Br)
                : r.Sobra < 0m
                    ? "−" + (-r.Sobra).ToString("C2", Br)
                    : r.Sobra.ToString("C2", Br);
        }
    }

    /// <summary>
    /// Zero counts as "sobrou"; only a negative sobra says "faltou".
    /// </summary>
    public string ResultadoDetalhe => _r is { TemDado: true } r
        ? (r.Sobra < 0m ? "receita menos despesa: faltou" : "receita menos despesa: sobrou")
        : "";

    public string? ResultadoClasse
    {
        get
        {
            // No style class when there is no data, when values are hidden, or when the sobra is
            // exactly zero.
            if (_r is not { TemDado: true } r || EsconderValores)
                return null;
            return r.Sobra > 0m ? "pos" : r.Sobra < 0m ? "neg" : null;
        }
    }

    // o trecho do rótulo antes do primeiro parêntese, sem acentos e em minúsculas, vira a fatia do nome de arquivo
    public static string TrechoDoNome(string rotulo)
    {
        // Only the text before " (" is kept, and the family's label produces no part at all.
        // Example: "Oficina Técnica (MEI)" keeps "Oficina Técnica".
        var nome = rotulo.Split(" (")[0].Trim();
        if (nome.StartsWith("Família", StringComparison.Ordinal))
            return "";
        // Decomposing to FormD splits accented letters into a base letter plus a mark, and
        // dropping the marks turns "Técnica" into "Tecnica" and "ç" into "c".
        var semMarca = new string(nome.Normalize(System.Text.NormalizationForm.FormD)
            .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
        var minusculas = semMarca.ToLowerInvariant();
        // Every character that is not an ASCII letter or digit becomes a separator. Splitting with
        // RemoveEmptyEntries collapses runs of separators, so "oficina tecnica" becomes
        // "oficina-tecnica". A label with no ASCII letters or digits yields an empty part.
        var separadores = minusculas.Where(ch => !char.IsAsciiLetterOrDigit(ch)).Distinct().ToArray();
        return string.Join('-', minusculas.Split(separadores, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Follows the grid's recorte and is notified from CarregarGrade.
    /// </summary>
    public string RodapeDaTelaFmt => RecorteDaGrade.Empresas
        ? "Relatórios gerenciais da empresa: sem DRE nem balanço contábil."
        : "Relatórios de pessoa física: sem DRE nem balanço contábil.";

    private void NotificarNumerosDoPeriodo()
    {
        foreach (var p in new[] { nameof(TemNumerosDoPeriodo), nameof(TotalGastoGrandeFmt), nameof(TotalGastoDetalhe),
            nameof(ResultadoGrandeFmt), nameof(ResultadoDetalhe), nameof(ResultadoClasse) })
            OnPropertyChanged(p);
    }

    // de quem é a grade: da família ou de uma das empresas
    public IReadOnlyList<BRABELIX.Data.Services.OpcaoDeQuemDoRelatorio> OpcoesDeQuemDaGrade
    {
        get
        {
            if (_opcoesDeQuem is not null)
                return _opcoesDeQuem;
            try
            {
                _opcoesDeQuem = RelatorioGerencialService.OpcoesDeQuem(_conn);
            }
            catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
            {
                _opcoesDeQuem = new[] { new BRABELIX.Data.Services.OpcaoDeQuemDoRelatorio(
                    BRABELIX.Data.Services.RecorteDoRelatorio.Familia,
                    "Família (pessoa física)") };
            }
            return _opcoesDeQuem;
        }
    }
    private IReadOnlyList<BRABELIX.Data.Services.OpcaoDeQuemDoRelatorio>? _opcoesDeQuem;
    public IReadOnlyList<string> RotulosDeQuemDaGrade =>
        OpcoesDeQuemDaGrade.Select(o => o.Rotulo).ToList();
    public bool MostraDeQuemDaGrade => OpcoesDeQuemDaGrade.Count > 1;
    private BRABELIX.Data.Services.RecorteDoRelatorio? _recorteDaGradeEscolhido;
    /// <summary>
    /// The choice made in the grid's selector overrides the screen's recorte, for the grid only.
    /// </summary>
    public BRABELIX.Data.Services.RecorteDoRelatorio RecorteDaGrade =>
        _recorteDaGradeEscolhido ?? _recorte;
    public int DeQuemDaGrade
    {
        get
        {
            // Position of the grid's current recorte among the options, or 0 when it is not
            // listed.
            var opcoes = OpcoesDeQuemDaGrade;
            for (int i = 0; i < opcoes.Count; i++)
                if (opcoes[i].Recorte == RecorteDaGrade) return i;
            return 0;
        }
        set
        {
            var opcoes = OpcoesDeQuemDaGrade;
            // Out-of-range indexes and the already selected option are ignored.
            if (value < 0 || value >= opcoes.Count || opcoes[value].Recorte == RecorteDaGrade)
                return;
            _recorteDaGradeEscolhido = opcoes[value].Recorte;
            OnPropertyChanged(nameof(DeQuemDaGrade));
            OnPropertyChanged(nameof(RotuloDeQuemDaGrade));
            // The grid is read again at once for the chosen owner.
            CarregarGrade();
        }
    }
    public string RotuloDeQuemDaGrade => OpcoesDeQuemDaGrade[DeQuemDaGrade].Rotulo;
    /// <summary>
    /// Reuses _svc when the recorte matches. Otherwise it builds a service on the main connection
    /// on every call.
    /// </summary>
    private BRABELIX.Data.Services.RelatorioGerencialService ServicoDaGrade() =>
        RecorteDaGrade == _recorte
            ? _svc
            : new RelatorioGerencialService(_conn, _hoje) { Recorte = RecorteDaGrade };
    public const string AbaGrade = "grade";
    public const string AbaEvolucao = "evolucao";
    public bool AbaGradeAtiva => _aba == AbaGrade;
    public bool AbaEvolucaoAtiva => _aba == AbaEvolucao;
    /// <summary>
    /// Loads the grid or the evolution data every time its tab becomes active, so returning to a
    /// tab re-reads it.
    /// </summary>
    private void AoTrocarDeAba()
    {
        OnPropertyChanged(nameof(AbaGradeAtiva));
        OnPropertyChanged(nameof(AbaEvolucaoAtiva));
        if (AbaGradeAtiva) CarregarGrade();
        if (AbaEvolucaoAtiva) CarregarEvolucao();
    }

    // o fluxo do dinheiro em Sankey
    private BRABELIX.Data.Services.FluxoDoDinheiro? _fluxoDin;
    public bool TemSankey => _fluxoDin is { TemDado: true };

    // o grupo aberto do lado direito
    private string? _grupoAberto;
    public string? GrupoAberto
    {
        get => _grupoAberto;
        private set
        {
            if (SetProperty(ref _grupoAberto, value))
            {
                OnPropertyChanged(nameof(TemGrupoAberto));
                OnPropertyChanged(nameof(GrupoAbertoFmt));
            }
        }
    }
    public bool TemGrupoAberto => GrupoAberto is not null;
    public string GrupoAbertoFmt => GrupoAberto is null
        ? "" : "As categorias de " + GrupoAberto + " estão abertas no lado direito.";

    private RelayCommand<string>? _cmdAbrirGrupo;
    /// <summary>
    /// A null argument is ignored. Otherwise it opens the group and redraws the Sankey with its
    /// categories.
    /// </summary>
    public RelayCommand<string> AbrirGrupoCommand
        => _cmdAbrirGrupo ??= new RelayCommand<string>(g =>
        {
            if (g is null)
                return;
            GrupoAberto = g;
            MostrarSankey();
        });

    private RelayCommand? _cmdFecharGrupo;
    public RelayCommand FecharGrupoCommand
        => _cmdFecharGrupo ??= new RelayCommand(() =>
        {
            GrupoAberto = null;
            MostrarSankey();
        });

    private bool _esconderValores;

    /// <summary>
    /// Esconder valores também redesenha o Sankey sem os números, não só o texto solto.
    /// </summary>
    public bool EsconderValores
    {
        get => _esconderValores;
        set
        {
            // Only a real change redraws. The Sankey is rebuilt because its labels carry the
            // values, and the spending and result cards are notified so they switch to "oculto".
            if (SetProperty(ref _esconderValores, value))
            {
                MostrarSankey();
                NotificarNumerosDoPeriodo();   // o cartão do gasto no modo discreto
            }
        }
    }

    public string SankeySemCategoriaFmt
    {
        get
        {
            var f = _fluxoDin;
            // Nothing is shown without money flow, without uncategorized income, or while values
            // are hidden.
            if (f is null || f.EntradaSemCategoria <= 0m || EsconderValores)
                return "";
            return f.EntradaSemCategoria.ToString("C2", Br)
                + " entraram sem categoria e não estão no desenho: não são receita até você dizer o que são.";
        }
    }
    public bool TemSankeySemCategoria => SankeySemCategoriaFmt.Length > 0;

    public string SankeySobraFmt
    {
        get
        {
            var f = _fluxoDin;
            if (f is null || !f.TemDado || EsconderValores)
                return "";
            // A "+" is added only for positive values; negative ones keep the minus of the
            // currency format. The spreadsheet note appears only when that part is not zero.
            return $"A sobra do período (receita menos despesa) foi {(f.Sobra > 0 ? "+" : "")}{f.Sobra.ToString("C2", Br)}; o «Sobrou na conta» do desenho é o que ficou depois do guardado e do dinheiro para as empresas."
                + (f.ContrapartidaDaPlanilha != 0m ? " Dessa conta, " + Math.Abs(f.ContrapartidaDaPlanilha).ToString("C2", Br) + " vêm dos meses trazidos da sua planilha: são totais do mês e não passaram por uma conta do BRABELIX." : "");
        }
    }
    public string SankeySaldoInicialFmt
    {
        get
        {
            var f = _fluxoDin;
            return f is { TemSaldoInicial: true } && !EsconderValores
                ? "Saldo inicial (disponível): " + f.SaldoInicial.ToString("C2", Br)
                  + " — o que as contas já tinham quando começaram no BRABELIX (o 31/12 da declaração ou o saldo informado pela instituição). Fica fora do desenho: não é resgate nem entrada do período."
                : "";
        }
    }

    /// <summary>Guarda o fluxo do dinheiro do banco e monta o desenho — chamado em todo carregamento</summary>
    private void MostrarFluxoDoDinheiro(BRABELIX.Data.Services.FluxoDoDinheiro? f)
    {
        _fluxoDin = f;
        // um grupo que não existe mais fecha
        if (GrupoAberto is { } g && (f is null || !f.Saidas.Any(n => n.Nome == g && n.Abre)))
            _grupoAberto = null;
        MostrarSankey();
    }

    public ObservableCollection<NoDoFluxoVM> LegendaEntradas { get; } = new();
    public ObservableCollection<NoDoFluxoVM> LegendaSaidas { get; } = new();

    public ObservableCollection<LinhaDaGradeVM> LinhasDaGrade { get; } = new();

    /// <summary>
    /// Legends are rebuilt from scratch. Without data the chart is emptied and the legends stay
    /// empty. With data the right side uses the exits with the open group expanded, and both the
    /// drawing and the legend follow the discreet mode.
    /// </summary>
    private void MostrarSankey()
    {
        LegendaEntradas.Clear();
        LegendaSaidas.Clear();
        var f = _fluxoDin;
        if (f is not { TemDado: true })
        {
            GraficoSankey.Esvaziar();
        }
        else
        {
            var saidas = RelatorioGerencialService.SaidasComGrupoAberto(f, GrupoAberto);
            var esconder = EsconderValores;
            // Colors are computed per side, one per node, in the same order as the nodes, so
            // legend i and node i match.
            var coresEntradas = GraficosDoFluxo.CoresDoLado(f.Entradas);
            var coresSaidas = GraficosDoFluxo.CoresDoLado(saidas);
            for (int i = 0; i < f.Entradas.Count; i++)
                LegendaEntradas.Add(new NoDoFluxoVM(f.Entradas[i], coresEntradas[i], f.Total, esconder, false));
            for (int i = 0; i < saidas.Count; i++)
                LegendaSaidas.Add(new NoDoFluxoVM(saidas[i], coresSaidas[i], f.Total, esconder, false));
            // The Sankey is drawn 960 wide. Its redraw lambda uses only the width and ignores the
            // requested height.
            GraficoSankey.Mostrar(
                GraficosDoFluxo.Sankey(f.Entradas, saidas, f.Total, esconder, 960),
                GraficosDoFluxo.DescreverSankey(f, saidas, esconder),
                GraficosDoFluxo.TabelaDoSankey(f, saidas),
                (largura, _) => GraficosDoFluxo.Sankey(f.Entradas, saidas, f.Total, esconder, largura));
        }
        // These texts depend on _fluxoDin and EsconderValores, so they are notified after every
        // redraw.
        foreach (var p in new[] { nameof(TemSankey), nameof(SankeySemCategoriaFmt), nameof(TemSankeySemCategoria),
            nameof(SankeySobraFmt), nameof(SankeySaldoInicialFmt) })
            OnPropertyChanged(p);
    }

    public IReadOnlyList<string> CabecalhoDaGrade => MesesDoAno;

    // o ano: por padrão o ano corrente
    private int? _anoDaGrade;
    /// <summary>
    /// The current year, until the arrow commands set an explicit year.
    /// </summary>
    public int AnoDaGrade => _anoDaGrade ?? int.Parse(_hoje[..4], CultureInfo.InvariantCulture);

    public GradeDoAno? Grade => _grade;
    private GradeDoAno? _grade;
    public bool TemGrade => _grade is { TemDado: true };
    /// <summary>
    /// Shown only when a grid was read and has no data. When the grid is null after an error,
    /// GradeAviso explains instead.
    /// </summary>
    public string GradeVaziaFmt => _grade is { TemDado: false }
        ? $"Não há lançamento nenhum em {AnoDaGrade}. Isto NÃO quer dizer que você não ganhou nem gastou: o BRABELIX não tem o dado desse ano."
        : "";
    public bool TemGradeVazia => GradeVaziaFmt.Length > 0;

    /// <summary>
    /// The owner's label leads the text only when there is a choice of owners. The transfer
    /// sentence appears only in a person's grid, and the uncategorized and spreadsheet notes only
    /// when their totals are not zero.
    /// </summary>
    public string GradeResumoFmt => _grade is { TemDado: true } g
        ? (MostraDeQuemDaGrade ? RotuloDeQuemDaGrade + ", " : "")
          + $"{g.Ano}: receita {g.ReceitaDoAno.ToString("C2", Br)} · despesa {g.DespesaDoAno.ToString("C2", Br)} · quanto sobra {Sinal(g.SobraDoAno)} "
          + $"({Plural.De(g.MesesComDado, "mês", "meses")} com lançamento)."
          + (g.DaPessoa
            ? $" Com as outras pessoas da família: entrou {g.TransferenciaDeEntradaDoAno.ToString("C2", Br)} e saiu {g.TransferenciaDeSaidaDoAno.ToString("C2", Br)}; "
              + $"depois das transferências, quanto sobra {Sinal(g.SobraDepoisDoAno)}."
            : "")
          + (g.EntrouSemCategoriaDoAno != 0m
            ? " Entraram " + g.EntrouSemCategoriaDoAno.ToString("C2", Br) + " sem categoria: não são receita, e estão em «Ficou na conta»."
            : "")
          + (g.ContrapartidaDaPlanilhaDoAno != 0m
            ? " " + BRABELIX.Data.Services.PapelDaGradeDoAno.NotaDaPlanilha(g.ContrapartidaDaPlanilhaDoAno)
            : "")
        : "";

    // a conta sem titular não é de ninguém: fica fora do «Quanto sobra depois» de todas as pessoas
    public string GradeSemTitularFmt
    {
        get
        {
            var g = _grade;
            if (g is null || !g.DaPessoa || !g.TemContaSemTitular)
                return "";
            // One account gets singular wording and several get a list in «» with plural wording.
            // For one account named «Poupança», the text starts "A conta «Poupança» não tem
            // titular" and refers to it as "ela".
            return (g.ContasSemTitular.Count == 1
                    ? "A conta «" + g.ContasSemTitular[0] + "» não tem titular"
                    : "As contas " + string.Join(", ", g.ContasSemTitular.Select(n => "«" + n + "»")) + " não têm titular")
                + ": a transferência com " + (g.ContasSemTitular.Count == 1 ? "ela" : "elas")
                + " ficou à parte, na linha «Conta sem titular», fora do «Quanto sobra» depois. Sem titular, a conta não entra em nenhuma declaração: escolha o titular em Cadastros › Contas.";
        }
    }
    public bool TemGradeSemTitular => GradeSemTitularFmt.Length > 0;

    private string? _gradeAviso;
    public string? GradeAviso { get => _gradeAviso; private set => SetProperty(ref _gradeAviso, value); }

    private RelayCommand? _cmdAnoAnterior;
    private RelayCommand? _cmdAnoSeguinte;
    private RelayCommand? _cmdExportarGrade;

    /// <summary>
    /// Steps one year from the year currently shown, by default the current one, with no upper or
    /// lower limit, and reads the grid again.
    /// </summary>
    public RelayCommand AnoAnteriorCommand => _cmdAnoAnterior ??= new RelayCommand(() => { _anoDaGrade = AnoDaGrade - 1; CarregarGrade(); });
    public RelayCommand AnoSeguinteCommand => _cmdAnoSeguinte ??= new RelayCommand(() => { _anoDaGrade = AnoDaGrade + 1; CarregarGrade(); });

    /// <summary>
    /// Rebuilds the grid as a flat list of rows. It starts with revenue and expense blocks and
    /// their totals, then the sobra: one line for a company, or before and after transfers for a
    /// person. When twelve monthly values exist, the money movement and balance lines follow. Of
    /// the three flags, the first follows EhGrupo, the second is set only on block title rows, and
    /// the third on totals and balances. On error the list stays empty and the message goes to
    /// GradeAviso.
    /// </summary>
    private void CarregarGrade()
    {
        LinhasDaGrade.Clear();
        try
        {
            _grade = ServicoDaGrade().GradeDoAno(AnoDaGrade);
            GradeAviso = null;

            if (_grade.TemDado)
            {
                // An empty list adds nothing, not even its title row.
                void Bloco(string titulo, IReadOnlyList<LinhaDaGrade> lista)
                {
                    if (lista.Count == 0)
                        return;
                    LinhasDaGrade.Add(new LinhaDaGradeVM(titulo, Array.Empty<string>(), "", false, true, false, "", null));
                    foreach (var l in lista)
                    {
                        LinhasDaGrade.Add(new LinhaDaGradeVM(
                            l.EhGrupo ? l.Grupo : "   " + l.Categoria,
                            l.Meses.Select(Celula).ToList(), Celula(l.Total), l.EhGrupo, false, false,
                            "", null));
                    }
                }
                void Linha(string nome, string detalhe,
                    IReadOnlyList<decimal?> meses, decimal ano)
                    => LinhasDaGrade.Add(new LinhaDaGradeVM(
                        nome, meses.Select(Celula).ToList(), Celula(ano), false, false, false, detalhe, null));

                Bloco("Receitas", _grade.Receitas);
                Bloco("Despesas", _grade.Despesas);

                LinhasDaGrade.Add(new LinhaDaGradeVM(
                    "Receita total", _grade.ReceitaDoMes.Select(Celula).ToList(),
                    Celula(_grade.ReceitaDoAno), false, false, true, "", null));
                LinhasDaGrade.Add(new LinhaDaGradeVM(
                    "Despesa total", _grade.DespesaDoMes.Select(Celula).ToList(),
                    Celula(_grade.DespesaDoAno), false, false, true, "", null));
                // A company or the family has a single sobra line. A person's grid splits it into
                // before transfers, the transfers themselves and after transfers.
                if (!_grade.DaPessoa)
                {
                    LinhasDaGrade.Add(new LinhaDaGradeVM(
                        "Quanto sobra", _grade.SobraDoMes.Select(CelulaComSinal).ToList(),
                        CelulaComSinal(_grade.SobraDoAno), false, false, true, "", null));
                }
                else
                {
                    LinhasDaGrade.Add(new LinhaDaGradeVM(
                        "Quanto sobra antes", _grade.SobraDoMes.Select(CelulaComSinal).ToList(),
                        CelulaComSinal(_grade.SobraDoAno), false, false, true,
                        "das transferências (o que a pessoa cobre sozinha)", null));
                    LinhasDaGrade.Add(new LinhaDaGradeVM(
                        "Transferência de entrada", _grade.TransferenciaDeEntradaDoMes.Select(Celula).ToList(),
                        Celula(_grade.TransferenciaDeEntradaDoAno), false, false, false,
                        "(de outra pessoa da família)", null));
                    LinhasDaGrade.Add(new LinhaDaGradeVM(
                        "Transferência de saída", _grade.TransferenciaDeSaidaDoMes.Select(Celula).ToList(),
                        Celula(_grade.TransferenciaDeSaidaDoAno), false, false, false,
                        "(para outra pessoa da família)", null));
                    LinhasDaGrade.Add(new LinhaDaGradeVM(
                        "Quanto sobra depois", _grade.SobraDepoisDoMes.Select(CelulaComSinal).ToList(),
                        CelulaComSinal(_grade.SobraDepoisDoAno), false, false, true,
                        "das transferências", null));
                    // Transfers with an account that has no holder are kept on their own line,
                    // outside the person's sobra.
                    if (_grade.TemContaSemTitular)
                    {
                        LinhasDaGrade.Add(new LinhaDaGradeVM(
                            "Conta sem titular", _grade.ContaSemTitularDoMes.Select(CelulaComSinal).ToList(),
                            CelulaComSinal(_grade.ContaSemTitularDoAno), false, false, false,
                            "(escolha o titular em Contas)", null));
                    }
                }

                // The extra lines appear only when there are twelve monthly values to fill the
                // columns.
                if (_grade.GuardadoDoMes.Count == 12)
                {
                    Linha("Guardado", "(aplicado: aporte, amortização, previdência)", _grade.GuardadoDoMes, _grade.GuardadoDoAno);
                    Linha("Resgatado", "(aplicação virando dinheiro)", _grade.ResgatadoDoMes, _grade.ResgatadoDoAno);
                    // Loan, company, partner and uncategorized lines appear only when their yearly
                    // total is not zero, so an unused line does not fill the grid with zeros.
                    if (_grade.EmprestimoTomadoDoAno != 0m)
                        Linha("Empréstimo tomado", "(entrou como dívida)", _grade.EmprestimoTomadoDoMes, _grade.EmprestimoTomadoDoAno);
                    if (_grade.ParcelaDeEmprestimoDoAno != 0m)
                        Linha("Parcela de empréstimo paga", "(a amortização; os juros estão na despesa)", _grade.ParcelaDeEmprestimoDoMes, _grade.ParcelaDeEmprestimoDoAno);
                    if (_grade.SaiuParaEmpresasDoAno != 0m)
                        Linha(RecorteDaGrade.Empresas
                            ? "Para os sócios"
                            : "Para as suas empresas", "(fora do consumo)", _grade.SaiuParaEmpresasDoMes, _grade.SaiuParaEmpresasDoAno);
                    if (_grade.EntrouDosSociosDoAno != 0m)
                        Linha("Dos sócios", "(fora do consumo)", _grade.EntrouDosSociosDoMes, _grade.EntrouDosSociosDoAno);
                    if (_grade.EntrouSemCategoriaDoAno != 0m)
                        Linha("Entrou sem categoria", "(não é receita; está em «Ficou na conta»)", _grade.EntrouSemCategoriaDoMes, _grade.EntrouSemCategoriaDoAno);
                    // The yearly cell is "—" because each month's value stands alone and the
                    // months are not added up.
                    LinhasDaGrade.Add(new LinhaDaGradeVM(
                        "Ficou na conta", _grade.FicouNaContaDoMes.Select(CelulaComSinal).ToList(),
                        CelulaComSinal(null), false, false, true,
                        "(o que sobrou no mês e não foi guardado)",
                        "Cada mês vale sozinho: é o que sobrou naquele mês. Os meses não se somam."));
                    // The yearly cell repeats the last month with a balance. Its note names that
                    // month through MesDoSaldoDoAno, or says no month had a balance.
                    LinhasDaGrade.Add(new LinhaDaGradeVM(
                        "Saldo no fim do mês", _grade.SaldoNoFimDoMes.Select(CelulaDeSaldo).ToList(),
                        CelulaDeSaldo(_grade.SaldoNoFimDoAno), false, false, true,
                        "(quanto as contas tinham no último dia)",
                        _grade.SaldoNoFimDoAno is null
                            ? "Nenhum mês com saldo neste ano."
                            : "É o saldo do último mês com dado (" + this.MesDoSaldoDoAno(_grade) + "), não uma soma."));
                    if (_grade.TemSaldoInicial)
                        LinhasDaGrade.Add(new LinhaDaGradeVM(
                            "Saldo inicial", _grade.SaldoInicialDoMes.Select(Celula).ToList(),
                            Celula(_grade.SaldoInicialDoAno), false, false, false,
                            "(disponível: o que a conta já tinha)", null));
                    if (_grade.ReceitaAVencerDoAno != 0m)
                        Linha("Receita a vencer", "(já lançada para mês que ainda não começou)",
                            _grade.ReceitaAVencerDoMes, _grade.ReceitaAVencerDoAno);
                    if (_grade.DespesaAVencerDoAno != 0m)
                        Linha("Despesa a vencer", "(já lançada para mês que ainda não começou)",
                            _grade.DespesaAVencerDoMes, _grade.DespesaAVencerDoAno);
                }
            }
        }
        catch (Exception e)
        {
            // Clearing the grid here makes TemGrade and the texts fall back to empty, and only the
            // error message remains.
            _grade = null;
            GradeAviso = e.Message.Split(" (Parameter", StringSplitOptions.None)[0];
        }
        // All grid-dependent texts, the year and the footer are notified once at the end, after
        // success or failure.
        foreach (var p in new[] { nameof(AnoDaGrade), nameof(Grade), nameof(TemGrade), nameof(GradeVaziaFmt),
            nameof(TemGradeVazia), nameof(GradeResumoFmt), nameof(GradeSemTitularFmt), nameof(TemGradeSemTitular),
            nameof(RodapeDaTelaFmt) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// The sign is written out, and negatives use the minus sign character. −1234.5 gives the minus
    /// sign followed by the amount 1.234,50 in reais.
    /// </summary>
    private static string Sinal(decimal v) => v > 0m ? "+" + v.ToString("C2", Br)
        : v < 0m ? "−" + (-v).ToString("C2", Br) : v.ToString("C2", Br);

    // mês sem dado mostra «—», não um 0
    private static string Celula(decimal? v) => v is { } x ? x.ToString("N2", Br) : "—";

    /// <summary>O que sobra (e o que volta) pode ser negativo: o sinal vai no texto, não só na cor</summary>
    private static string CelulaComSinal(decimal? v) => v is { } x
        ? x > 0m ? "+" + x.ToString("N2", Br)
            : x < 0m ? "−" + (-x).ToString("N2", Br) : x.ToString("N2", Br)
        : "—";

    /// <summary>O último mês do ano que tem saldo</summary>
    private string MesDoSaldoDoAno(BRABELIX.Data.Services.GradeDoAno g)
    {
        var i = g.SaldoNoFimDoMes.Count - 1;
        while (i >= 0 && g.SaldoNoFimDoMes[i] is null)
            i--;
        return i >= 0 ? MesesDoAno[i] : "";
    }

    /// <summary>
    /// Negatives get the minus sign character, but positives get no "+", because a balance is a
    /// level, not a surplus.
    /// </summary>
    private static string CelulaDeSaldo(decimal? v) => v is { } x
        ? x < 0m ? "−" + (-x).ToString("N2", Br) : x.ToString("N2", Br)
        : "—";

    public RelayCommand ExportarGradeCommand => _cmdExportarGrade ??= new RelayCommand(() => ExportarGradeAsync());

    private const string TrechoDoArquivoDaGrade = "o-ano-mes-a-mes";

    /// <summary>
    /// Same sequence as the report export, but only as XLSX and with messages in GradeAviso. The
    /// document is built from the grid shown when the command started, captured in g, and labelled
    /// with the selected owner.
    /// </summary>
    private async Task ExportarGradeAsync()
    {
        try
        {
            var g = _grade;
            if (g is null || !g.TemDado)
            {
                GradeAviso = "Não há grade para exportar: escolha um ano com lançamento.";
                return;
            }
            // The file name gets the part for the company or person only when there is more than
            // one option. For example, "BRABELIX-o-ano-mes-a-mes-2024-loja-acao".
            var trecho = MostraDeQuemDaGrade ? TrechoDoNome(RotuloDeQuemDaGrade) : "";
            // The year always goes into the name, and the owner's part follows only when it is not
            // empty.
            var nome = $"BRABELIX-{TrechoDoArquivoDaGrade}-{g.Ano}"
                + (trecho.Length > 0 ? "-" + trecho : "");
            var pasta = Pasta;

            if (Seletor is ISeletorDeArquivo seletor)
            {
                string? escolhido;
                try
                {
                    escolhido = await seletor.EscolherOndeSalvarAsync(
                        "Salvar a grade do ano", nome, "Planilha do Excel", ".xlsx", Pasta);
                }
                catch (SeletorIndisponivelException avisa)
                {
                    GradeAviso = avisa.Message;
                    return;
                }
                if (string.IsNullOrWhiteSpace(escolhido))
                {
                    GradeAviso = "Nada foi gravado: a janela «Salvar como» fechou sem um lugar escolhido.";
                    return;
                }
                if (!escolhido.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                    escolhido += ".xlsx";
                // GetDirectoryName returns null for a root path, and then the current folder is
                // used.
                pasta = System.IO.Path.GetDirectoryName(escolhido) ?? Pasta;
                nome = System.IO.Path.GetFileNameWithoutExtension(escolhido);
            }

            // A non-null answer is the reason the path was refused, and nothing is written.
            var recusa = CaminhoDeBase.RecusaArquivoCom(pasta, nome, ".xlsx");
            if (recusa is not null)
            {
                GradeAviso = "O arquivo NÃO foi gravado: " + recusa;
                return;
            }
            var doc = BRABELIX.Data.Services.PapelDaGradeDoAno.Montar(g, RotuloDeQuemDaGrade);
            var caminho = System.IO.Path.Combine(pasta, nome + ".xlsx");
            BRABELIX.Data.Services.PapelService.EscreverXlsx(doc, caminho);
            // Remembers the folder actually used, for the next dialog.
            Pasta = pasta;
            GradeAviso = "Gravado: " + caminho + PastaDeExportacao.NotaDaPastaPadrao(pasta) + ".";
        }
        catch (Exception e)
        {
            GradeAviso = "O arquivo NÃO foi gravado: " + MensagemDeArquivo.De(e);
        }
    }


    // a aba Evolução: quantos meses aparecem, 12 ou 24
    private int _mesesDaEvolucao = 12;
    public int MesesDaEvolucao => _mesesDaEvolucao;
    public bool Evolucao12 => _mesesDaEvolucao == 12;
    public bool Evolucao24 => _mesesDaEvolucao == 24;

    public const string FiltroTodas = "todas";
    public const string FiltroFixas = "fixas";
    public const string FiltroVariaveis = "variaveis";
    private string _filtroDaEvolucao = FiltroTodas;
    public string FiltroDaEvolucao => _filtroDaEvolucao;
    public bool FiltroTodasAtivo => _filtroDaEvolucao == FiltroTodas;
    public bool FiltroFixasAtivo => _filtroDaEvolucao == FiltroFixas;
    public bool FiltroVariaveisAtivo => _filtroDaEvolucao == FiltroVariaveis;

    /// <summary>
    /// False shows the categories that rose most. True shows only the categories the user checked.
    /// </summary>
    private bool _escolher;
    public bool EscolherCategorias => _escolher;
    public bool MaisSubiramAtivo => !_escolher;

    private BRABELIX.Data.Services.EvolucaoPorCategoria? _evolucao;
    private string? _erroDaEvolucao;
    private RelayCommand<string>? _cmdEvolucaoMeses;
    private RelayCommand<string>? _cmdEvolucaoFiltro;
    private RelayCommand<string>? _cmdEvolucaoModo;

    public ObservableCollection<CategoriaDaEvolucaoVM> CategoriasDaEvolucao { get; } = new();
    public ObservableCollection<LinhaDaEvolucaoVM> TabelaDaEvolucao { get; } = new();
    public GraficoVM GraficoEvolucao { get; } = new("Evolução do gasto por categoria, mês a mês");

    private IReadOnlyList<string> _cabecalhoDaEvolucao = Array.Empty<string>();
    public IReadOnlyList<string> CabecalhoDaEvolucao { get => _cabecalhoDaEvolucao; private set => SetProperty(ref _cabecalhoDaEvolucao, value); }

    public IReadOnlyList<SerieDaCategoria> SeriesDaEvolucao { get; private set; } = Array.Empty<SerieDaCategoria>();

    private string _evolucaoAviso = "";
    public string EvolucaoAviso { get => _evolucaoAviso; private set { if (SetProperty(ref _evolucaoAviso, value)) OnPropertyChanged(nameof(TemEvolucaoAviso)); } }
    public bool TemEvolucaoAviso => EvolucaoAviso.Length > 0;
    public bool TemEvolucao => SeriesDaEvolucao.Count > 0;
    private bool TemSeries() => SeriesDaEvolucao.Count > 0;

    /// <summary>
    /// Checked category ids. They persist across filter changes and reloads, and AoMarcar keeps
    /// their number at five or fewer.
    /// </summary>
    private readonly HashSet<long> _marcadas = new();

    public RelayCommand<string> EvolucaoMesesCommand => _cmdEvolucaoMeses ??= new RelayCommand<string>(m =>
    {
        // NumberStyles.None rejects signs and spaces, so only the exact text "12" or "24" changes
        // the window and reads it again.
        if (int.TryParse(m, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is 12 or 24)
        {
            _mesesDaEvolucao = n;
            CarregarEvolucao();
        }
    });
    public RelayCommand<string> EvolucaoFiltroCommand => _cmdEvolucaoFiltro ??= new RelayCommand<string>(f =>
    {
        // A filter change only redraws from data already read; it does not query the database.
        if (f is FiltroTodas or FiltroFixas or FiltroVariaveis)
        {
            _filtroDaEvolucao = f;
            MostrarEvolucao();
        }
    });
    public RelayCommand<string> EvolucaoModoCommand => _cmdEvolucaoModo ??= new RelayCommand<string>(m =>
    {
        // Any value other than "escolher" returns to the categories that rose most.
        _escolher = m == "escolher";
        MostrarEvolucao();
    });

    /// <summary>
    /// "todas", or any other value, means no filter on fixed or variable spending.
    /// </summary>
    private MarcaDoGasto? Marca => _filtroDaEvolucao switch
    {
        FiltroFixas => MarcaDoGasto.Fixa,
        FiltroVariaveis => MarcaDoGasto.Variavel,
        _ => null,
    };

    /// <summary>
    /// The window ends at the current month and starts n−1 months earlier: for 12 months, the month
    /// eleven months before the current one. It uses the screen's service, so it follows the
    /// screen's recorte, not the grid's. Errors are kept as text and shown by MostrarEvolucao.
    /// </summary>
    private void CarregarEvolucao()
    {
        try
        {
            var hoje = DateTime.ParseExact(_hoje[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var mes = new DateTime(hoje.Year, hoje.Month, 1);
            var ini = mes.AddMonths(-(_mesesDaEvolucao - 1));
            _evolucao = _svc.EvolucaoPorCategoria(
                ini.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                mes.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            _erroDaEvolucao = null;
        }
        catch (Exception e)
        {
            _evolucao = null;
            _erroDaEvolucao = e.Message.Split(" (Parameter", StringSplitOptions.None)[0];
        }
        MostrarEvolucao();
    }

    private void AoMarcar(CategoriaDaEvolucaoVM c, bool marcar)
    {
        // A sixth category is refused. The checkbox is unchecked again and the list is redrawn
        // without being recreated. The warning is set after MostrarEvolucao because that method
        // overwrites EvolucaoAviso at its end.
        if (marcar && _marcadas.Count >= 5)
        {
            c.Definir(false);
            MostrarEvolucao(false);
            EvolucaoAviso = $"O gráfico mostra até {5} categorias: desmarque uma antes de marcar «{c.Serie.Nome}».";
            return;
        }
        if (marcar)
            _marcadas.Add(c.Serie.CategoriaId);
        else
            _marcadas.Remove(c.Serie.CategoriaId);
        c.Definir(marcar);
        // The list is not recreated, so the checkbox items keep their instances while only the
        // chart and the table change.
        MostrarEvolucao(false);
    }

    /// <summary>
    /// Applies the fixed or variable filter, optionally recreates the checkbox list, and chooses up
    /// to five series: the checked ones in list order, or the five that rose most under the same
    /// filter. It then draws the chart and fills one table row per month with one cell per series.
    /// It ends by choosing the message.
    /// </summary>
    private void MostrarEvolucao(bool recriarLista = true)
    {
        foreach (var p in new[] { nameof(MesesDaEvolucao), nameof(Evolucao12), nameof(Evolucao24),
            nameof(FiltroDaEvolucao), nameof(FiltroTodasAtivo), nameof(FiltroFixasAtivo), nameof(FiltroVariaveisAtivo),
            nameof(EscolherCategorias), nameof(MaisSubiramAtivo) })
            OnPropertyChanged(p);
        var marca = Marca;
        var todas = _evolucao?.Series
            .Where(s => marca is null || s.Marca == marca)
            .ToList() ?? new List<SerieDaCategoria>();
        if (recriarLista)
        {
            CategoriasDaEvolucao.Clear();
            foreach (var s in todas)
                CategoriasDaEvolucao.Add(new CategoriaDaEvolucaoVM(s, _marcadas.Contains(s.CategoriaId), AoMarcar));
        }
        // Nothing was read yet, or the read failed: no series at all.
        IReadOnlyList<SerieDaCategoria> series = _evolucao is null ? Array.Empty<SerieDaCategoria>()
            : _escolher ? todas.Where(s => _marcadas.Contains(s.CategoriaId)).Take(5).ToList()
            : _evolucao.QueMaisSubiram(5, marca);
        SeriesDaEvolucao = series;
        TabelaDaEvolucao.Clear();
        var e = _evolucao;
        if (e is not null && series.Count > 0)
        {
            GraficoEvolucao.Mostrar(
                GraficosDoFluxo.Linhas(e.Competencias, series, 720, 280),
                GraficosDoFluxo.DescreverLinhas(e.Competencias, series),
                GraficosDoFluxo.TabelaDasLinhas(e.Competencias, series),
                (largura, altura) => GraficosDoFluxo.Linhas(e.Competencias, series, largura, altura));
            CabecalhoDaEvolucao = series.Select(s => s.Nome).ToList();
            for (int i = 0; i < e.Competencias.Count; i++)
            {
                int k = i;
                // Each cell shows the series' value for that month in "N2", or "—" when the month
                // has no value.
                TabelaDaEvolucao.Add(new LinhaDaEvolucaoVM(
                    Graficos.MesCurto(e.Competencias[i]),
                    series.Select(s => s.Meses[k] is { } v ? v.ToString("N2", Br) : "—").ToList()));
            }
        }
        else
        {
            GraficoEvolucao.Esvaziar();
            CabecalhoDaEvolucao = Array.Empty<string>();
        }
        // An error comes first. Then there is no message when series exist or no data was loaded.
        // Otherwise the message depends on the mode: a hint to check categories in choose mode,
        // "no spending" when the filter leaves nothing, and a pointer to the choose mode when
        // nothing rose.
        EvolucaoAviso = _erroDaEvolucao
            ?? (TemSeries() ? ""
                : _evolucao is null ? ""
                : _escolher ? "Marque até 5 categorias na lista para ver a evolução delas."
                : todas.Count == 0 ? (marca is null ? "Não há gasto nos meses escolhidos."
                    : "Não há gasto nas categorias deste filtro nos meses escolhidos.")
                : "Nenhuma categoria subiu nos meses escolhidos: use «Escolher as categorias» para ver as que você quiser.");
        foreach (var p in new[] { nameof(SeriesDaEvolucao), nameof(TemEvolucao) }) OnPropertyChanged(p);
    }
}
