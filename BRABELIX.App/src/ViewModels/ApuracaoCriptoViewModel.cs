/*
 * Runs the monthly crypto gain assessment screen. The user picks year, month and a person, and
 * Apurar asks ApuracaoCriptoService for one assessment (Atual) or, when the unfiltered month must
 * be split, one block per person (PorCpf). It then re-raises the bound properties. Saving,
 * deleting the saved record and preparing the DARF all read Atual and the person captured in
 * _pessoaDoMes at the last Apurar, not the live combo selection, so Apurar must run first. Command
 * outcomes and exceptions become text in ResultadoGravar. The status pill, due date and 35,000
 * exemption thermometer are recomputed on each read from Atual and the DARF generator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed class ApuracaoCriptoViewModel : ViewModelBase
{
    private readonly ApuracaoCriptoService _svc;
    private readonly ApuracaoRepository _apuracoes;
    private readonly GeradorDeDarf _gerador;
    private readonly SqliteConnection _conn;
    private int _ano;
    private int _mes;
    /// <summary>
    /// Set by Apurar when the month is outside 1–12 or the year outside 1900–2100, and cleared by
    /// the next valid Apurar. While set, MensagemVazio shows it ahead of any other message.
    /// </summary>
    private string? _competenciaImpossivel;
    /// <summary>
    /// Only the constructor assigns this; it stays empty unless exactly one person owns crypto
    /// operations.
    /// </summary>
    public string SugestaoDePessoa { get; } = "";
    /// <summary>
    /// Index into RotulosDePessoa: 0 is the consolidated view and n selects Pessoas[n-1].
    /// </summary>
    private int _pessoaEscolhida;
    /// <summary>Pessoa em que o mês deste PC foi gravado, se houver — trava que não deixa apurar/gravar outro contribuinte por cima.</summary>
    private long? _pessoaDoMes;
    public IReadOnlyList<BRABELIX.Data.Domain.Pessoa> Pessoas { get; }
    /// <summary>
    /// The consolidated label sits at index 0, so a label's index equals the PessoaEscolhida value
    /// that selects it.
    /// </summary>
    public IReadOnlyList<string> RotulosDePessoa { get; }

    public ObservableCollection<LinhaCriptoVM> Linhas { get; } = new ObservableCollection<LinhaCriptoVM>();
    /// <summary>
    /// Filled only by an unfiltered Apurar that the service says must be split; whenever it has
    /// items, Atual is null.
    /// </summary>
    public ObservableCollection<BlocoCriptoDoCpf> PorCpf { get; } = new ObservableCollection<BlocoCriptoDoCpf>();

    public int PessoaEscolhida
    {
        get => _pessoaEscolhida;
        // Changing the selection does not move _pessoaDoMes; the new person only takes effect at
        // the next Apurar. For example, value 2 filters by Pessoas[1].Id, and 0 or an out-of-range
        // value means no filter.
        set => SetProperty(ref _pessoaEscolhida, value);
    }

    /// <summary>Quem está escolhida no campo Contribuinte agora — o filtro da apuração e do DARF.</summary>
    private long? PessoaDoRecorte =>
        _pessoaEscolhida >= 1 && _pessoaEscolhida <= Pessoas.Count ? Pessoas[_pessoaEscolhida - 1].Id : null;

    public bool TemSugestaoDePessoa => SugestaoDePessoa.Length > 0;

    /// <summary>
    /// Falls back to "a pessoa" when the captured id is missing from Pessoas; used in the
    /// duplicate-save message.
    /// </summary>
    private string NomeDoMes =>
        _pessoaDoMes is long id ? Pessoas.FirstOrDefault(p => p.Id == id)?.Nome ?? "a pessoa" : "todos os contribuintes";
    private string _resultadoGravar = "";
    public string ResultadoGravar
    {
        get => _resultadoGravar;
        set => SetProperty(ref _resultadoGravar, value);
    }

    public bool TemResultadoGravar => ResultadoGravar.Length > 0;

    private RelayCommand? _cmdGravarCommand;
    /// <summary>
    /// Any exception from Gravar, including its validation refusals, is turned into message text
    /// here. TemResultadoGravar is derived from ResultadoGravar, so both are raised by hand.
    /// </summary>
    public RelayCommand GravarCommand => _cmdGravarCommand ??= new RelayCommand(() =>
    {
        try { ResultadoGravar = FraseDaGravada(Gravar()); }
        catch (Exception ex) { ResultadoGravar = "Não deu para gravar: " + ex.Message; }
        OnPropertyChanged(nameof(ResultadoGravar));
        OnPropertyChanged(nameof(TemResultadoGravar));
    });

    private RelayCommand? _cmdGerarDarfCommand;
    /// <summary>
    /// When Barrado reports a block, only its message is shown. On success the DARF goes into
    /// DarfParaPagar, which enables the pay command; on failure DarfParaPagar keeps whatever it
    /// held before.
    /// </summary>
    public RelayCommand GerarDarfCommand => _cmdGerarDarfCommand ??= ComandoDeUmClique.Criar(() =>
    {
        if (Barrado(out var recado)) { ResultadoGravar = recado; OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar)); return; }
        try
        {
            var darf = GerarDarf();
            ResultadoGravar = FraseDoDarf(darf);
            DarfParaPagar = darf;
        }
        catch (Exception ex) { ResultadoGravar = "Não deu para preparar o DARF: " + ex.Message; }
        OnPropertyChanged(nameof(ResultadoGravar));
        OnPropertyChanged(nameof(TemResultadoGravar));
    }, null);
    /// <summary>
    /// Supplied by the host screen: it receives a route and returns null when navigation worked or
    /// an error text otherwise.
    /// </summary>
    public Func<string, string?>? Navegar { get; set; }

    private Darf? _darfParaPagar;
    public Darf? DarfParaPagar
    {
        get => _darfParaPagar;
        // TemDarfParaPagar is re-raised only when the stored DARF actually changed.
        private set { if (SetProperty(ref _darfParaPagar, value)) OnPropertyChanged(nameof(TemDarfParaPagar)); }
    }
    public bool TemDarfParaPagar => DarfParaPagar is not null;

    private RelayCommand? _cmdGravarEPrepararDarf;
    public RelayCommand GravarEPrepararDarfCommand => _cmdGravarEPrepararDarf ??= ComandoDeUmClique.Criar(() =>
    {
        if (Barrado(out var recado)) { ResultadoGravar = recado; OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar)); return; }
        // Hands the combined flow the saved-record check, the save step with its phrase, DARF
        // generation, the DARF phrase and the lookup of an existing DARF for the captured person.
        // The returned Darf replaces DarfParaPagar even when it is null, which hides the pay
        // button.
        var d = GravarEPrepararDarf.Executar(
            TemGravadaNoMes,
            () => FraseDaGravada(Gravar()),
            GerarDarf,
            FraseDoDarf,
            DarfDoRecorte);
        ResultadoGravar = d.Texto;
        OnPropertyChanged(nameof(ResultadoGravar));
        OnPropertyChanged(nameof(TemResultadoGravar));
        DarfParaPagar = d.Darf;
    }, null);

    private RelayCommand? _cmdPagarEsteDarf;
    public RelayCommand PagarEsteDarfCommand => _cmdPagarEsteDarf ??= new RelayCommand(() =>
    {
        // Without a prepared DARF there is nothing to open; successful navigation leaves the
        // message untouched.
        if (DarfParaPagar is not { } d) return;
        var erro = Navegar is null ? "Esta tela não tem navegador." : Navegar(RotaComCompetencia.DoDarf(d));
        if (erro is not null) { ResultadoGravar = "A tela de DARFs não abriu: " + erro; OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar)); }
    });

    /// <summary>
    /// Amounts use pt-BR grouping, so 1234.5 is shown as "1.234,50".
    /// </summary>
    private string FraseDoDarf(Darf d) =>
        $"DARF {d.Codigo} de {DarfLinhaVM.MesAno(d.Competencia)} preparado: {d.Valor.ToString("N2", Br)} " +
        $"(vencimento {DateTime.Parse(d.Vencimento):dd/MM/yyyy}). Confira em IRPF › DARFs.";

    private static string FraseDaGravada(Apuracao a) =>
        $"Apuração de cripto {a.CompetenciaMes:D2}/{a.CompetenciaAno} GRAVADA.";

    /// <summary>
    /// Looks up the code-4600 DARF for the assessed month and the captured person; returns null
    /// when nothing has been assessed.
    /// </summary>
    private Darf? DarfDoRecorte()
    {
        var a = Atual;
        return a is null ? null : _gerador.DoRecorte(M13Codigo.cripto_4600, a.Ano, a.Mes, _pessoaDoMes);
    }

    /// <summary>
    /// Returns a message instead of throwing when there is nothing to delete or the month is
    /// declared; only the permission check and a missing assessment throw.
    /// </summary>
    public string ApagarGravada()
    {
        ExigirEscrita();
        var a = Atual ?? throw new InvalidOperationException("Nada apurado — escolha o mês e apure antes de apagar a gravada.");
        // Comparing PessoaId with a null _pessoaDoMes matches only records saved without a person,
        // so the consolidated record and per-person records are kept apart.
        var emMaos = _apuracoes.DoAno(a.Ano).Where(x => x.Motor == "cripto" && x.CompetenciaMes == a.Mes && x.PessoaId == _pessoaDoMes).ToList();
        if (emMaos.Count == 0)
            return $"O mês {a.Mes:D2}/{a.Ano} não tem apuração de cripto GRAVADA — nada a apagar.";
        // A single declared record blocks the whole deletion, even if other matching records are
        // not declared.
        if (emMaos.Any(x => x.DeclaradoJson is not null))
            return $"A apuração de cripto de {a.Mes:D2}/{a.Ano} está DECLARADA — o retrato que foi à Receita não se apaga por aqui. Nada foi apagado.";
        foreach (var linha in emMaos) _apuracoes.Excluir(linha.Id);
        // Deletes every matching record, then appends the text that the generator returns for its
        // own cleanup of the same month and person.
        return $"Apuração de cripto {a.Mes:D2}/{a.Ano} apagada — dá para gravar de novo com o número de agora." + _gerador.Apagar(M13Codigo.cripto_4600, a.Ano, a.Mes, _pessoaDoMes);
    }

    private RelayCommand? _cmdApagarGravadaCommand;
    public RelayCommand ApagarGravadaCommand => _cmdApagarGravadaCommand ??= new RelayCommand(() =>
    {
        try { ResultadoGravar = ApagarGravada(); }
        catch (Exception ex) { ResultadoGravar = "Não foi possível apagar: " + ex.Message; }
        OnPropertyChanged(nameof(ResultadoGravar));
        OnPropertyChanged(nameof(TemResultadoGravar));
    });

    /// <summary>
    /// Checks run in a fixed order: write permission, per-CPF view, existing assessment, service
    /// refusal for the captured person, month with no sales, then an existing saved record. Each
    /// failure throws InvalidOperationException, which GravarCommand shows as text.
    /// </summary>
    public Apuracao Gravar()
    {
        ExigirEscrita();
        // In the per-CPF view Atual is null, so this check has to come first; otherwise the user
        // would get the generic "nothing assessed" message.
        if (EhPorCpf)
            throw new InvalidOperationException(
                _svc.RecusaDoConsolidado(Ano, Mes, null) ?? "A apuração de cripto é por CPF: escolha a pessoa.");
        var a = Atual ?? throw new InvalidOperationException("Nada apurado — escolha o mês e apure.");
        var recusa = _svc.RecusaDoConsolidado(a.Ano, a.Mes, _pessoaDoMes);
        if (recusa is not null) throw new InvalidOperationException(recusa);
        if (a.SemAlienacao)
            throw new InvalidOperationException($"Nenhuma alienação de cripto em {a.Mes:D2}/{a.Ano} — não há retrato a gravar.");
        if (_apuracoes.DoAno(a.Ano).Any(x => x.Motor == "cripto" && x.CompetenciaMes == a.Mes && x.PessoaId == _pessoaDoMes))
            throw new InvalidOperationException($"Já existe apuração de cripto GRAVADA em {a.Mes:D2}/{a.Ano} para {NomeDoMes} — nada foi duplicado.");
        // Grava o computado COMO ESTÁ.
        return _apuracoes.Criar("cripto", a.Ano, a.Mes, ApuracaoCriptoService.ComputadoJson(a), null, _pessoaDoMes);
    }

    /// <summary>
    /// Uses the same guards as Gravar except the no-sale and duplicate checks, so a DARF can be
    /// prepared whether or not the month has been saved.
    /// </summary>
    public Darf GerarDarf()
    {
        ExigirEscrita();
        if (EhPorCpf)
            throw new InvalidOperationException(
                _svc.RecusaDoConsolidado(Ano, Mes, null) ?? "A apuração de cripto é por CPF: escolha a pessoa.");
        var a = Atual ?? throw new InvalidOperationException("Nada apurado — escolha o mês e apure.");
        var recusa = _svc.RecusaDoConsolidado(a.Ano, a.Mes, _pessoaDoMes);
        if (recusa is not null) throw new InvalidOperationException(recusa);
        // The unfiltered case counts distinct people with sales or swaps in the month. The key is
        // matched against the first seven characters of data, so 03/2024 looks for "2024-03".
        // Operations without a person are not counted, so one person plus unowned operations still
        // passes.
        if (_pessoaDoMes is null)
        {
            // O DARF é por CPF. Sem filtro, o consolidado somaria as vendas de todo mundo e
            // o número devido (e a trava de R$ 10 no mínimo por DARF) não valeriam para ninguém.
            var n = _conn.ExecuteScalar<long>(
                "SELECT count(DISTINCT pessoa_id) FROM cripto_operacao WHERE tipo IN ('venda','permuta') " +
                "AND substr(data,1,7)=@mes AND pessoa_id IS NOT NULL",
                new { mes = $"{a.Ano:D4}-{a.Mes:D2}" });
            if (n > 1)
                throw new InvalidOperationException(
                    $"Em {a.Mes:D2}/{a.Ano} houve vendas de cripto de mais de uma pessoa, e o DARF é por CPF. " +
                    "Escolha a pessoa no campo acima, apure de novo e prepare o DARF de cada uma.");
        }
        return _gerador.Gerar(M13Codigo.cripto_4600, a.Ano, a.Mes, a.ImpostoDarf4600, _pessoaDoMes, a.ImpostoDarf4600);
    }
    /// <summary>
    /// People and their labels are loaded once here and are not refreshed while the view model
    /// lives.
    /// </summary>
    public ApuracaoCriptoViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        // Apurar e gravar continuam no mês que o usuário escolheu; só a abertura é que segue o dia de hoje.
        var hoje = HojeDaTela.De(hojeIso);
        _ano = hoje.Year;
        _mes = hoje.Month;
        _svc = new ApuracaoCriptoService(conn);
        _apuracoes = new ApuracaoRepository(conn);
        _gerador = new GeradorDeDarf(conn);
        _conn = conn;
        // The lambda reads Ano and Mes when the command runs, so it uses whatever the fields hold
        // at that moment.
        ApurarCommand = new RelayCommand(() => Apurar(Ano, Mes));
        Pessoas = new PessoaRepository(conn).Listar();
        RotulosDePessoa = new[] { "Consolidado (todos os contribuintes)" }.Concat(Pessoas.Select(p => p.Nome)).ToList();
        // Trabalho com criptomoeda é de uma pessoa — quando só uma pessoa tem operações de
        // cripto no sistema, abre dela.
        var donosDoCripto = conn.Query<long?>(
            "SELECT DISTINCT pessoa_id FROM cripto_operacao").ToList();
        if (donosDoCripto.Count == 1 && donosDoCripto[0] is { } dono)
        {
            // The index is shifted by one because label 0 is the consolidated view. An owner id
            // that is missing from Pessoas leaves the selection at consolidated.
            var doDono = Pessoas.Select((p, i) => (p, i)).FirstOrDefault(x => x.p.Id == dono);
            if (doDono.p is not null)
            {
                _pessoaEscolhida = doDono.i + 1;
                SugestaoDePessoa = $"Aberta em {doDono.p.Nome}: todas as operações de cripto são dele(a). A apuração é por CPF — mude se precisar.";
            }
        }
    }
    public int Ano { get => _ano; set => SetProperty(ref _ano, value); }

    public int Mes { get => _mes; set => SetProperty(ref _mes, value); }
    public RelayCommand ApurarCommand { get; }
    public ApuracaoCripto? Atual { get; private set; }

    /// <summary>
    /// Ano and Mes are stored before validation, so the screen shows the requested competence even
    /// when it is rejected.
    /// </summary>
    public void Apurar(int ano, int mes)
    {
        Ano = ano;
        Mes = mes;
        _competenciaImpossivel = mes is < 1 or > 12 || ano is < 1900 or > 2100
            ? $"Competência impossível ({mes:D2}/{ano}) — mês de 1 a 12, ano de 1900 a 2100."
            : null;
        // On this path _pessoaDoMes keeps the value from the previous valid Apurar, and the
        // notification list is shorter than the one at the end of the method.
        if (_competenciaImpossivel is not null)
        {
            // A apuração que dá errado é a que nenhum número sustenta: tudo volta ao "escolha o mês e apure",
            // e o aviso de competência impossível é o que fica.
            PorCpf.Clear();
            Atual = null;
            DarfParaPagar = null;
            Linhas.Clear();
            foreach (var p in new[] { nameof(Linhas), nameof(SemAlienacao), nameof(ImpostoTotalFmt),
                nameof(EhPorCpf), nameof(NaoEhPorCpf), nameof(GanhoTotalFmt), nameof(MensagemVazio),
                nameof(DarfFmt), nameof(PilulaTxt), nameof(VencimentoTxt), nameof(SubtituloTxt), nameof(TemTermometro) })
                OnPropertyChanged(p);
            return;
        }
        // Lê do campo ANTES de apurar — o consolidado sem pessoa é o consolidado de todo mundo.
        _pessoaDoMes = PessoaDoRecorte;
        PorCpf.Clear();
        // Each per-person block receives that person's existing DARF; blocks without an owner
        // receive null because there is no person to look up.
        if (_pessoaDoMes is null && _svc.ConsolidadoEhPorCpf(ano, mes))
        {
            foreach (var bloco in _svc.ApurarMesPorCpf(ano, mes))
                PorCpf.Add(new BlocoCriptoDoCpf(bloco,
                    bloco.SemDono ? null : _gerador.DoRecorte(M13Codigo.cripto_4600, ano, mes, bloco.PessoaId)));
            Atual = null;
        }
        else
        {
            Atual = _svc.ApurarMes(ano, mes, _pessoaDoMes);
        }
        // Cleared on every assessment so the pay command can never open a DARF from an earlier
        // month or person.
        DarfParaPagar = null;
        Linhas.Clear();
        // Custody rows come only from Atual, so the list stays empty in the per-CPF view.
        foreach (var c in Atual?.PorCustodia ?? Array.Empty<ApuracaoCriptoCustodia>()) Linhas.Add(new LinhaCriptoVM(c));
        // TemApuracao and TemGravadaNoMes are missing from this list because the OnPropertyChanged
        // override raises them after every notification.
        foreach (var p in new[] { nameof(Linhas), nameof(SemAlienacao), nameof(ImpostoTotalFmt),
            nameof(EhPorCpf), nameof(NaoEhPorCpf), nameof(AvisoPorCpf), nameof(GanhoTotalFmt), nameof(MensagemVazio), nameof(AvisoSemCustodia), nameof(AvisoSemDono), nameof(DarfFmt),
            nameof(SituacaoRecolher), nameof(SituacaoIsento), nameof(PilulaTxt), nameof(VencimentoTxt), nameof(SubtituloTxt), nameof(TemTermometro),
            nameof(FracaoDoLimite), nameof(PassouDoLimite), nameof(DentroDoLimite), nameof(TermometroTxt) })
            OnPropertyChanged(p);
    }
    /// <summary>
    /// Returns false in the per-CPF view even though Atual is null there, so the no-sale message
    /// does not cover the blocks.
    /// </summary>
    public bool SemAlienacao => !EhPorCpf && (Atual is null || Atual.SemAlienacao);

    /// <summary>Consolidado de mês com ganho em mais de uma pessoa — a apuração é por CPF.</summary>
    public bool EhPorCpf => PorCpf.Count > 0;
    public bool NaoEhPorCpf => !EhPorCpf;
    public string AvisoPorCpf => EhPorCpf
        ? "A apuração de cripto é por CPF: cada pessoa tem o próprio limite de R$ 35.000 em vendas no mês, o próprio ganho e o próprio DARF. " +
          "O consolidado mostra cada uma em separado; para gravar o mês e preparar o DARF, escolha a pessoa no campo Contribuinte e apure."
        : "";

    /// <summary>
    /// True only when an assessment exists and it found at least one sale.
    /// </summary>
    public bool TemApuracao => Atual is { SemAlienacao: false };
    /// <summary>
    /// Queries the repository on every read, and the override re-raises this property after every
    /// change, so it is queried often.
    /// </summary>
    public bool TemGravadaNoMes
    {
        get
        {
            var a = Atual;
            if (a is null) return false;
            try
            {
                return _apuracoes.DoAno(a.Ano).Any(x => x.Motor == "cripto" && x.CompetenciaMes == a.Mes && x.PessoaId == _pessoaDoMes);
            }
            catch (SqliteException)
            {
                // Sem tabela de apurações no banco, o botão "já gravada"
                // não pode travar a tela — o que existe apura normalmente e o que falta aparece como
                // erro de gravação, lá na mão de quem clicou.
                return false;
            }
        }
    }

    /// <summary>
    /// Every notification also raises TemApuracao and TemGravadaNoMes. The name check stops those
    /// two raises from re-entering this method forever.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Qualquer mudança pode mexer em "já gravada no mês" — os dois botões avisam isso.
        base.OnPropertyChanged(e);
        if (e.PropertyName is not (nameof(TemApuracao) or nameof(TemGravadaNoMes)))
        {
            OnPropertyChanged(nameof(TemApuracao));
            OnPropertyChanged(nameof(TemGravadaNoMes));
        }
    }
    public string AvisoSemDono => Atual?.AvisoSemDono ?? "";
    /// <summary>
    /// Example: 13/2024 shows the impossible-competence text; a valid month that was never assessed
    /// shows the prompt; an assessed month reaches the no-sale text.
    /// </summary>
    public string MensagemVazio
    {
        get
        {
            // Competência impossível tem recado PRIMEIRO.
            if (_competenciaImpossivel is { } impossivel) return impossivel;
            return Atual is null
            ? "Escolha o mês e apure."
            : $"Nenhuma alienação de cripto em {Atual.Mes:D2}/{Atual.Ano}. " +
              "Transferência entre custódias não é alienação, e staking/mineração/airdrop são renda no recebimento — nenhum deles gera ganho de capital.";
        }
    }
    public string ImpostoTotalFmt => Atual is not null ? Atual.ImpostoTotal.ToString("N2", Br) : "—";
    public string GanhoTotalFmt => Atual is not null ? Atual.GanhoTotal.ToString("N2", Br) : "—";

    public string DarfFmt => Atual is not null ? Atual.ImpostoDarf4600.ToString("N2", Br) : "—";

    /// <summary>Houve ganho tributável e o imposto passou do mínimo de DARF: vai gerar boleto para pagar no mês.</summary>
    private bool DevidoNoMes =>
        Atual is { } a && a.ImpostoDarf4600 > 0 && !FichaDeApuracao.AbaixoDoMinimo(a.ImpostoDarf4600);

    /// <summary>
    /// True only when the tax is due and FichaDeApuracao.Pago gives no text for the DARF found for
    /// this month and person.
    /// </summary>
    public bool SituacaoRecolher => DevidoNoMes && FichaDeApuracao.Pago(DarfDoRecorte()) is null;
    /// <summary>
    /// Exempt means the month had sales, total tax is exactly zero and every custody result is
    /// marked exempt.
    /// </summary>
    public bool SituacaoIsento => Atual is { SemAlienacao: false, ImpostoTotal: 0m } a
        && a.PorCustodia.All(c => c.Resultado.Isento);
    /// <summary>
    /// Priority: a due tax shows the payment text or "DARF a recolher". Otherwise it shows exempt,
    /// then below the 10-real minimum, then no DARF. With no assessment it is empty.
    /// </summary>
    public string PilulaTxt => Atual is not null
        ? (DevidoNoMes
            ? FichaDeApuracao.Pago(DarfDoRecorte(), Atual.ImpostoDarf4600) ?? "DARF a recolher"
            : SituacaoIsento ? "Isento" : FichaDeApuracao.AbaixoDoMinimo(Atual.ImpostoDarf4600) ? "Abaixo de R$ 10: soma ao próximo DARF" : "Sem DARF no mês")
        : "";
    /// <summary>
    /// The null-forgiving Atual is safe because DevidoNoMes implies an assessment. The due date
    /// comes from the Ano and Mes properties, not from Atual.
    /// </summary>
    public string VencimentoTxt => DevidoNoMes
        ? (DarfDoRecorte() is { Status: "pago" or "pago_parcial" } darfPago
            ? FichaDeApuracao.PagoEm(darfPago, Atual!.ImpostoDarf4600)
            : FichaDeApuracao.Vencimento(Ano, Mes))
        : "";
    /// <summary>
    /// Reflects the live combo selection, not the person captured at the last Apurar; index 0 or an
    /// out-of-range value shows " · consolidado".
    /// </summary>
    public string SubtituloTxt
    {
        get
        {
            var competencia = FichaDeApuracao.Competencia(Ano, Mes);
            return string.IsNullOrEmpty(competencia)
                ? "Escolha o mês e clique em «Apurar o mês»."
                : "Competência: " + competencia +
                  (PessoaEscolhida > 0 && PessoaEscolhida < RotulosDePessoa.Count
                      ? " · " + RotulosDePessoa[PessoaEscolhida]
                      : " · consolidado");
        }
    }

    /// <summary>A custódia NACIONAL deste mês — dona do termômetro da isenção. Sem apuração, o termômetro some.</summary>
    private ApuracaoCriptoCustodia? Nacional => Atual?.PorCustodia.FirstOrDefault(c => c.Custodia == "nacional");

    /// <summary>
    /// Shown only when the assessment has a custody literally named "nacional".
    /// </summary>
    public bool TemTermometro => Nacional is not null;
    /// <summary>
    /// 17,500 in sales gives 0.5; 50,000 gives 1.43, which is capped at 1.
    /// </summary>
    public double FracaoDoLimite => Nacional is { } n
        ? (double)Math.Min(1m, n.VolumeAlienacoes / LimiteDaIsencao)
        : 0;
    /// <summary>
    /// The comparison is strict, so sales of exactly 35,000 count as inside the limit.
    /// </summary>
    public bool PassouDoLimite => Nacional is { } n && n.VolumeAlienacoes > LimiteDaIsencao;
    public bool DentroDoLimite => !PassouDoLimite;
    public string TermometroTxt => Nacional is { } n
        ? "Vendas na custódia nacional no mês: " + n.VolumeAlienacoes.ToString("N2", Br) +
          " de " + LimiteDaIsencao.ToString("N2", Br) +
          (n.Resultado.Isento
              ? " — dentro do limite: o ganho do mês é isento."
              : " — acima do limite: o ganho do mês é tributável.")
        : "";

    // Não informada é válida no cálculo (PF nacional e EXTERIOR passam pelas mesmas regras), MAS o regime é diferente
    // nos dois — então precisa virar aviso.
    public string AvisoSemCustodia => !Linhas.Any(l => l.NaoInformada) ? ""
        : "Há operações SEM custódia informada — elas foram apuradas como NACIONAIS (com a isenção de R$ 35.000). " +
          "Se forem do exterior, o regime é 15% sem isenção: informe a custódia.";

    /// <summary>
    /// A fixed pt-BR culture keeps amount formatting independent of the machine's culture.
    /// </summary>
    private static readonly CultureInfo Br = new CultureInfo("pt-BR");
    private static readonly decimal LimiteDaIsencao = 35000m;
}
