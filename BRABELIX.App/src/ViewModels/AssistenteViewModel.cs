/*
 * Runs a nine-step first-use wizard that asks one question at a time and opens the app's existing
 * screens inside the current step. Each time the step changes, IrPara saves the step, the skipped
 * steps and a ruler marker as preferences, and the constructor reads them back. Montar rereads a
 * snapshot of the database (AssistenteDeComeco.Retratar) and rebuilds the question, explanation,
 * bullet list and option buttons for the step. Options either move between steps (Continuar,
 * Pular, Voltar, IrPara) or host a screen in place (Hospedar). While the wizard is the active
 * screen, write signals trigger a reread, and on step 6 CriarAchados turns the marked suggestions
 * into monthly series and a twelve-month budget.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>Assistente dos primeiros passos: uma pergunta por vez, 9 passos, cada um leva à tela
/// real. Não duplica nada: ele abre as mesmas telas que já existem.</summary>
public sealed class AssistenteViewModel : ViewModelBase
{
    /// <summary>
    /// Steps are 1-based. Comeca and Importar both hold 1: Comeca is used as the lower bound and
    /// for the index offsets, and Importar names step 1 in the switches.
    /// </summary>
    private const int Comeca = 1;
    private const int Importar = 1;
    private const int Pessoas = 2;
    private const int Falam = 3;
    private const int Extratos = 4;
    private const int Categorizar = 5;
    private const int Achados = 6;
    private const int Investimentos = 7;
    private const int Open = 8;
    private const int Pronto = 9;

    /// <summary>
    /// Holds one entry per AssistenteDeComeco.Etapas item, added in the constructor in the same
    /// order, so index i is step i + 1 when Montar sets the states.
    /// </summary>
    public ObservableCollection<EtapaDoAssistenteVM> Etapas { get; } = [];
    public ObservableCollection<OpcaoDoPassoVM> Opcoes { get; } = [];
    public ObservableCollection<string> Lista { get; } = [];
    public ObservableCollection<EntradaDaContaVM> EntradasDasContas { get; } = [];
    public ObservableCollection<RecorrenteAchadoVM> Saidas { get; } = [];
    public ObservableCollection<RecorrenteAchadoVM> Entradas { get; } = [];
    public ObservableCollection<OrcamentoAchadoVM> Orcamentos { get; } = [];
    /// <summary>
    /// The bullet list only shows while no screen is hosted in the step.
    /// </summary>
    public bool TemLista => Lista.Count > 0 && SemTela;
    /// <summary>
    /// Per-account entries only exist on step 3, and they hide while a hosted screen covers the
    /// question.
    /// </summary>
    public bool TemEntradasDasContas => _passo == Falam && SemTela && EntradasDasContas.Count > 0;

    /// <summary>
    /// Rebuilds the step 3 account entries from the active, non-archived accounts of type corrente,
    /// poupanca or cartao. They are sorted by owner name and then account name, and the LEFT JOIN
    /// keeps accounts with no owner, whose person name is null. Each entry gets a callback that
    /// returns the write-block message, or null when writing is allowed. TemEntradasDasContas is
    /// raised on every call, also off step 3, so clearing the list reaches the view.
    /// </summary>
    private void MontarEntradasDasContas()
    {
        EntradasDasContas.Clear();
        if (_passo == Falam)
        {
            try
            {
                foreach (var (id, nome, pessoa) in _c.Query<(long, string, string?)>(
                             "SELECT c.id, c.nome, p.nome FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id " +
                             "WHERE c.ativa=1 AND c.arquivada_em IS NULL AND c.tipo IN ('corrente','poupanca','cartao') ORDER BY p.nome, c.nome"))
                    EntradasDasContas.Add(new EntradaDaContaVM(_c, id, nome, pessoa, _hojeIso,
                        () => Barrado(out var msg) ? msg : null));
            }
            catch (SqliteException) { /* base sem a tabela */ }
        }
        OnPropertyChanged(nameof(TemEntradasDasContas));
    }
    public bool EhAchados => _passo == Achados;
    /// <summary>
    /// The suggestion panels need step 6, no hosted screen and at least one non-empty suggestion
    /// list.
    /// </summary>
    public bool MostraAchados => EhAchados && SemTela && (TemSaidas || TemEntradas || TemOrcamentos);
    public bool TemSaidas => Saidas.Count > 0;
    public bool TemEntradas => Entradas.Count > 0;
    public bool TemOrcamentos => Orcamentos.Count > 0;

    private readonly System.IServiceProvider _sp;
    private readonly SqliteConnection _c;
    private readonly Navegador? _nav;
    private readonly string _hojeIso;
    private readonly PoliticaLicenca? _politica;
    private int _passo;
    /// <summary>
    /// Starts as RetratoDaBase.Vazio, and the first Reler replaces it. Every gate and summary reads
    /// its counts from this field.
    /// </summary>
    private RetratoDaBase _r = RetratoDaBase.Vazio;
    private ViewModelBase? _tela;
    /// <summary>
    /// Keeps the import screen created by Hospedar, so a later "tela.importar" request or
    /// VoltarAListaCommand shows the same grouped files again. IrPara clears it.
    /// </summary>
    private ImportarArquivoViewModel? _porta;
    private string? _resultado;
    /// <summary>
    /// Numbers of the steps left with Pular. Continuar on a step removes it again, and Montar shows
    /// the steps found here as "pulada".
    /// </summary>
    private readonly HashSet<int> _pulados = [];
    /// <summary>
    /// The route last hosted successfully. The wrapped Navegar callbacks compare it with the
    /// requested route to tell whether the hosting worked.
    /// </summary>
    private string _rotaDaTela = "";
    private string _tituloDaTela = "";

    public int Passo => _passo;
    /// <summary>
    /// Indexes with _passo - 1, so _passo must stay within 1..Total. IrPara keeps it there with
    /// Math.Clamp.
    /// </summary>
    private AssistenteDeComeco.Etapa Atual => AssistenteDeComeco.Etapas[_passo - 1];

    public string Cabecalho => $"Passo {_passo} de {AssistenteDeComeco.Total}";
    public string TituloDoPasso => Atual.Titulo;

    private string _pergunta = "";
    public string Pergunta { get => _pergunta; private set => SetProperty(ref _pergunta, value); }

    private string _explicacao = "";
    public string Explicacao { get => _explicacao; private set => SetProperty(ref _explicacao, value); }

    private string _resumo = "";
    /// <summary>
    /// TemResumo is raised only when the text actually changes.
    /// </summary>
    public string Resumo { get => _resumo; private set { if (SetProperty(ref _resumo, value)) OnPropertyChanged(nameof(TemResumo)); } }
    public bool TemResumo => Resumo.Length > 0;

    /// <summary>A tela do passo, aberta ali mesmo. Nula: o assistente está perguntando.</summary>
    public ViewModelBase? TelaDoPasso { get => _tela; private set { if (SetProperty(ref _tela, value)) { OnPropertyChanged(nameof(TemTela)); OnPropertyChanged(nameof(SemTela)); OnPropertyChanged(nameof(MostraAchados)); OnPropertyChanged(nameof(TemLista)); OnPropertyChanged(nameof(PodeVoltarALista)); OnPropertyChanged(nameof(TemEntradasDasContas)); if (value is null && _passo == Falam) MontarEntradasDasContas(); } } }
    public bool TemTela => TelaDoPasso is not null;
    /// <summary>
    /// True when an import screen is kept but a different screen, such as one opened from that
    /// import, is showing in its place.
    /// </summary>
    public bool PodeVoltarALista => _porta is not null && TelaDoPasso is not null && !ReferenceEquals(TelaDoPasso, _porta);
    public RelayCommand VoltarAListaCommand { get; }
    public bool SemTela => !TemTela;
    public bool EhOpcional => Atual.Opcional;
    public bool EhPronto => _passo == AssistenteDeComeco.Total;
    public bool PodeVoltar => _passo > Comeca;
    /// <summary>
    /// Hidden when an option already skips the step (a "pula" option, such as "Não tenho a
    /// declaração"). It is also hidden on step 4 when there is no account, which matches the guard
    /// in Pular.
    /// </summary>
    public bool PodePular => EhOpcional && !EhPronto && !Opcoes.Any(o => o.Pula) && !SemContaNosExtratos;

    /// <summary>Os extratos exigem uma conta para receber o lançamento: sem nenhuma, «Deixar para
    /// depois» não pode ser uma saída, senão o assistente parece que aceitou o passo sem ter
    /// aceito nada (e perde a informação mais útil: voltar às contas).</summary>
    private bool SemContaNosExtratos => _passo == Extratos && _r.Contas == 0;
    public bool MostraContinuar => !EhPronto;

    /// <summary>Sem um sim real, «Continuar» não avança: o assistente conduz, não vira a página só
    /// porque o passo foi aberto.</summary>
    public bool PodeContinuar => MotivoParaContinuar.Length == 0;

    /// <summary>Por que «Continuar» está desativado: o que liga o botão. Vazio quando o passo cumpriu.</summary>
    public string MotivoParaContinuar => _passo switch
    {
        Pessoas when _r.Pessoas == 0 => "Cadastre pelo menos você, o titular, para continuar.",
        Falam when _r.Contas == 0 => "Cadastre uma conta à mão, ou siga para os extratos: o arquivo cria a conta dele.",
        Extratos when _r.Contas == 0 => "Importe um extrato, que cria a conta dele, ou volte ao passo 3 e cadastre uma conta à mão.",
        Importar when !_r.DeclaracaoImportada => "Importe a declaração, ou responda «Não tenho a declaração».",
        _ => "",
    };

    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    public string TituloDaTela { get => _tituloDaTela; private set => SetProperty(ref _tituloDaTela, value); }

    public RelayCommand ContinuarCommand { get; }
    public RelayCommand VoltarCommand { get; }
    public RelayCommand PularCommand { get; }
    public RelayCommand VoltarAPerguntaCommand { get; }
    public RelayCommand SairCommand { get; }

    public AssistenteViewModel(System.IServiceProvider sp, SqliteConnection c, string hojeIso)
    {
        _sp = sp;
        _c = c;
        _hojeIso = hojeIso;
        // The navigator is optional. Without it, SairCommand does nothing, and the first write
        // signal unsubscribes the handlers, because AoEscrever treats a missing navigator as "not
        // the active screen".
        _nav = sp.GetService(typeof(Navegador)) as Navegador;
        foreach (var e in AssistenteDeComeco.Etapas) Etapas.Add(new EtapaDoAssistenteVM(e));

        /* Os passos pulados, gravados na régua em que foram marcados: relidos na régua de agora, para o
        passo que se desligar da régua nova sumir da cadeia dos pulados. */
        var etapasGravadas = new PreferenciaRepository(c).Obter("assistente.etapas");
        // Reads a comma-separated list of step numbers and ignores tokens that are not integers,
        // and a missing preference gives an empty list. Each number is mapped through
        // NaReguaDeAgora using the ruler marker saved with it.
        foreach (var t in (new PreferenciaRepository(c).Obter("assistente.pulados") ?? "")
                     .Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(t, out var p)) _pulados.Add(AssistenteDeComeco.NaReguaDeAgora(p, etapasGravadas));

        // The step must be set before Montar runs at the end, because Atual and the step switch
        // read it.
        _passo = AssistenteDeComeco.PassoGravado(c);
        _politica = sp.GetService(typeof(PoliticaLicenca)) as PoliticaLicenca;
        ContinuarCommand = new RelayCommand(Continuar);
        VoltarCommand = new RelayCommand(Voltar);
        PularCommand = new RelayCommand(Pular);
        // Closing the hosted screen brings back the step's own question and options.
        VoltarAPerguntaCommand = new RelayCommand(() => { /* volta para as opções do passo */ TelaDoPasso = null; });
        // Brings back the kept import screen with its route and title instead of creating a new
        // one. It does nothing when no import screen is kept.
        VoltarAListaCommand = new RelayCommand(() =>
        {
            if (_porta is null) return;
            _rotaDaTela = "tela.importar";
            TituloDaTela = RegistroTelas.Achar("tela.importar")?.Rotulo ?? "";
            TelaDoPasso = _porta; /* a porta única continua lá: volta o mesmo grupo de arquivos, sem recomeçar */
        });
        SairCommand = new RelayCommand(() => _nav?.Abrir("tela.cockpit"));

        /* Relê e remonta quando algo é cadastrado, em qualquer tela, inclusive daqui mesmo; e para
        de ouvir assim que muda de tela, para o cockpit não continuar remontando a cada gravação. */
        SinalDeEscrita.Escreveu += AoEscrever;
        if (_nav is not null) _nav.TelaMudou += AoTrocarDeTela;
        // Builds the first step after every command exists, because Montar can call Hospedar and
        // builds option buttons.
        Montar();
    }

    /// <summary>
    /// If the wizard is not the active screen, it unsubscribes instead of rereading. Otherwise it
    /// posts Reler to the Avalonia UI thread at Background priority rather than running it inline.
    /// </summary>
    private void AoEscrever()
    {
        if (_nav is null || !ReferenceEquals(_nav.TelaAtiva, this)) { Desinscrever(); return; }
        Avalonia.Threading.Dispatcher.UIThread.Post(Reler, Avalonia.Threading.DispatcherPriority.Background);
    }
    private void Desinscrever()
    {
        SinalDeEscrita.Escreveu -= AoEscrever;
        if (_nav is not null) _nav.TelaMudou -= AoTrocarDeTela;
    }
    private void AoTrocarDeTela() { if (_nav is not null && !ReferenceEquals(_nav.TelaAtiva, this)) Desinscrever(); }

    /// <summary>
    /// Rereads first, so the gate uses current counts rather than the counts from the last rebuild.
    /// When the gate fails, the reason goes to Resultado and the step stays. When it passes, the
    /// step is removed from the skipped set, so a step skipped earlier and now completed shows as
    /// "feita".
    /// </summary>
    private void Continuar()
    {
        Reler();
        if (!PodeContinuar) { Resultado = MotivoParaContinuar; return; }
        _pulados.Remove(_passo);
        IrPara(_passo + 1);
    }

    /// <summary>
    /// Ignores steps that are not optional and the final step.
    /// </summary>
    private void Pular()
    {
        if (!EhOpcional || EhPronto) return;
        // On step 4 with no account, it rereads once in case an account was created in the
        // meantime. If there is still none, it shows the reason instead of skipping.
        if (SemContaNosExtratos)
        {
            Reler();
            if (SemContaNosExtratos) { Resultado = MotivoParaContinuar; return; }
        }
        _pulados.Add(_passo);
        IrPara(_passo + 1);
    }

    /// <summary>
    /// Going back does not change the skipped set, so a skipped step keeps that mark until
    /// Continuar is used on it.
    /// </summary>
    private void Voltar()
    {
        if (_passo > Comeca) IrPara(_passo - 1);
    }

    /// <summary>
    /// For example, IrPara(10) on step 9 stays at 9, and IrPara(0) goes to 1. The kept import
    /// screen, the hosted screen and the result message are cleared before saving, so the new step
    /// starts from its question. The skipped set is saved sorted, for example "2,5". Gravar
    /// silently skips when writing is blocked, so the step still changes in memory.
    /// </summary>
    private void IrPara(int passo)
    {
        _passo = Math.Clamp(passo, Comeca, AssistenteDeComeco.Total);
        _porta = null;
        TelaDoPasso = null;
        Resultado = null;
        Gravar("assistente.passo", _passo.ToString());
        Gravar("assistente.pulados", string.Join(",", _pulados.OrderBy(x => x)));
        // Saves the ruler marker that the constructor passes to NaReguaDeAgora along with the
        // skipped steps.
        Gravar("assistente.etapas", "9-extratos");
        Montar();
    }

    /// <summary>
    /// Marks the wizard as finished before leaving. SairCommand leaves without this mark.
    /// </summary>
    private void Concluir(string rota)
    {
        Gravar("assistente.concluido", "1");
        _nav?.Abrir(rota);
    }

    /// <summary>Cria as séries mensais e o orçamento dos achados marcados, deste mês aos próximos 11.</summary>
    private void CriarAchados()
    {
        try { ExigirEscrita(); }
        catch (EscritaBloqueadaException ex) { Resultado = ex.Message; return; }

        var recorrencias = new RecorrenciaService(_c);
        var orcamentos = new OrcamentoService(_c);
        var series = 0;
        var categorias = 0;
        var marcados = Saidas.Concat(Entradas).Where(x => x.Marcado).ToList();
        foreach (var achado in marcados)
        {
            achado.TotalEscolhido(out var erro);
            if (erro is not null) { Resultado = erro; return; }
        }
        foreach (var achado in marcados)
        {
            recorrencias.CriarSerie("mensal", achado.A.ContaId, achado.A.Proxima, achado.A.ValorTipico, achado.TotalEscolhido(out _),
                achado.A.Descricao, achado.A.CategoriaId, _hojeIso, 1);
            series++;
        }

        // Needs _hojeIso in exactly yyyy-MM-dd, because ParseExact throws otherwise.
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var orcamento in Orcamentos.Where(x => x.Marcado).ToList())
        {
            // Covers i = 0..11: the current month is always set, and a later month is only set
            // when it has no budget for the category yet. AddMonths rolls into the next year, so a
            // start in month 11 covers months 11 and 12, then 1 to 10.
            for (var i = 0; i < 12; i++)
            {
                var mes = hoje.AddMonths(i);
                /* os meses seguintes que já têm orçamento ficam como estão */
                if (i > 0 && _c.ExecuteScalar<long>("SELECT count(*) FROM orcamento WHERE categoria_id=@id AND ano=@a AND mes=@m",
                        new { id = orcamento.O.CategoriaId, a = mes.Year, m = mes.Month }) > 0)
                    continue;
                // The six-month average is passed negated as the planned amount.
                orcamentos.DefinirOrcado(orcamento.O.CategoriaId, mes.Year, mes.Month, -orcamento.O.Media, null);
            }
            // Counts the category once, however many of its months were left untouched.
            categorias++;
        }

        // Rebuilds the step, then writes the summary, because Montar does not touch Resultado.
        Montar();
        Resultado = $"Criado: {Plural.De(series, "série mensal", "séries mensais")} (os compromissos a vencer já aparecem na Previsão) e o " +
                    $"orçamento de {Plural.De(categorias, "categoria", "categorias")}, deste mês aos próximos 11.";
    }

    /// <summary>
    /// When writing is blocked, the preference is dropped without a message, so navigation keeps
    /// working on a read-only base.
    /// </summary>
    private void Gravar(string chave, string valor)
    {
        try { ExigirEscrita(); }
        catch (EscritaBloqueadaException) { return; }
        new PreferenciaRepository(_c).Definir(chave, valor);
    }

    /// <summary>Abre a tela da rota dentro do passo, em vez de navegar para fora do assistente.</summary>
    private void Hospedar(string rota)
    {
        var destino = RegistroTelas.Achar(rota);
        if (destino?.Fabrica is not { } fabrica)
        {
            Resultado = "A tela «" + rota + "» não está registrada.";
            return;
        }
        if (rota == "tela.importar" && _porta is { TemGrupos: true } porta)
        {
            _rotaDaTela = rota;
            TituloDaTela = destino.Rotulo;
            TelaDoPasso = porta;
            return;
        }
        try
        {
            var tela = fabrica(new ContextoAbertura(_sp, null));
            tela.Guarda = Guarda;
            tela.EmAssistente = true;
            if (tela is ImportarArquivoViewModel importar)
            {
                importar.Navegar = NoPasso(importar.Navegar);
                _porta = importar;
            }
            if (tela is ImportDecViewModel dec)
                dec.Navegar = r =>
                {
                    Hospedar(r);
                    return _rotaDaTela == r ? null : Resultado ?? "A tela não abriu.";
                };
            if (tela is ImportOfxViewModel ofx)
            {
                ofx.Navegar = NoPasso(ofx.Navegar);
                ofx.AoTerminar = Continuar;
                if (_porta is not null) ofx.AoVoltarALista = () => VoltarAListaCommand.Execute(null);
            }
            _rotaDaTela = rota;
            TituloDaTela = destino.Rotulo;
            TelaDoPasso = tela;
        }
        catch (Exception ex)
        {
            // When the factory throws, the message is reported and the previous hosted screen
            // stays as it was.
            Resultado = destino.Rotulo + " não abriu: " + ex.Message;
        }
    }

    /// <summary>As rotas da porta única abrem dentro do passo; as outras seguem o caminho de antes.</summary>
    private Func<string, string?> NoPasso(Func<string, string?>? antes) => rota =>
    {
        if (!ReconhecedorDeArquivo.RotasDaPortaUnica.Contains(rota) && rota != "tela.importar")
            return antes?.Invoke(rota);
        Hospedar(rota);
        return _rotaDaTela == rota ? null : Resultado ?? "A importação não abriu.";
    };

    /// <summary>Relê o que já há na base e o resumo do passo: o número aparece na hora, onde a pessoa olha.</summary>
    private void Reler()
    {
        if (_c.State != System.Data.ConnectionState.Open) return; /* trocaram a base */
        var eraD = _r.DeclaracaoImportada;
        _r = AssistenteDeComeco.Retratar(_c);
        /* a declaração chegou ou saiu: o passo 1 muda de pergunta e de opções, remonta tudo */
        if (_passo == Importar && eraD != _r.DeclaracaoImportada && Etapas.Count > 0) { Montar(); return; }
        Resumo = ResumoDoPasso();
        // These gate properties are computed from _r, so they are raised after every reread even
        // when the step is not rebuilt.
        foreach (var p in new[] { nameof(PodeContinuar), nameof(MotivoParaContinuar), nameof(PodePular) }) OnPropertyChanged(p);
    }

    /// <summary>
    /// Formats the first 10 characters, the date part, for display. Null or shorter text gives a
    /// dash.
    /// </summary>
    private static string Dia(string? iso)
        => iso is { Length: >= 10 } ? DataDoDominio.ParaTela(iso[..10]) : "—";
    private static string Q(int n, string um, string varios) => Plural.De(n, um, varios);

    /// <summary>Cumprido: o que já está na base atende o passo, e o título vira concluído na
    /// régua e dentro do passo.</summary>
    private bool PassoCumprido() => _passo == Importar && _r.DeclaracaoImportada;

    /// <summary>
    /// Builds a summary only when the step has something to report. Steps 5 and 9 always have one,
    /// and every other case gives "", which hides the summary. The step 7 case can run the PGBL
    /// count query twice.
    /// </summary>
    private string ResumoDoPasso() => _passo switch
    {
        Importar when _r.DeclaracaoImportada =>
            $"A declaração já está na base. Ela trouxe: {Q(_r.Pessoas, "pessoa", "pessoas")}, " +
            $"{Q(_r.Contas, "conta", "contas")}, {Q(_r.Bens, "bem", "bens")}, " +
            $"{Q(_r.Aplicacoes, "aplicação", "aplicações")} e {Q(_r.Financiamentos, "financiamento", "financiamentos")}.",

        Pessoas when _r.Pessoas > 0 =>
            $"Na base: {Q(_r.Pessoas, "pessoa", "pessoas")}" +
            (_r.Dependentes > 0 ? $", das quais {Q(_r.Dependentes, "dependente", "dependentes")}." : "."),

        Falam when _r.Contas > 0 || _r.InstituicoesConectadas > 0 =>
            $"Na base: {Q(_r.Contas, "conta", "contas")}, {Q(_r.Aplicacoes, "aplicação", "aplicações")}, " +
            $"{Q(_r.Bens, "bem", "bens")} e {Q(_r.Financiamentos, "financiamento", "financiamentos")}. " +
            $"Conectadas pelo Open Finance: {Q(_r.InstituicoesConectadas, "instituição", "instituições")}.",

        Categorizar =>
            $"{Q(_r.Categorias, "categoria pronta", "categorias prontas")} na base.",

        Extratos when _r.Lancamentos > 0 =>
            $"Na base: {Q(_r.Lancamentos, "lançamento", "lançamentos")}, de {Dia(_r.PrimeiroLancamento)} a " +
            $"{Dia(_r.UltimoLancamento)}.",

        Investimentos when _r.Operacoes > 0 || PlanosPgbl() > 0 =>
            $"Na carteira: {Q(_r.Operacoes, "operação", "operações")} de {Q(_r.Ativos, "ativo", "ativos")}. " +
            $"Previdência PGBL: {Q(PlanosPgbl(), "plano", "planos")}.",

        Open when _r.InstituicoesConectadas > 0 =>
            $"Conectadas pelo Open Finance: {Q(_r.InstituicoesConectadas, "instituição", "instituições")}.",

        Pronto =>
            $"A base tem {Q(_r.Pessoas, "pessoa", "pessoas")}, {Q(_r.Contas, "conta", "contas")}, " +
            $"{Q(_r.Lancamentos, "lançamento", "lançamentos")} e {Q(_r.Operacoes, "operação", "operações")} na carteira" +
            (_r.DeclaracaoImportada ? ", e a declaração do ano passado." : "."),
        _ => "",
    };

    /// <summary>Lançamentos que chegaram, na caixa de entrada, sem categoria: o que o passo 5
    /// manda categorizar antes de mais nada, pelo diálogo da própria caixa.</summary>
    private int SemCategoriaNaCaixa()
    {
        // A missing review table counts as zero, so step 5 falls back to the "already categorized"
        // branch.
        try
        {
            return (int)_c.ExecuteScalar<long>("SELECT count(*) FROM a_revisar r JOIN lancamento l ON l.id = r.lancamento_id WHERE l.categoria_id IS NULL");
        }
        catch (SqliteException) { return 0; /* base sem a caixa */ }
    }

    /// <summary>Planos previdenciários PGBL ativos.</summary>
    private int PlanosPgbl()
    {
        try
        {
            return (int)_c.ExecuteScalar<long>("SELECT count(*) FROM aplicacao_financeira WHERE classe='previdencia' AND plano='pgbl' AND ativa=1");
        }
        catch (SqliteException) { return 0; /* base sem a tabela das aplicações */ }
    }

    /// <summary>
    /// Without a registered license policy, Open Finance is allowed. The reason text tells the
    /// trial phase apart from any other phase.
    /// </summary>
    private bool OpenFinancePermitido => _politica?.PodeConectarOf ?? true;
    private string PorQueSemOpenFinance => _politica?.Fase() == FaseLicenca.Teste
        ? "A avaliação não inclui o Open Finance. "
        : "A sua licença não inclui o Open Finance. ";

    /// <summary>
    /// The order matters. It rereads the snapshot, clears the options and list, rebuilds the
    /// account entries, builds the step, and then sets the ruler states and raises the computed
    /// properties. The suggestion collections are only refilled on step 6, and off that step
    /// MostraAchados keeps them hidden.
    /// </summary>
    private void Montar()
    {
        Reler();
        Opcoes.Clear();
        Lista.Clear();
        MontarEntradasDasContas();
        switch (_passo)
        {
            case Importar:
                if (_r.DeclaracaoImportada)
                {
                    Pergunta = "A declaração do ano passado já está aqui.";
                    Explicacao = "Os saldos e os custos de 31/12 que a Receita já conhece são o ponto de partida do ano. Siga para conferir quem declara.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-dec-outra", "Importar outra declaração", false, () => Hospedar("tela.import-dec"), false));
                }
                else
                {
                    Pergunta = "Você tem a declaração do IRPF do ano passado?";
                    Explicacao = "Com o arquivo .DEC que o programa da Receita grava, o BRABELIX já começa com as pessoas, as contas, os bens, as aplicações e os financiamentos de 31/12. Você confere e marca o que entra.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-dec-sim", "Sim, escolher o arquivo .DEC", true, () => Hospedar("tela.import-dec"), false));
                    // Marked "pula", so the generic skip button hides and only this answer skips
                    // the step.
                    Opcoes.Add(new OpcaoDoPassoVM("assist-dec-nao", "Não tenho a declaração", false, Pular, pula: true));
                }
                break;

            case Pessoas:
                if (_r.Pessoas > 0)
                {
                    Pergunta = "Confira quem declara.";
                    Explicacao = "O titular é quem declara; cônjuge e dependentes entram na mesma declaração ou na deles. Está certo? Siga. Falta alguém? Complete.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-pessoas-ok", "Está certo, continuar", true, Continuar, false));
                    Opcoes.Add(new OpcaoDoPassoVM("assist-pessoas-ver", "Completar ou corrigir", false, () => Hospedar("tela.pessoas"), false));
                }
                else
                {
                    Pergunta = "Comece por você.";
                    Explicacao = "Cadastre o titular, a pessoa que declara. Depois, o cônjuge e os dependentes, se houver.";
                    // With nobody registered, no options are offered, and the people screen opens
                    // directly in the step.
                    Hospedar("tela.pessoas");
                }
                break;

            case Falam: {
                Pergunta = _r.Contas > 0 ? "E as contas que não estão na declaração?" : "Cadastre as suas contas.";
                Explicacao = _r.Contas > 0
                    ? "As contas da declaração já estão aqui. Fora da declaração ficam as contas abertas depois de 31/12, as do exterior, o dinheiro em espécie e as contas das empresas. Os caminhos:"
                    : "Conta corrente, poupança, cartão, dinheiro em espécie, conta no exterior e contas das empresas: traga as que você usa. Os caminhos:";
                Lista.Add("Importar os extratos, no próximo passo, «4 · Extratos» (ou a qualquer momento em Arquivo › Importar arquivo…): PDF, CSV, OFX, a planilha do BTG e as notas de corretagem. O arquivo de uma conta que ainda não está aqui cria a conta dele, e os da Avenue e do BTG EUA também.");
                Lista.Add("Criar à mão, em Cadastros › Contas, com o saldo do último extrato.");
                Lista.Add("Conectar pelo Open Finance fica para o passo 8, depois de tudo pronto: lá você escolhe quais contas ligar.");
                // This is the default choice only when there are no accounts yet.
                Opcoes.Add(new OpcaoDoPassoVM("assist-contas-mao", "Criar uma conta à mão", _r.Contas == 0, () => Hospedar("tela.contas"), false));
                if (_r.Contas > 0)
                    Opcoes.Add(new OpcaoDoPassoVM("assist-contas-ok", "As contas estão aqui, continuar", true, Continuar, false));
                else
                    Opcoes.Add(new OpcaoDoPassoVM("assist-contas-extratos", "As contas vêm nos extratos: ir ao passo 4", false, () => IrPara(Extratos), false));

                if (_r.Contas > 0)
                    Lista.Add("Para cada conta abaixo, diga como os lançamentos chegam: pelo Open Finance (e desde quando), por arquivo ou à mão.");
                break;
            }

            case Categorizar: {
                // Lines waiting in the review box without a category decide between the
                // "categorize now" question and the "review if you want" question.
                var semCategoria = SemCategoriaNaCaixa();
                if (semCategoria > 0)
                {
                    Pergunta = Q(semCategoria, "lançamento chegou", "lançamentos chegaram") + " sem categoria.";
                    Explicacao = "Em «Para revisar», as linhas de mesma descrição vêm juntas: você escolhe a categoria uma vez e ela vale para todas, e a descrição vira regra para as próximas importações. O resto já veio classificado; se algo veio na categoria errada, você corrige no extrato.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-cat-revisar", semCategoria == 1 ? "Categorizar o lançamento sem categoria" : $"Categorizar os {semCategoria} sem categoria", true, () => Hospedar("tela.a-revisar"), false));
                    Opcoes.Add(new OpcaoDoPassoVM("assist-cat-ver", "Ver e ajustar as categorias", false, () => Hospedar("tela.categorias"), false));
                    Opcoes.Add(new OpcaoDoPassoVM("assist-cat-ok", "Categorizar depois", false, Pular, pula: true));
                }
                else
                {
                    Pergunta = "As categorias já vêm prontas. Quer revisar?";
                    Explicacao = "Os lançamentos que chegaram já vieram classificados. Se algo veio na categoria errada, você corrige no extrato; aqui, você confere a lista, renomeia ou cria as suas.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-cat-ok", "Usar como vêm", true, Continuar, false));
                    Opcoes.Add(new OpcaoDoPassoVM("assist-cat-ver", "Ver e ajustar as categorias", false, () => Hospedar("tela.categorias"), false));
                }
                break;
            }

            case Extratos: {
                Lista.Add("Pode importar os extratos agora, mesmo das contas que você vai conectar no último passo: quando o Open Finance chegar, as linhas que já estão na conta são reconhecidas e não entram de novo.");
                Lista.Add("O que o Open Finance não traz (Avenue, BTG EUA, notas de corretagem) entra no passo 7 ou a qualquer momento.");
                Lista.Add("Dois arquivos do mesmo período da mesma conta também não se repetem: o BRABELIX compara cada arquivo com as linhas que já estão na conta.");
                if (_r.Lancamentos > 0)
                {
                    Pergunta = "Os lançamentos chegaram.";
                    Explicacao = "Confira no extrato de cada conta quando quiser. O BRABELIX lê o OFX e o CSV de qualquer instituição, os PDFs do Itaú, do Nubank e do BTG Pactual, as faturas do cartão, os arquivos da Avenue e do BTG EUA, a planilha do BTG e as notas de corretagem.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-lanc-ok", "Continuar", true, Continuar, false));
                    Opcoes.Add(new OpcaoDoPassoVM("assist-lanc-arquivo", "Importar arquivos", false, () => Hospedar("tela.importar"), false));
                }
                else
                {
                    Pergunta = "Ainda não há lançamentos.";
                    Explicacao = "O BRABELIX lê o OFX e o CSV de qualquer instituição, os PDFs do Itaú, do Nubank e do BTG Pactual, as faturas do cartão, os arquivos da Avenue e do BTG EUA, a planilha do BTG e as notas de corretagem. Ou lance à mão depois, no extrato da conta.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-lanc-arquivo", "Importar arquivos", true, () => Hospedar("tela.importar"), false));
                    // Skipping is only offered when an account exists. Otherwise the way out goes
                    // back to step 3, which matches the block in Pular.
                    if (_r.Contas > 0) Opcoes.Add(new OpcaoDoPassoVM("assist-lanc-depois", "Deixar para depois", false, Pular, pula: true));
                    else Opcoes.Add(new OpcaoDoPassoVM("assist-lanc-contas", "Voltar ao passo 3, das contas", false, () => IrPara(Falam), false));
                }
                break;
            }

            case Achados: {
                // Clears before querying, so each visit shows fresh suggestions.
                Saidas.Clear();
                Entradas.Clear();
                Orcamentos.Clear();
                var s = new SugestoesDosDozeMeses(_c);
                foreach (var r in s.Recorrentes(_hojeIso))
                    (r.Entrada ? Entradas : Saidas).Add(new RecorrenteAchadoVM(r));
                foreach (var o in s.Orcamento(_hojeIso, 6))
                    Orcamentos.Add(new OrcamentoAchadoVM(o));

                // With no suggestions, no options are added, and only the generic navigation
                // buttons remain.
                if (Saidas.Count + Entradas.Count + Orcamentos.Count == 0)
                {
                    Pergunta = "Ainda não há histórico para propor.";
                    Explicacao = "Com alguns meses de lançamentos (o Open Finance traz 12), o BRABELIX acha sozinho as contas fixas, as receitas que se repetem e o orçamento pela média. Volte aqui pelo menu Ajuda › Primeiros passos quando eles chegarem.";
                }
                else
                {
                    Pergunta = "Isto é o que os seus lançamentos mostram. Confirme o que vale.";
                    Explicacao = "O que se repete todo mês vira conta fixa ou receita recorrente: o BRABELIX passa a mostrar o que está a vencer e liga o lançamento quando ele chega. O orçamento sai da média dos últimos 6 meses. Desmarque o que não for.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-achados-criar", "Criar o que está marcado", true, CriarAchados, false));
                    Opcoes.Add(new OpcaoDoPassoVM("assist-achados-agora-nao", "Agora não", false, Pular, pula: true));
                }
                // The collections were replaced outside the property setters, so their visibility
                // flags are raised here.
                foreach (var p in new[] { nameof(TemSaidas), nameof(TemEntradas), nameof(TemOrcamentos) }) OnPropertyChanged(p);
                break;
            }

            case Investimentos: {
                Pergunta = "Bolsa, exterior e previdência: o que o Open Finance não traz.";
                Explicacao = "Cada um tem o seu caminho:";
                Lista.Add("Ações e fundos imobiliários: a nota de corretagem (PDF) traz as compras e as vendas, e a carteira nasce com posição.");
                Lista.Add("Corretora no exterior: os extratos e as notas da Avenue e do BTG EUA, em Arquivo › Importar arquivo…, também a pasta inteira.");
                Lista.Add("Previdência PGBL: o saldo do PGBL não vai para Bens e Direitos, a declaração mostra só o que você pagou no ano, em Pagamentos efetuados. Por isso o plano não veio com ela: cadastre cada um com o saldo do extrato na data de corte.");

                /* proventos que vêm pelo Open Finance: o botão só aparece quando já chegaram */
                var proventosOf = ProventosDoOfViewModel.Contar(_c);
                // The received-dividends button appears only when the Open Finance count is above
                // zero.
                if (proventosOf > 0)
                    Opcoes.Add(new OpcaoDoPassoVM("assist-bolsa-proventos", $"Conferir os proventos que chegaram ({proventosOf})", false, () => Hospedar("tela.proventos-do-of"), false));

                Opcoes.Add(new OpcaoDoPassoVM("assist-bolsa-nota", "Importar a nota de corretagem", true, () => Hospedar("tela.import-nota"), false));
                Opcoes.Add(new OpcaoDoPassoVM("assist-bolsa-exterior", "Importar os arquivos do exterior", false, () => Hospedar("tela.importar"), false));
                // The label changes once at least one active PGBL plan exists.
                Opcoes.Add(new OpcaoDoPassoVM("assist-prev-cadastrar", PlanosPgbl() > 0 ? "Criar outro plano PGBL" : "Criar um plano PGBL", false, () => Hospedar("tela.previdencia"), false));
                Opcoes.Add(new OpcaoDoPassoVM("assist-bolsa-nao", "Não tenho nenhum destes", false, Pular, pula: true));
                break;
            }

            case Open: {
                var permitido = OpenFinancePermitido;
                /* contas da declaração que ainda não estão ligadas a uma conta do Open Finance */
                var daDeclaracao = OpenFinanceViewModel.ContasDaDeclaracaoSemLigacao(_c);
                Pergunta = "Por último, conecte as suas instituições pelo Open Finance.";
                // Without permission, the only option skips the step, and the explanation points
                // to the accounts screen.
                if (!permitido)
                {
                    Explicacao = PorQueSemOpenFinance +
                        "Você conecta depois, em Cadastros › Contas, no botão «Conectar ao Open Finance» de cada instituição, e liga as contas ali mesmo.";
                    Opcoes.Add(new OpcaoDoPassoVM("assist-of-depois", "Continuar sem o Open Finance", true, Pular, pula: true));
                }
                else
                {
                    Explicacao = "Conectada, a conta traz o movimento desde o corte da implantação (o dia seguinte ao 31/12 da última declaração importada; sem declaração, 1º de janeiro do ano) e as novidades sozinha. As linhas que já estão na conta, dos arquivos, são reconhecidas e não entram de novo.";
                    if (_r.InstituicoesConectadas == 0)
                    {
                        // The hint about linking declaration accounts appears only when such
                        // accounts exist.
                        if (daDeclaracao.Count > 0)
                            Lista.Add("Ainda não há instituição conectada pelo Open Finance. Conecte uma e volte aqui para ligar as contas da declaração, escolhendo quais.");
                        Opcoes.Add(new OpcaoDoPassoVM("assist-contas-of", "Conectar uma instituição", true, () => Hospedar("tela.open-finance"), false));
                    }
                    else
                    {
                        if (daDeclaracao.Count > 0)
                            Opcoes.Add(new OpcaoDoPassoVM("assist-contas-ligar",
                                daDeclaracao.Count == 1 ? "Ligar ao Open Finance a conta da declaração" : $"Ligar ao Open Finance as {daDeclaracao.Count} contas da declaração, uma de cada vez",
                                true, () =>
                                {
                                    // Sets the shared link request, accessed through the type,
                                    // right before hosting, so the Open Finance screen receives
                                    // exactly these accounts.
                                    OpenFinanceViewModel.PedidoDeLigacao.Clear();
                                    OpenFinanceViewModel.PedidoDeLigacao.AddRange(daDeclaracao);
                                    Hospedar("tela.open-finance");
                                }, false));
                        // This becomes the default choice when there are no declaration accounts
                        // left to link.
                        Opcoes.Add(new OpcaoDoPassoVM("assist-contas-of", "Conectar outra instituição", daDeclaracao.Count == 0, () => Hospedar("tela.open-finance"), false));
                    }

                    Opcoes.Add(new OpcaoDoPassoVM("assist-of-depois", "Agora não", false, Pular, pula: true));
                }
                break;
            }

            case Pronto:
                Pergunta = "Pronto: a sua base está de pé.";
                Explicacao = "Antes de confiar nos relatórios, confira a abertura em Relatórios › Relatórios, no link «Conferir a implantação». As cotações se atualizam ao abrir (Exibir › Atualizar tudo), o Espelho do IRPF mostra as fichas para transcrever no programa da Receita, e você volta a este assistente pelo menu Ajuda › Primeiros passos.";
                // Each final option marks the wizard as finished and then leaves it through the
                // navigator.
                Opcoes.Add(new OpcaoDoPassoVM("assist-fim-inicio", "Ir para o Início", true, () => Concluir("tela.cockpit"), false));
                Opcoes.Add(new OpcaoDoPassoVM("assist-fim-espelho", "Ver o Espelho do IRPF", false, () => Concluir("tela.espelho-dirpf"), false));
                Opcoes.Add(new OpcaoDoPassoVM("assist-fim-implantacao", "Conferir a implantação", false, () => Concluir("tela.implantacao"), false));
                break;
        }

        for (var i = 0; i < Etapas.Count; i++)
        {
            var n = i + Comeca;
            // For example, on step 5 with {2} skipped, step 1 is "feita", step 2 "pulada", steps 3
            // and 4 "feita", step 5 "atual" and steps 6 to 9 "adiante".
            Etapas[i].Estado = n == _passo ? "atual" : n < _passo ? (_pulados.Contains(n) ? "pulada" : "feita") : "adiante";
            Etapas[i].Cumprida = n == _passo && PassoCumprido();
        }
        // These are computed from _passo or the option list, so they are raised on every rebuild.
        foreach (var p in new[] { nameof(EhAchados), nameof(MostraAchados), nameof(Passo), nameof(Cabecalho), nameof(TituloDoPasso), nameof(EhOpcional), nameof(EhPronto), nameof(PodeVoltar), nameof(PodePular), nameof(MostraContinuar), nameof(PodeContinuar), nameof(MotivoParaContinuar), nameof(TemLista) }) OnPropertyChanged(p);
    }
}
