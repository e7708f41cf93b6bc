using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Saldo do BRABELIX × saldo do extrato, para uma conta em uma data.
///
/// O FLUXO QUE SE PEDIU: ABRIR o extrato da instituição e CONFERIR:
///   — ele mostra o SALDO na data e TODOS os lançamentos do período, da data
///     de referência para hoje;
///   — você MARCA as linhas que encontrar;
///   — a diferença cai a cada marcada e fica em ZERO quando o extrato está
///     todo coberto;
///   — lançamento em aberto que o extrato NÃO mostra é ACERTO LANÇADO — nunca
///     apagado.
/// </summary>
public sealed partial class ReconciliacaoViewModel : ViewModelBase
{
    private readonly ReconciliacaoService _svc;
    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;
    private string? _avisoNavegacao;
    private RelayCommand<string>? _cmdIr;
    private Conta? _conta;

    /// <summary>
    /// Leva o usuário à tela que resolve o que aqui só pode ser comunicado
    /// (devolve o aviso, ou null). Sem ele — shims de teste/CLI — não há pontos.
    /// </summary>
    public Func<string, string?>? Navegar { get; init; }

    public bool PodeNavegar => Navegar is not null;
    public string? AvisoNavegacao { get => _avisoNavegacao; private set => SetProperty(ref _avisoNavegacao, value); }

    public RelayCommand<string> IrCommand => _cmdIr ??= new RelayCommand<string>(rota =>
    {
        // The result of Navegar is shown as a notice. A null result clears any earlier notice.
        if (rota is not null && Navegar is not null) AvisoNavegacao = Navegar(rota);
    });

    public ObservableCollection<Conta> Contas { get; } = new();

    public ObservableCollection<LinhaAberta> Abertas { get; } = new();
    private string _saldoExtrato = "";

    /// <summary>
    /// <paramref name="hojeIso"/> existe para teste: conferência é o caso onde
    /// "hoje" importa (o extrato vai até hoje e nenhuma data pode ser futura).
    /// <paramref name="contaId"/>, quando informado, é a conta a abrir — sem
    /// ele, a primeira.
    /// </summary>
    public ReconciliacaoViewModel(SqliteConnection conn, string? hojeIso = null, long? contaId = null)
    {
        _conn = conn;
        // Every "today" in this screen comes from hojeIso when it is given, so tests see the same
        // date in the future-date check, the service and the editors.
        _hojeIso = hojeIso ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _svc = new ReconciliacaoService(conn);
        _ate = DataDoDominio.ParaTela(hojeIso ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        foreach (var c in new ContaRepository(conn).Listar()) Contas.Add(c);
        // If contaId is unknown or null, the first listed account is opened. The result is null
        // when there are no accounts.
        _conta = Contas.FirstOrDefault(c => c.Id == contaId) ?? Contas.FirstOrDefault();

        ConferirCommand = new RelayCommand(Conferir);
        MarcarCommand = new RelayCommand(Marcar);

        Tronco = new TroncoDoExtratoVM("conferir")
        {
            AoAlternarConciliado = id => Alternar(id),
            AoEditar = id => { if (ContaEscolhida is { } c) _editores.EditarPelaTela(c.Id, id); },
            AoExcluir = id => { if (ContaEscolhida is { } c) _editores.ExcluirPelaTela(c.Id, id); },
            AoComecarInclusao = () => { if (ContaEscolhida is { } c) _editores.IncluirPelaTela(c.Id); },
        };

        // O MESMO fluxo da TelaConta: a conferência é recarregada
        // quando um detalhe termina.
        _editores = new EditoresPorConta(
            conn,
            hojeIso ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Tronco,
            aoRecarregar: () => { if (TemConferencia) Conferir(); },
            guarda: () => Guarda);

        // PodeEscreverAgora is raised by the base class, and the buttons that depend on writing
        // permission have to re-evaluate along with it.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeConcluir));
                OnPropertyChanged(nameof(PodeAcertar));
                OnPropertyChanged(nameof(MotivoDoAcertar));
            }
        };
    }

    /// <summary>O tronco do extrato, com o botão por linha no lugar fácil.</summary>
    public TroncoDoExtratoVM Tronco { get; }

    /// <summary>O tronco conta os detalhes abertos na guarda.</summary>
    protected override IEnumerable<ViewModelBase> FilhosDaGuarda => new ViewModelBase[] { Tronco };

    private readonly EditoresPorConta _editores;

    /// <summary>
    /// Reconstrói o tronco a partir das linhas abertas.
    /// </summary>
    private void RecarregarTronco()
    {
        // Negative values go to the debit column as absolute amounts and zero or positive values
        // go to the credit column, so each row fills exactly one of the two.
        Tronco.Recarregar(Abertas.Select(a => new LinhaDoTronco(
            Id: a.Id,
            DataFmt: a.DataFmt,
            Situacao: "",
            Operacao: "",
            Descricao: a.DescricaoFmt,
            Observacao: "",
            Categoria: a.L.Categoria ?? "",
            Tags: "",
            TemAnexo: false,
            Saidas: a.L.Valor < 0 ? Math.Abs(a.L.Valor).ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) : "",
            Conciliado: a.Vista,
            Entrada: a.L.Valor >= 0 ? a.L.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) : "",
            Saldo: "",
            PodeExcluir: true,
            OrdemIso: a.L.Data)));
    }

    public RelayCommand ConferirCommand { get; }

    /// <summary>
    /// "Marcar como vistos no extrato": grava como conciliada cada linha
    /// marcada e confere DE VOLTA — a diferença desenhada antes da escrita era
    /// a promessa, e a leitura depois é a prova.
    /// </summary>
    public RelayCommand MarcarCommand { get; }

    public Conta? ContaEscolhida
    {
        get => _conta;
        set
        {
            if (SetProperty(ref _conta, value))
            {
                OnPropertyChanged(nameof(RotuloSaldoExtrato));
                OnPropertyChanged(nameof(SaldoDaInstituicaoTxt));
                OnPropertyChanged(nameof(TemSaldoDaInstituicao));
            }
        }
    }

    /// <summary>
    /// O saldo que a INSTITUIÇÃO informou para ESTA conta, quando
    /// sincronizado. Não inventa nada: a conta conectada pelo
    /// Pluggy informa o saldo na API dela, e ele chega com data.
    /// </summary>
    private SaldoInformadoPelaInstituicao? SaldoDaInstituicao =>
        ContaEscolhida is null ? null :
            new SaldoDaInstituicao(_conn).Obter(ContaEscolhida.Id);

    public bool TemSaldoDaInstituicao => SaldoDaInstituicao is not null;

    /// <summary>
    /// O saldo informado, na linguagem da tela: quanto, quando e com
    /// que fonte — o valor sai na moeda da conta aberta.
    /// </summary>
    public string SaldoDaInstituicaoTxt
    {
        get
        {
            var s = SaldoDaInstituicao;
            if (s is null) return "";
            var fonte = s.Fonte;
            var fonteTxt = fonte is { Length: > 0 } ? $" ({fonte})" : "";
            // Only the first 10 characters of InformadoEm are used as the ISO date, which requires
            // the stored value to begin with yyyy-MM-dd.
            return $"A instituição informou {Fmt(s.Valor)} em {DataDoDominio.ParaTela(s.InformadoEm[..10])}{fonteTxt}.";
        }
    }

    public RelayCommand UsarSaldoDaInstituicaoCommand => _cmdUsarSaldoDaInstituicao ??=
        new RelayCommand(() =>
        {
            var s = SaldoDaInstituicao;
            if (s is null) return;
            SaldoExtrato = s.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
            // The date is taken together with the balance, so the comparison runs at the moment
            // the institution reported that balance.
            Ate = DataDoDominio.ParaTela(s.InformadoEm[..10]);
            Conferir();
        });

    private string? _ate;

    public string? Ate { get => _ate; set => SetProperty(ref _ate, value); }
    public string SaldoExtrato { get => _saldoExtrato; set => SetProperty(ref _saldoExtrato, value); }
    private string? _resultado;
    private Conferencia? _c;
    private decimal? _conferido;
    private RelayCommand? _cmdConcluir;
    private RelayCommand? _cmdAcertar;
    private RelayCommand? _cmdUsarSaldoDaInstituicao;

    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// <summary>
    /// Dinheiro na MOEDA da conta aberta.
    ///
    /// Esta tela já MOSTRAVA a moeda ("Saldo do extrato, em USD"), mas o
    /// SaldoDoAppFmt, a Diferença, as linhas da conferência e as dos problemas
    /// de dados saíam todos em R$: cada número afirmado sozinho em uma
    /// tela que não prova somas.
    /// </summary>
    private string Fmt(decimal v) => DinheiroDaConta.NaMoeda(v, ContaEscolhida?.Moeda);

    public string RotuloSaldoExtrato => $"Saldo do extrato, em {ContaEscolhida?.Moeda ?? "BRL"}";
    public string SaldoDoAppFmt => _c is null ? "—" : Fmt(_c.SaldoDoApp);
    public string DiferencaFmt => _c?.Diferenca is { } d ? Fmt(d) : "—";

    public string ConferidoFmt => _conferido is { } v ? Fmt(v) : "—";
    public string FaltaConferirFmt => Falta is { } v ? Fmt(v) : "—";
    public bool TemFaltaConferir => Falta is { } f && Math.Abs(f) >= 0.005m;
    private decimal? Falta
    {
        // Falta = informed balance − checked balance. For example, a statement of 1.000,00 with
        // 940,00 checked leaves 60,00 still to tick. It is null until both values exist.
        get { if (_conferido is not { } v || _c?.SaldoInformado is not { } s) return null; return s - v; }
    }
    public string SaldoDoExtratoFmt => _c?.SaldoInformado is { } v ? Fmt(v) : "—";

    /// <summary>
    /// A diferença zerada É a conferência terminada: nenhum lançamento do
    /// extrato ficou de fora. R$ 0,005 de tolerância de arredondamento — não
    /// de gosto.
    /// </summary>
    private bool DiferencaZerada => Falta is { } d && Math.Abs(d) < 0.005m;

    // O botão não sai de cena quando fica impedido: some do lugar e deixa
    // um buraco visível no rodapé. Habilitado-e-desenhado, como o
    // Conferir/Marcar aqui (src/BRABELIX.App/AGENTS.md, «um comando».)
    public bool PodeConcluir => PodeEscreverAgora && DiferencaZerada;

    /// <summary>Sem só o porquê: o usuário vê a FALTA — quanto ele
    /// ainda precisa marcar para a diferença chegar a zero.</summary>
    public string RotuloDoConcluir =>
        DiferencaZerada || Falta is not { } d
            ? "Concluir a conferência"
            : "Concluir a conferência: falta " + Fmt(d);

    public RelayCommand ConcluirCommand => _cmdConcluir ??= new RelayCommand(Concluir);

    private void Concluir()
    {
        if (!DiferencaZerada)
        {
            Resultado = $"Ainda falta conferir {FaltaConferirFmt}: marque as linhas que "
                + "você encontrou no extrato até a diferença chegar a zero.";
            return;
        }

        // When lines are ticked, concluding means writing them, and Marcar already records the
        // last check. Only when nothing is ticked does this branch record a check that was closed
        // by the existing reconciled entries alone.
        if (Abertas.Any(a => a.Vista)) Marcar(); else
        {
            try
            {
                ExigirEscrita(); // o botão andou para cá
                if (_c is not null && _c.SaldoInformado is not null)
                    new PreferenciaRepository(_conn).Definir(ChaveDaUltima,
                        _c.Ate + "|" + _c.SaldoInformado.Value.ToString(CultureInfo.InvariantCulture));
                OnPropertyChanged(nameof(UltimaConferenciaTxt));
                Resultado = "Conferência concluída: o que já estava conciliado coincide com o saldo do extrato. "
                            + "Isto NÃO quer dizer que está tudo certo — quer dizer que o total confere.";
            }
            catch (Exception e) { Resultado = e.Message.Split(" (Parameter", StringSplitOptions.None)[0]; }
            return;
        }
        // The suffix is added only when Marcar reported success. A message containing "FALHOU"
        // means the re-read failed, and the conclusion is then not claimed.
        if (Resultado is { } r && r.Contains("como vistas no extrato") && !r.Contains("FALHOU"))
            Resultado = r + " Conferência concluída.";
    }

    private decimal? DiferencaParaAcertar
        => _c?.Diferenca is { } d && Math.Abs(d) >= 0.005m ? d : null;

    public string RotuloDoAcertar =>
        DiferencaParaAcertar is not { } d || _c is null ? "Registrar a diferença como acerto"
        : "Registrar a diferença como acerto: " + Fmt(d) + " em " + DataDoDominio.ParaTela(_c.Ate);

    /// <summary>
    /// O acerto NOMEIA o motivo de não estar liberado.
    /// </summary>
    public string MotivoDoAcertar
    {
        get
        {
            if (PodeEscreverAgora)
            {
                if (_c?.SaldoInformado is null)
                    return "Para lançar um acerto, informe o saldo do extrato e confira.";
                if (DiferencaParaAcertar is null)
                    return "A diferença entre os dois saldos está em zero: não há acerto a lançar.";
                return "";
            }
            return MotivoDaEscrita;
        }
    }

    /// <summary>O acerto está liberado: há escrita, saldo informado e diferença a lançar.</summary>
    public bool PodeAcertar => MotivoDoAcertar.Length == 0;

    public RelayCommand AcertarCommand => _cmdAcertar ??= new RelayCommand(Acertar);

    private void Acertar()
    {
        // Além da guarda da tela, blindagem contra COMANDO DE FUNDO: a mudança
        // de data apaga a diferença (dispara AtualizarPreVer), mas o handler
        // herdado ainda pode chegar depois.
        if (ContaEscolhida is not { } conta || _c?.SaldoInformado is not { } informado
            || DiferencaParaAcertar is null)
        { Resultado = MotivoDoAcertar; return; }

        try
        {
            ExigirEscrita(); // o botão andou para cá
            var depois = new ConciliacaoDoOpenFinance(_conn).AcertarComAprovacao(
                conta.Id, informado, _c.Ate, LeituraDoSaldoDoCartao.NaoInformada);
            // The screen is reloaded after the adjustment so that Diferença reflects the newly
            // recorded entry. An empty string from the service means nothing was posted.
            Conferir();
            Resultado = depois.Length > 0
                ? depois
                : "Os dois saldos já coincidem: nenhum acerto foi lançado.";
        }
        catch (Exception e) { Resultado = MensagemDeErroDaBase.Para(e, "gravação"); }
    }

    // ---------------------------------------------------------------------
    // O estado da tela da conta sai com ela: antes, as marcações e a
    // confirmação da conferência ficavam no ambiente em nomes por tela
    // ("conferencia.vistas"). Trocar de conta e voltar para a mesma trazia as
    // marcações da outra — decisão sobre dinheiro na chave errada.
    // ---------------------------------------------------------------------
    private string ChaveDasMarcas => $"rec.vistas.{ContaEscolhida?.Id}";
    private string ChaveDaUltima => $"rec.ultima.{ContaEscolhida?.Id}";

    private void AoMudarMarca()
    {
        RecalcularConferido();
        GuardarMarcas();
    }

    /// <summary>O saldo do BRABELIX SE o extrato estiver certo — soma-se o que
    /// foi marcado ao que já estava conciliado.</summary>
    private void RecalcularConferido()
    {
        // The checked balance comes from the service, so it is computed from stored data plus the
        // ticked ids, not summed from the rows shown on screen.
        _conferido = _c is null || ContaEscolhida is null
            ? null
            : _svc.SaldoConferido(ContaEscolhida.Id, _c.Ate,
                Abertas.Where(a => a.Vista).Select(a => a.Id).ToList(), _hojeIso);
        foreach (var p in new[] { nameof(ConferidoFmt), nameof(FaltaConferirFmt), nameof(TemFaltaConferir),
                                  nameof(SaldoDoExtratoFmt), nameof(PodeConcluir), nameof(RotuloDoConcluir) })
            OnPropertyChanged(p);
    }

    private void GuardarMarcas()
    {
        // Conta desconhecida ou escrita barrada = NÃO gravar.
        if (ContaEscolhida is null || Barrado(out _)) return;
        try
        {
            new PreferenciaRepository(_conn).Definir(ChaveDasMarcas,
                string.Join(',', Abertas.Where(a => a.Vista).Select(a => a.Id)));
        }
        catch (SqliteException) { }
    }

    private void TrazerMarcasGuardadas()
    {
        if (ContaEscolhida is null) return;
        string? guardadas = null;
        try { guardadas = new PreferenciaRepository(_conn).Obter(ChaveDasMarcas); }
        catch (SqliteException) { }
        var ids = (guardadas ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var n) ? n : 0L).ToHashSet();
        // Marks are only ever added here; entries no longer open simply do not match any saved id.
        foreach (var a in Abertas) if (ids.Contains(a.Id)) a.Vista = true;
    }

    public string UltimaConferenciaTxt
    {
        get
        {
            if (ContaEscolhida is null) return "";
            string? guardada = null;
            try { guardada = new PreferenciaRepository(_conn).Obter(ChaveDaUltima); }
            catch (SqliteException) { }
            if (guardada is null) return "Esta conta ainda não tem conferência fechada.";
            // The stored format is "isoDate|balance", with the balance in invariant culture, as
            // written by Concluir and Marcar. Any other shape is treated as if no check had been
            // closed yet.
            var p = guardada.Split('|');
            if (p.Length != 2 || !decimal.TryParse(p[1], NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var saldo))
                return "Esta conta ainda não tem conferência fechada.";
            return $"Última conferência fechada: até {DataDoDominio.ParaTela(p[0])}, com o saldo de {Fmt(saldo)}.";
        }
    }

    /// <summary>O leigo tem de VER o que acabou de acontecer — incluindo o que
    /// NÃO ligou. Acento já neste texto.</summary>
    public string OQueFoiConferido
    {
        get
        {
            if (_c is null) return "";
            // Tudo o que estava conciliado ATÉ a data: o que você acaba de
            // marcar aparece nos dois lados.
            var txt = $"Foram conferidos {Plural.De(_c.TotalNoPeriodo, "lançamento", "lançamentos")} até " +
                      $"{DataDoDominio.ParaTela(_c.Ate)}: {Plural.De(_c.Conciliados, "já marcado como visto", "já marcados como vistos")} no " +
                      $"extrato e {_c.NaoConciliados} ainda em aberto.";
            if (_c.SaldoInformado is null)
                return txt + " Você ainda não informou o saldo do extrato — sem ele o BRABELIX não tem o que " +
                       "comparar, e não afirma nada sobre diferença." + AvisoDasTortas;
            if (_c.NaoConciliados == 0)
                return txt + " O saldo do BRABELIX e o que você informou " +
                       (_c.Diferenca == 0m ? "coincidem." : $"diferem em {DiferencaFmt}.") + AvisoDasTortas;
            return txt + $" As que estão em aberto somam {Fmt(_c.AbertasQueEntram)} de entrada e {Fmt(_c.AbertasQueSaem)} de saída." + AvisoDasTortas +
                   (_c.Diferenca == 0m ? " O saldo COINCIDE, mas isso NÃO quer dizer que está tudo certo: "
                       + (_c.PodeHaverCompensacao
                          ? "há linhas abertas nos DOIS sentidos, e elas podem estar se cancelando — uma entrada e uma saída que o extrato não tem somam zero."
                          : "ainda há linha em aberto, e o extrato pode ter o mesmo total por outro caminho.")
                       : "");
        }
    }

    /// <summary>Torta FORA do saldo vira erro visível.</summary>
    public string AvisoDasTortas
    {
        get
        {
            if (_c is null || !_c.TemDataImpossivel) return "";
            // Only five entries are listed, and the rest are counted in "mais". For example, 8
            // entries show five and then "e mais 3".
            var lista = string.Join(" · ", _c.Tortas.Take(5)
                .Select(t => "«" + t.Data + "» " + Fmt(t.Valor) + (string.IsNullOrWhiteSpace(t.Descricao) ? "" : " (" + t.Descricao + ")")));
            var mais = _c.Tortas.Count > 5 ? $" e mais {_c.Tortas.Count - 5}" : "";
            return $" {Plural.De(_c.Tortas.Count, "lançamento", "lançamentos")} desta conta têm DATA IMPOSSÍVEL e ficaram de " +
                   $"FORA do saldo e das contagens acima: {lista}{mais}. Enquanto a data não for " +
                   "corrigida, eles não entram na conferência — e podem ser justamente a diferença.";
        }
    }

    public bool TemConferencia => _c is not null;

    /// <summary>Autoguardado: a data de referência e o saldo do extrato
    /// digitado voltam quando a tela da conta é reaberta.</summary>
    protected override void PersistirFormulario()
    {
        ArmazemDeFormulario.Salvar("escolha.conferencia", new { Ate = DataDoDominio.LerParaIso(Ate), Saldo = SaldoExtrato, Moeda = ContaEscolhida?.Moeda });
    }

    protected override void RecuperarFormulario(System.Text.Json.JsonElement f)
    {
        // A valid date already on screen, such as today's date from the constructor or one chosen
        // by the user, wins over the saved form. The saved balance is restored only together with
        // the saved date.
        if (DataDoDominio.LerParaIso(Ate ?? "") is not null) return;
        if (ArmazemDeFormulario.DataIso(f, "Ate") is var iso && iso is not null) Ate = DataDoDominio.ParaTela(iso);
        if (ArmazemDeFormulario.TextoSeguro(f, "Saldo") is { } s) SaldoExtrato = s;
    }

    private void Conferir()
    {
        try
        {
            // Clearing Abertas and _c first means a failure anywhere below leaves an empty panel
            // with no comparison, never the previous account's lines next to a new error message.
            Abertas.Clear();
            _c = null;
            if (ContaEscolhida is null) { Resultado = "Escolha a conta a conferir."; return; }
            decimal? saldo = null;
            if (!string.IsNullOrWhiteSpace(SaldoExtrato))
            {
                var lido = DinheiroDigitado.Ler(SaldoExtrato, permiteNegativo: true);
                if (!lido.EhOk) { Resultado = lido.Mensagem; return; }
                saldo = lido.Valor;
            }

            // Até hoje, o mínimo: o extrato da instituição não pode ter
            // movimentos depois do dia de conferência, e DataDoDominio.ParaIso
            // aceita qualquer data bem formada — inclusive a do dia marcado
            // como futuro. Comparar o ISO da tela com o de "hoje".
            var atePronto = DataDoDominio.LerParaIso(Ate);
            if (atePronto is not null && _hojeIso is not null && string.CompareOrdinal(atePronto, _hojeIso) > 0)
            { Resultado = "A data da conferência (" + DataDoDominio.ParaTela(atePronto)
                          + ") é depois de hoje: o extrato da instituição só vai até hoje. Confira a data."; return; }
            // The date check above compares ISO strings ordinally, which orders correctly only
            // because both sides are yyyy-MM-dd. When Ate does not parse, the raw screen text is
            // passed on unchanged and the service decides what to do with it.
            var c = _svc.Conferir(ContaEscolhida.Id, DataDoDominio.LerParaIso(Ate) ?? Ate, saldo, _hojeIso);
            _c = c;
            foreach (var a in c.Abertas)
                Abertas.Add(new LinhaAberta(a) { Moeda = ContaEscolhida?.Moeda ?? "BRL" });
            // Saved marks are applied before the trunk is rebuilt and before the checked total is
            // computed, so the buttons and the "falta" amount already include marks that were
            // restored from the preference.
            TrazerMarcasGuardadas();
            RecarregarTronco();
            RecalcularConferido(); // inclui as já marcadas — o conferido sai aqui
            Resultado = null;
        }
        catch (Exception e) { Resultado = e.Message.Split(" (Parameter", StringSplitOptions.None)[0]; }
        finally
        {
            // This runs in finally so that the summary labels and the adjustment button are
            // refreshed on every exit, including the early returns for a missing account, a bad
            // balance or a future date.
            foreach (var p in new[] { nameof(SaldoDoAppFmt), nameof(DiferencaFmt),
                nameof(OQueFoiConferido), nameof(TemConferencia), nameof(PodeAcertar),
                nameof(RotuloDoAcertar), nameof(MotivoDoAcertar) })
                OnPropertyChanged(p);
        }
    }

                        private void Marcar()
    {
        try
        {
            // Sem esta guarda, o botão grava o que a própria tela avisa que
            // não pode gravar.
            ExigirEscrita();
            var ids = Abertas.Where(a => a.Vista).Select(a => a.Id).ToList();
            // The write permission is demanded before checking whether anything is ticked, so a
            // blocked screen reports the block rather than "nothing marked".
            if (ids.Count == 0) { Resultado = "Marque as linhas que você viu no extrato."; return; }
            int n = _svc.Conciliar(ids, conciliado: true);
            Resultado = null;
            // A conferência de baixo precisa refletir o estado GRAVADO — e a
            // mensagem da conclusão segue abaixo sem ser clobbered.
            Conferir();
            try
            {
                var repoPref = new PreferenciaRepository(_conn);
                // After the writes succeed, the saved mark list is emptied: those lines are now
                // reconciled, so they no longer appear in Abertas and have nothing left to
                // restore.
                repoPref.Definir(ChaveDasMarcas, "");
                // The closing record uses the same 0.005 tolerance as DiferencaZerada, so marking
                // that exactly covers the statement also records the last closed check.
                if (_c is not null && _c.SaldoInformado is { } si && _conferido is { } cf &&
                    Math.Abs(si - cf) < 0.005m)
                {
                    repoPref.Definir(ChaveDaUltima,
                        _c.Ate + "|" + _c.SaldoInformado!.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (SqliteException) { }
            OnPropertyChanged(nameof(UltimaConferenciaTxt));
            // N marcadas [mas] reler falhou — avisa na mesma tela em vez de só zerar
            // o painel. A mensagem guarda o que passou.
            var madeConc = Plural.De(n, "linha marcada", "linhas marcadas") + " como vistas no extrato. "
                         + "Isto NÃO quer dizer que elas estão corretas — quer dizer que você as encontrou lá.";
            Resultado = Resultado is null
                ? madeConc
                : madeConc + " Mas a releitura da conferência FALHOU: " + Resultado
                  + " — a marcação foi gravada; o painel acima está desatualizado.";
        }
        catch (Exception e) { Resultado = e.Message.Split(" (Parameter", StringSplitOptions.None)[0]; }
    }

    // --- Ação nas abertas: visto no extrato ----------------------

    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// O "Visto no extrato" do TRONCO marca/desmarca a linha. A
    /// marcação guarda todas as linhas abertas marcadas na MESMA preferência
    /// (ChaveDasMarcas); por isso o alternar é sobre o que está na tela, e
    /// todo alternar regrava a preferência inteira.
    /// </summary>
    private void Alternar(long id)
    {
        var a = Abertas.FirstOrDefault(x => x.Id == id);
        if (a is null) return;
        // Toggling only changes the screen and the saved preference. Nothing is marked reconciled
        // in the database until Marcar runs.
        a.Vista = !a.Vista;
        RecarregarTronco();     // o botão do tronco volta "marcado"/"sem marca"
        AoMudarMarca();        // → RecalcularConferido + GuardarMarcas
    }
}
