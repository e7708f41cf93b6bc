using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Lista dos bens do contribuinte: cadastra o bem com descrição, data de
/// aquisição e custo, e mostra o que só a base sabe: o titular, o
/// financiamento vinculado, a venda com a data e o valor de venda.
/// </summary>
public sealed class BensListaViewModel : ViewModelBase, IOfereceSelecao
{
    private readonly SqliteConnection _conn;
    private readonly BemRepository _bens;
    private readonly BemComponenteRepository _componentes;
    private readonly DeclaracaoRepository _declaracoes;
    private readonly BemFracaoDeclaradaRepository _fracoes;
    private readonly PessoaRepository _pessoas;
    private string _corte;
    private int _ano;
    /// <summary>O «hoje» da máquina em ISO: o teto do corte (uma posição futura
    /// seria projeção, e aqui só o que aconteceu).</summary>
    private readonly string _hoje;
    private string _dataDaPosicao;

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdVerNaData;
    public const string ExplicacaoDaTroca =
        "O bem selecionado sai do patrimônio na data, pelo valor que ele " +
        "valeu na troca, e fica ligado ao bem que entrou no lugar. Marque " +
        "«somar ao custo do bem que entrou» se o custo dele ainda não traz " +
        "esse valor (se o custo informado já é o preço inteiro, não marque).";

    public ObservableCollection<BemLinhaVM> Linhas { get; } = new();

    public BensListaViewModel(SqliteConnection conn, string corteIso = null, string hojeIso = null)
    {
        _conn = conn;
        _bens = new BemRepository(conn);
        _componentes = new BemComponenteRepository(conn);
        _declaracoes = new DeclaracaoRepository(conn);
        _fracoes = new BemFracaoDeclaradaRepository(conn);
        _pessoas = new PessoaRepository(conn);
        // Both dates are ISO "yyyy-MM-dd" strings. Every comparison in this class uses
        // string.CompareOrdinal, which is only correct because that fixed-width, zero-padded
        // format sorts the same way as the dates do.
        _hoje = hojeIso ?? corteIso ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The cutoff may never pass "today": a later corteIso falls back to _hoje, so no screen
        // opens on a future position. When only corteIso is given, it also becomes "today", which
        // makes that cutoff the ceiling.
        _corte = corteIso != null && string.CompareOrdinal(corteIso, _hoje) <= 0 ? corteIso : _hoje;
        // The year comes from the first four characters of the ISO cutoff. This assumes _corte
        // always has the "yyyy-MM-dd" shape built above.
        _ano = int.Parse(_corte.Substring(0, 4));
        _dataDaPosicao = DataBr(_corte);
        Recarregar();
    }

    /// <summary>
    /// Splits an ISO date by position: "2024-03-07" becomes "07/03/2024". The input must be at
    /// least ten characters in ISO order, or Substring throws.
    /// </summary>
    private static string DataBr(string iso) =>
        $"{iso.Substring(8, 2)}/{iso.Substring(5, 2)}/{iso.Substring(0, 4)}";

    /// <summary>Data da posição, como a digita quem trabalha em papel
    /// (dd/mm/aaaa, a mesma casa de qualquer campo de data).</summary>
    public string DataDaPosicao
    {
        get => _dataDaPosicao;
        set => SetProperty(ref _dataDaPosicao, value);
    }
    /// <summary>Por que a data foi recusada (nulo quando a última tentativa
    /// entrou).</summary>
    public string MotivoDaData { get; private set; }

    public CommunityToolkit.Mvvm.Input.RelayCommand VerNaDataCommand =>
        _cmdVerNaData ??= new CommunityToolkit.Mvvm.Input.RelayCommand(
            () => VerNaData(DataDaPosicao));

    /// <summary>
    /// Entra na posição da data digitada (dd/mm/aaaa): o corte passa a ser
    /// essa data e o ano, o dela. Devolve <c>false</c>, com a mensagem em
    /// <see cref="MotivoDaData"/>, sem mexer na tela.
    /// </summary>
    public bool VerNaData(string ddmmaaaa)
    {
        MotivoDaData = null;
        // Exact dd/MM/yyyy with the invariant culture, after trimming. A null entry is treated as
        // empty, so it fails parsing instead of throwing. "7/3/2024" is rejected because the day
        // and month need two digits.
        if (!DateTime.TryParseExact(
                (ddmmaaaa ?? "").Trim(), "dd/MM/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var data))
        {
            MotivoDaData = "Data inválida — use dd/mm/aaaa.";
        }
        else
        {
            var iso = data.ToString("yyyy-MM-dd");
            // The date is checked against _hoje, not against the current cutoff, so the user can
            // move forward again up to today after stepping back.
            if (string.CompareOrdinal(iso, _hoje) > 0)
            {
                MotivoDaData = "A posição vai até hoje (" + DataBr(_hoje) +
                    "): uma data futura seria projeção, não o que existe.";
            }
        }
        // On refusal the cutoff, year and grid stay as they were. Only MotivoDaData is raised, so
        // the screen keeps showing the previous position.
        if (MotivoDaData != null)
        {
            OnPropertyChanged(nameof(MotivoDaData));
            return false;
        }
        // The cutoff changes before Recarregar because the reload reads _corte and _ano for both
        // columns, the fractions and the position filter.
        _corte = data.ToString("yyyy-MM-dd");
        _ano = data.Year;
        Recarregar();
        // Corte, Ano and ContextoDeclaracao are computed from _corte and _ano, so they must be
        // announced after the change. MotivoDaData is announced again so the old refusal message
        // clears.
        foreach (var p in new[] { nameof(Corte), nameof(Ano),
                                  nameof(ContextoDeclaracao), nameof(MotivoDaData) })
            OnPropertyChanged(p);
        return true;
    }

    /// <summary>A declaração do ano da posição, quando há exatamente uma: a
    /// fração de bem comum depende de quem declara, e o BRABELIX não escolhe
    /// por você.</summary>
    private Declaracao DoAno() => DoAno(_ano);

    private Declaracao DoAno(int ano)
    {
        var doAno = _declaracoes.Listar().Where(d => d.Ano == ano).ToList();
        // With zero or with two or more declarations for the year, this returns null. Callers then
        // treat values as the whole asset, because the fraction depends on which declaration is
        // meant.
        return doAno.Count == 1 ? doAno[0] : null;
    }

    // Cabeçalhos do antes × depois: 31/12 do ano anterior × data do corte.
    // Avisados em Recarregar.
    public string RotuloDaColunaAnterior => $"Em 31/12/{_ano - 1}";
    public string RotuloDaColunaAtual => "Em " + DataBr(_corte);

    public int Ano => _ano;

    /// <summary>Justifica para o usuário o que está sendo mostrado: separa a declaração DO ANO do CALENDÁRIO.</summary>
    public string ContextoDeclaracao
    {
        get
        {
            // Counts declarations on every read, so the text follows whatever the repository holds
            // at the moment it is rendered.
            var n = _declaracoes.Listar().Count(d => d.Ano == _ano);
            return n switch
            {
                0 => $"Os valores são do bem inteiro: ainda não há declaração de {_ano} dizendo qual parte de cada bem é sua.",
                1 => $"Frações da declaração de {_ano}.",
                _ => $"{n} declarações em {_ano}: a fração depende de QUEM declara, "
                   + "e o BRABELIX não escolhe por você — os valores abaixo são do BEM INTEIRO."
            };
        }
    }

    /// <summary>A pessoa do bem, vinda da lateral ou escolhida aqui.</summary>
    public PessoaOpcao PessoaDoBem
    {
        get => _pessoaDoBem;
        set => SetProperty(ref _pessoaDoBem, value);
    }
    private PessoaOpcao _pessoaDoBem;
    public bool TemPessoas => PessoasDoBem.Count > 0;

    public string AvisoSemPessoa => TemPessoas
        ? ""
        : "Nenhuma pessoa cadastrada: o bem nasce sem dono e não entra em "
          + "declaração nenhuma. Cadastre a pessoa em Cadastros › Pessoas e "
          + "dependentes e use «Vincular à pessoa escolhida».";

    /// <summary>Seleção compartilhada com a lateral: ao mudar, a lista de
    /// pessoas se recarrega.</summary>
    public SelecaoDePessoa Selecao { get => _selecao; set { _selecao = value; RecarregarPessoas(); } }
    private SelecaoDePessoa _selecao;

    /// <summary>Entrega do link pré-preenchido: a janela (casca) navega.</summary>
    public Func<string, string> Navegar { get; set; }
    private string _rotaDoGcap;
    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdApurarGcapDaVenda;
    /// <summary>Dá para apurar o ganho de capital da venda que acabou de ser
    /// registrada.</summary>
    public bool TemLinkDoGcap => _rotaDoGcap != null;
    private void DefinirLinkDoGcap(string rota) { _rotaDoGcap = rota; OnPropertyChanged(nameof(TemLinkDoGcap)); }
    public CommunityToolkit.Mvvm.Input.RelayCommand ApurarGcapDaVendaCommand => _cmdApurarGcapDaVenda ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            if (_rotaDoGcap == null) return;
            var erro = Navegar == null ? "Esta tela não tem navegador." : Navegar(_rotaDoGcap);
            if (erro != null) ResultadoBem = "A apuração não abriu: " + erro;
        });

    private void RecarregarPessoas()
    {
        // The choice made on this screen wins over the one shared with the side panel. The person
        // is kept by Id because PessoasDoBem is rebuilt with new records.
        var antes = PessoaDoBem?.Id ?? _selecao?.Id;
        PessoasDoBem = _pessoas.Listar()
            .Select(p => new PessoaOpcao(p.Id, p.Nome)).ToList();
        // Empresas do patrimônio: o vínculo «empresa das quotas» do bem de
        // participação.
        EmpresasDoBem = _pessoas.Listar()
            .Where(p => p.Natureza == "juridica")
            .Select(p => new PessoaOpcao(p.Id, p.Nome))
            .ToList();
        OnPropertyChanged(nameof(EmpresasDoBem));
        // Restores the previous person when they still exist. Otherwise it picks the only person
        // when there is exactly one, and leaves the choice empty when there are several, so the
        // user has to decide.
        PessoaDoBem = PessoasDoBem.FirstOrDefault(p => p.Id == antes)
                      ?? (PessoasDoBem.Count == 1 ? PessoasDoBem[0] : null);
        OnPropertyChanged(nameof(PessoasDoBem));
        OnPropertyChanged(nameof(TemPessoas));
        OnPropertyChanged(nameof(AvisoSemPessoa));
    }
    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdVincularPessoaCommand;
    public CommunityToolkit.Mvvm.Input.RelayCommand VincularPessoaCommand => _cmdVincularPessoaCommand ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var linha = Selecionada;
                if (linha == null)
                {
                    ResultadoBem = "Selecione na lista o bem que você quer vincular a uma pessoa.";
                    return;
                }
                var pessoa = PessoaDoBem;
                if (pessoa == null)
                {
                    ResultadoBem = "Escolha o titular e clique de novo em «Vincular à pessoa escolhida».";
                    return;
                }
                // The owner is written before the contracts are moved. If moving a contract
                // throws, the owner change has already been saved and the catch shows only the
                // error.
                _bens.DefinirTitular(linha.Id, pessoa.Id);
                // Os contratos de financiamento do bem ainda sem pessoa passam à mesma pessoa.
                var contratos = new ContratoFinanciamentoRepository(_conn);
                var dasCasas = 0;
                // Only contracts without a person are moved. A contract already assigned to
                // someone keeps its owner.
                foreach (var c in contratos.DoBem(linha.Id).Where(c => !c.PessoaId.HasValue))
                {
                    contratos.DefinirPessoa(c.Id, pessoa.Id);
                    dasCasas++;
                }
                ResultadoBem = $"«{linha.Descricao}» agora é de {pessoa.Nome} — entra na declaração dessa pessoa (e sai de «NÃO VINCULADAS» na lateral)."
                    + (dasCasas > 0 ? $" O financiamento do bem ({Plural.De(dasCasas, "contrato", "contratos")} sem pessoa) também passou a ser de {pessoa.Nome} — ficha Dívidas e Ônus Reais." : "");
                Recarregar();
            }
            catch (Exception ex) { ResultadoBem = "Não deu para vincular: " + ex.Message; }
        });

    /// <summary>Pessoas disponíveis para o bem (cadastradas no BRABELIX).</summary>
    public IReadOnlyList<PessoaOpcao> PessoasDoBem { get; private set; } = Array.Empty<PessoaOpcao>();

    public bool Vazio => Linhas.Count == 0;
    /// <summary>Os bens da POSIÇÃO: adquiridos até a data do corte e ativos (saída nula
    /// ou depois do corte).</summary>
    private IEnumerable<BemLinhaVM> NaPosicao =>
        Linhas.Where(l =>
            string.CompareOrdinal(l.Bem.DataAquisicao, _corte) <= 0
            && (l.Bem.DataSaida is not { Length: >= 10 } s
                || string.CompareOrdinal(s.Substring(0, 10), _corte) > 0));
    /// <summary>
    /// Counted from NaPosicao, not from Linhas, so assets that have already left do not show in the
    /// count although they still appear in the grid.
    /// </summary>
    public string QuantosFmt =>
        Plural.De(NaPosicao.Count(), "bem", "bens");

    /// <summary>
    /// The total uses each row's whole-asset cost together with its declared fraction. How a
    /// missing fraction is treated is decided by SomaDeBens.CustoDeclaravel.
    /// </summary>
    public string CustoDeclaravelTotalFmt =>
        SomaDeBens.CustoDeclaravel(NaPosicao.Select(
            l => (l.CustoDoBemInteiro, l.FracaoDeclarada)))
                  .ToString("N2", Br);

    public string MensagemVazio => "Nenhum bem cadastrado. Crie um bem para ele aparecer na ficha de Bens e Direitos.";

    public string Corte => "Posição em " + DataBr(_corte) + (_corte == _hoje ? " (hoje)" : "");

    public void Recarregar()
    {
        // The donation destinations and the swap targets are rebuilt first, so the dropdowns
        // reflect the same data as the grid that follows.
        RecarregarDestinosDeDoacao();
        RecarregarBensDaTroca();   // bens ativos que podem entrar no lugar de um bem dado na compra
        // The selection Id is taken before Linhas.Clear(). The grid may set the selection to null
        // while clearing, and this Id is what is used to reselect afterwards.
        var selecaoAntes = _selecionado?.Id;
        Linhas.Clear();
        RecarregarPessoas();
        var nomeDaPessoa = _pessoas.ListarTodas().ToDictionary(p => p.Id, p => p.Nome);
        // Cada coluna usa as frações da declaração do seu ano.
        var declAtual = DoAno();
        // The "before" column is 31/12 of the previous year. For a cutoff in 2024 that is
        // "2023-12-31". The D4 format keeps the year four digits wide so the ordinal comparison
        // stays valid.
        var corteAnterior = $"{_ano - 1:D4}-12-31";  // 31/12 do ano anterior ao da posição
        var declAnterior = DoAno(_ano - 1);
        foreach (var b in _bens.Listar())
        {
            var id = b.Id;
            var pol = _bens.ObterPolitica(id);
            // Only the component count is used from this list; the cost comes from CustoDeclaravel
            // at the same cutoff.
            var comps = _componentes.Listar(id, _corte);
            var custoInteiro = _componentes.CustoDeclaravel(id, _corte, pol).Item1;
            var fraDeclarada = declAtual is null ? null
                             : _fracoes.Do(id, declAtual.Id)?.Fracao;
            // The previous-year cost applies the same position rule as NaPosicao, but at 31/12 of
            // the previous year. An asset acquired later, or one that left by that date, shows
            // 0,00.
            decimal custoAnterior = (string.CompareOrdinal(b.DataAquisicao, corteAnterior) <= 0
                                     && (b.DataSaida is not { Length: >= 10 } s || string.CompareOrdinal(s.Substring(0, 10), corteAnterior) > 0))
                ? _componentes.CustoDeclaravel(id, corteAnterior, pol).Item1
                : 0m;
            // Each column uses the fraction of its own year's declaration. For example, a cost of
            // 200.000,00 with a fraction of 0,5 shows 100.000,00. Without a single declaration for
            // that year, the factor is 1, which means the whole asset.
            var fraAnteriorDaDeclaracao = declAnterior is null ? null
                                        : _fracoes.Do(id, declAnterior.Id)?.Fracao;
            // Saída até o corte: o bem já saiu do patrimônio na posição.
            var saidaOk = b.DataSaida is { Length: >= 10 } osd && string.CompareOrdinal(osd.Substring(0, 10), _corte) <= 0;
            Linhas.Add(new BemLinhaVM(b, custoInteiro, pol, comps.Count, fraDeclarada,
                                      b.PessoaId is long p && nomeDaPessoa.TryGetValue(p, out var pn) ? pn : null,
                                      saidaOk) { CustoAnteriorFmt = (custoAnterior * (fraAnteriorDaDeclaracao ?? 1m)).ToString("N2", Br) });
        }
        OnPropertyChanged(nameof(RotuloDaColunaAnterior));
        OnPropertyChanged(nameof(RotuloDaColunaAtual));
        // Reseleciona o mesmo bem na grade recarregada.
        if (selecaoAntes is { } idSel)
            Selecionada = Linhas.FirstOrDefault(l => l.Id == idSel);
        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(QuantosFmt));
        OnPropertyChanged(nameof(CustoDeclaravelTotalFmt));
        OnPropertyChanged(nameof(ContextoDeclaracao));
        OnPropertyChanged(nameof(Selecionado));
        // The per-code list shares _ano for its year columns, so it is refreshed at the end of
        // every reload.
        RecarregarPorCodigo();
    }

    // Campos do cadastro de um bem novo.
    public string NovaDescricao { get => _novaDescricao; set => SetProperty(ref _novaDescricao, value); }
    private string _novaDescricao = "";
    public string NovaData { get => _novaData; set => SetProperty(ref _novaData, value); }
    private string _novaData = "";
    public string NovoCusto { get => _novoCusto; set => SetProperty(ref _novoCusto, value); }
    private string _novoCusto = "";
    /// <summary>Grupo de bem na Receita (imóvel / móvel / participação); -1 =
    /// nenhum escolhido.</summary>
    public int NovoGrupo
    {
        get => _novoGrupo;
        // PedeEmpresa depends only on the group, so it is raised only when the value actually
        // changes.
        set { if (SetProperty(ref _novoGrupo, value)) OnPropertyChanged(nameof(PedeEmpresa)); }
    }
    private int _novoGrupo = -1;
    /// <summary>Só o bem de participação pede a empresa das quotas.</summary>
    public bool PedeEmpresa => _novoGrupo == 2;
    public IReadOnlyList<string> GruposDirpf { get; } =
        new[] { "Imóvel", "Móvel (veículo, embarcação…)", "Participação societária (quotas)" };

    /// <summary>Empresas cadastradas (pessoa jurídica), para o vínculo do bem de
    /// participação: é o que faz os aportes e as devoluções de capital da
    /// empresa aparecerem e abaterem no Espelho.</summary>
    public IReadOnlyList<PessoaOpcao> EmpresasDoBem { get; private set; } = Array.Empty<PessoaOpcao>();

    /// <summary>A empresa das quotas (só no modo «participação»).</summary>
    public PessoaOpcao EmpresaDoBem
    {
        get => _empresaDoBem;
        set => SetProperty(ref _empresaDoBem, value);
    }
    private PessoaOpcao _empresaDoBem;

    /// <summary>
    /// Venda do bem: a data da venda e o valor de venda (GCAP). O bem fica
    /// encerrado com os dois valores.
    /// </summary>
    public string VendaData { get => _vendaData; set => SetProperty(ref _vendaData, value); }
    private string _vendaData = "";
    public string VendaValor { get => _vendaValor; set => SetProperty(ref _vendaValor, value); }
    private string _vendaValor = "";

    /// <summary>
    /// Valor de mercado informado, na data da avaliação — GERENCIAL, não vai à
    /// ficha de Bens e Direitos (lá vai o custo). MercadoValor e MercadoData
    /// andam JUNTOS: informar só um é recusado, e os dois vazios REMOVEM o dado
    /// informado.
    /// </summary>
    public string MercadoValor { get => _mercadoValor; set => SetProperty(ref _mercadoValor, value); }
    private string _mercadoValor = "";
    public string MercadoData { get => _mercadoData; set => SetProperty(ref _mercadoData, value); }
    private string _mercadoData = "";

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdDefinirValorDeMercadoCommand;
    public CommunityToolkit.Mvvm.Input.RelayCommand DefinirValorDeMercadoCommand =>
        _cmdDefinirValorDeMercadoCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var linha = Selecionada;
                if (linha == null)
                {
                    ResultadoBem = "Selecione na lista o bem cujo valor de mercado você quer informar.";
                    return;
                }
                // Both fields empty means remove the value; exactly one filled is refused; both
                // filled means write both. Removal happens before any date or amount is parsed.
                var val = string.IsNullOrWhiteSpace(MercadoValor);
                var dat = string.IsNullOrWhiteSpace(MercadoData);
                if (val && dat)  // os dois vazios = «não informado» de volta
                {
                    _bens.DefinirValorDeMercado(linha.Id, null, null);
                    ResultadoBem = $"Valor de mercado de «{linha.Descricao}» removido — a tela volta a dizer «não informado».";
                    Recarregar();
                    return;
                }
                if (val != dat)
                {
                    ResultadoBem = "Valor de mercado e a data da avaliação andam JUNTOS: informe os dois (ou deixe os dois vazios para remover).";
                    return;
                }
                var datIso = Vocabulario.DataDoDominio.LerParaIso(MercadoData);
                if (datIso == null)
                {
                    ResultadoBem = "Data da avaliação inválida: «" + MercadoData + "». Use o formato dd/mm/aaaa.";
                    return;
                }
                var lido = DinheiroDigitado.Ler(MercadoValor);
                // Zero is refused. A market value must be strictly positive; clearing it is done
                // by leaving both fields empty.
                if (!lido.EhOk || lido.Valor <= 0m)
                {
                    ResultadoBem = lido.Mensagem ?? "Valor de mercado inválido: «" + MercadoValor + "». Ele precisa ser maior que zero.";
                    return;
                }
                _bens.DefinirValorDeMercado(linha.Id, lido.Valor, datIso);
                ResultadoBem = $"Valor de mercado de «{linha.Descricao}»: {lido.Valor.ToString("N2", Br)} em {Vocabulario.DataDoDominio.ParaTela(datIso)} — GERENCIAL, não vai à ficha de Bens e Direitos (lá vai o custo).";
                MercadoValor = "";
                MercadoData = "";
                Recarregar();
            }
            catch (Exception ex) { ResultadoBem = "Não deu para gravar o valor de mercado: " + ex.Message; }
        });

    /// <summary>
    /// Fração declarada pelo contribuinte no bem comum, na declaração do ano
    /// da posição. Redefinir apaga a anterior e grava a nova.
    /// </summary>
    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdDefinirFracaoCommand;
    public string FracaoNova { get => _fracaoNova; set => SetProperty(ref _fracaoNova, value); }
    private string _fracaoNova = "";
    public CommunityToolkit.Mvvm.Input.RelayCommand DefinirFracaoCommand =>
        _cmdDefinirFracaoCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var linha = Selecionada;
                if (linha == null)
                {
                    ResultadoBem = "Selecione na lista o bem cuja fração declarada você quer informar.";
                    return;
                }
                var decl = DoAno();
                if (decl == null)
                {
                    ResultadoBem = $"A fração é DA DECLARAÇÃO: crie (uma só) declaração de {_ano} em «Declarações» antes de informar a sua parte.";
                    return;
                }
                // Accepts "50", "50%" or "33,33 %". The text is parsed in pt-BR, so the comma is
                // the decimal separator. The allowed range is above 0 and up to 100.
                var txt = FracaoNova.Trim().TrimEnd('%').Trim();
                if (!decimal.TryParse(txt, NumberStyles.Number, Br, out var pct)
                    || pct <= 0m || pct > 100m)
                {
                    ResultadoBem = "Fração inválida: «" + FracaoNova + "». Informe a SUA parte em porcentagem, de 0,01 a 100 (ex.: 50 ou 33,33).";
                    return;
                }
                // Stored as a ratio rounded to six places: 33,33 becomes 0,3333 and 100 becomes 1.
                var propria = decimal.Round(pct / 100m, 6);
                var original = _fracoes.Do(linha.Id, decl.Id);
                // A redefinition removes the old row and inserts a new one, never updating in
                // place. The removal and the insert are separate calls, so a failed insert leaves
                // the asset with no fraction for that declaration.
                if (original is not null) _fracoes.Remover(original.Id);  // a REDEFINIÇÃO é dado novo: a antiga sai, não se edita
                _fracoes.Inserir(new BemFracaoDeclarada(0, linha.Id, decl.Id, propria, ""));
                ResultadoBem = $"Fração de «{linha.Descricao}» na declaração de {_ano}: {pct.ToString("N2", Br)}% — a ficha de Bens usa a SUA parte do custo"
                             + (original is null ? "." : " (redefinida: a anterior, " + (original.Fracao * 100m).ToString("N2", Br) + "%, foi apagada — a fração declarada é histórica e não se edita).");
                FracaoNova = "";
                Recarregar();
            }
            catch (Exception ex) { ResultadoBem = "Não deu para gravar a fração: " + ex.Message; }
        });

    public System.Collections.ObjectModel.ObservableCollection<DestinoDoacaoOpcao> DestinosDeDoacao { get; } = [];

    /// <summary>Para onde o bem VAI, numa troca de dono: qualquer pessoa cadastrada — ou fora (o bem sai do patrimônio).</summary>
    public DestinoDoacaoOpcao DoarDestino { get => _doarDestino; set => SetProperty(ref _doarDestino, value); }
    private DestinoDoacaoOpcao _doarDestino;
    public string DoarData { get => _doarData; set => SetProperty(ref _doarData, value); }
    private string _doarData = "";

    /// <summary>O valor de mercado da doação, usado quando <see cref="DoarAMercado"/> está marcada.</summary>
    public string DoarValorMercado { get => _doarValorMercado; set => SetProperty(ref _doarValorMercado, value); }
    private string _doarValorMercado = "";
    /// <summary>Doação a valor de mercado: o bem sai por esse valor, e há ganho de capital para o doador.</summary>
    public bool DoarAMercado { get => _doarAMercado; set => SetProperty(ref _doarAMercado, value); }
    private bool _doarAMercado;
    /// <summary>Doação da nua-propriedade com usufruto reservado: registrada na doação.</summary>
    public bool DoarUsufruto { get => _doarUsufruto; set => SetProperty(ref _doarUsufruto, value); }
    private bool _doarUsufruto;
    /// <summary>Adiantamento de legítima: registrado na doação.</summary>
    public bool DoarAdiantamento { get => _doarAdiantamento; set => SetProperty(ref _doarAdiantamento, value); }
    private bool _doarAdiantamento;

    private void RecarregarDestinosDeDoacao()
    {
        var lembrado = _doarDestino?.PessoaId;
        DestinosDeDoacao.Clear();
        // A null PessoaId means the asset leaves the estate. The branch in DoarBemCommand depends
        // on this null.
        DestinosDeDoacao.Add(new DestinoDoacaoOpcao(null, "pessoa fora do BRABELIX — o bem sai do patrimônio"));
        foreach (var pc in new PessoaService(_conn).Listar())
            DestinosDeDoacao.Add(new DestinoDoacaoOpcao(pc.Pessoa.Id, "para: " + pc.Pessoa.Nome));
        // Keeps the destination chosen before the reload when that person still exists. Otherwise
        // it falls back to index 0, the "outside" option, so DoarDestino is never null after a
        // reload.
        DoarDestino = DestinosDeDoacao.FirstOrDefault(d => d.PessoaId == lembrado) ?? DestinosDeDoacao[0];
    }

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdDoarBemCommand;
    public CommunityToolkit.Mvvm.Input.RelayCommand DoarBemCommand => _cmdDoarBemCommand ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var linha = Selecionada;
                if (linha == null)
                {
                    ResultadoBem = "Selecione na lista o bem que mudou de dono.";
                    return;
                }
                // Only active assets can change owner or be donated. A sold or donated asset is
                // refused before any date is read.
                if (linha.Situacao != "ativo")
                {
                    ResultadoBem = $"«{linha.Descricao}» já saiu do patrimônio ({linha.Situacao}) — nada foi alterado.";
                    return;
                }
                var datIso = Vocabulario.DataDoDominio.LerParaIso(DoarData);
                if (datIso == null)
                {
                    ResultadoBem = "Data da troca inválida: «" + DoarData + "». Use o formato dd/mm/aaaa.";
                    return;
                }
                // The same day as the acquisition is allowed; only earlier dates are refused.
                // Unlike the sale, there is no check against today here.
                if (string.CompareOrdinal(datIso, linha.DataAquisicao) < 0)
                {
                    ResultadoBem = $"A troca ({Vocabulario.DataDoDominio.ParaTela(datIso)}) é ANTERIOR à aquisição "
                        + $"({Vocabulario.DataDoDominio.ParaTela(linha.DataAquisicao)}) — confira as datas.";
                    return;
                }
                var destino = DoarDestino;
                if (destino == null)
                {
                    ResultadoBem = "Escolha o novo dono (uma pessoa cadastrada no BRABELIX, ou fora).";
                    return;
                }
                // Custo declarável na data da troca.
                var pol = PoliticaCustoX.Parse(Dapper.SqlMapper.QuerySingleOrDefault<string>(_conn,
                    "SELECT politica_custo FROM bem WHERE id=@id", new { id = linha.Id }));
                var custo = _componentes.CustoDeclaravel(linha.Id, datIso, pol).Item1;
                // Gratuita: o bem sai pelo custo. A valor de mercado: sai pelo valor informado.
                decimal valorDaSaida;
                if (DoarAMercado)
                {
                    var lidoMercado = DinheiroDigitado.Ler(DoarValorMercado);
                    if (!lidoMercado.EhOk || lidoMercado.Valor <= 0m)
                    {
                        ResultadoBem = lidoMercado.Mensagem ?? "Valor de mercado inválido: «" + DoarValorMercado + "» — a doação a valor de mercado exige o valor (é ele que gera o ganho).";
                        return;
                    }
                    valorDaSaida = lidoMercado.Valor;
                }
                else
                {
                    // A free donation leaves at the declarable cost on that date, so the exit
                    // value equals the cost and no gain is generated.
                    valorDaSaida = custo;
                }
                // Financiamento em aberto: o BRABELIX só avisa, não baixa.
                var financiamentos = Dapper.SqlMapper.ExecuteScalar<long>(_conn,
                    "SELECT COUNT(*) FROM contrato_financiamento WHERE bem_id=@id AND ativa=1",
                    new { id = linha.Id });
                var avisoDaDivida = financiamentos > 0
                    ? " Este bem tem " + Plural.De(financiamentos, "financiamento", "financiamentos")
                      + " EM ABERTO: a dívida só acompanha o bem com anuência do credor — senão ela fica com o doador "
                      + "(pagando por bem que não é mais dele). Registre a decisão com o credor."
                    : "";
                var atosEspeciais = (DoarUsufruto ? " · usufruto reservado (nua-propriedade doada)" : "")
                                    + (DoarAdiantamento ? " · adiantamento de legítima" : "");
                var doacoes = new DoacaoRepository(_conn);
                if (destino.PessoaId is long novoDono)
                {
                    var donoAnterior = linha.Bem.PessoaId;
                    // The person's name is recovered from the label by dropping the six-character
                    // "para: " prefix added in RecarregarDestinosDeDoacao.
                    var nomeNovo = destino.Rotulo.StartsWith("para: ") ? destino.Rotulo.Substring(6) : destino.Rotulo;
                    // Moving an asset to its current owner is refused, so it does not write a
                    // meaningless "troca" record.
                    if (donoAnterior == novoDono)
                    {
                        ResultadoBem = $"«{linha.Descricao}» já é de {nomeNovo} — nada foi alterado.";
                        return;
                    }
                    // Virada de dono sem venda: o bem passa ao novo dono pelo mesmo custo.
                    _bens.DefinirTitular(linha.Id, novoDono);
                    // In this branch the market-value, usufruct and advancement flags are not
                    // recorded; only the cost and the previous owner are saved.
                    doacoes.Inserir(linha.Id, null, datIso, "troca", novoDono, null, custo, false, null, false, donoAnterior);
                    ResultadoBem = $"Bem «{linha.Descricao}» passou a {nomeNovo} em {Vocabulario.DataDoDominio.ParaTela(datIso)}: "
                        + "até essa data ele fica na declaração de quem o tinha; a partir dela, na do novo dono, "
                        + $"pelo mesmo custo de {custo.ToString("N2", Br)}." + avisoDaDivida;
                }
                else
                {
                    // The asset is closed as "doado" before the donation row is written. These are
                    // separate calls, so a failure on the second leaves the asset closed without a
                    // donation record.
                    _bens.Encerrar(linha.Id, datIso, valorDaSaida, "doado");
                    // A doação fica registrada (tela Doações efetuadas).
                    doacoes.Inserir(linha.Id, null, datIso, "fora",
                                    null, null, valorDaSaida, DoarAMercado,
                                    DoarUsufruto ? "nua_propriedade_usufruto_reservado" : null, DoarAdiantamento, null);
                    ResultadoBem = $"Bem «{linha.Descricao}» DOADO em {Vocabulario.DataDoDominio.ParaTela(datIso)} "
                        + (DoarAMercado
                            ? "A VALOR DE MERCADO (" + valorDaSaida.ToString("N2", Br) + ") — há ganho para o doador: apure em "
                              + "IRPF › Ganho de capital (GCAP)."
                            : "pelo custo declarável de " + custo.ToString("N2", Br)
                              + " — baixa por transferência, SEM ganho de capital. O donatário declara pelo MESMO valor.")
                        + " A doação aparece em Doações Efetuadas no espelho."
                        + atosEspeciais + avisoDaDivida;
                }
                // All donation fields are reset after success, so the next donation cannot inherit
                // the market-value or usufruct flags from this one.
                DoarData = "";
                DoarValorMercado = "";
                DoarAMercado = false;
                DoarUsufruto = false;
                DoarAdiantamento = false;
                Recarregar();
            }
            catch (Exception ex) { ResultadoBem = "Não deu para registrar a troca de dono: " + ex.Message; }
        });

    public System.Collections.ObjectModel.ObservableCollection<BemDaTrocaOpcao> BensDaTroca { get; } = [];

    /// <summary>O bem que ENTROU no lugar: o bem comprado com a troca — onde o
    /// valor da permuta pode somar ao custo.</summary>
    public BemDaTrocaOpcao TrocaBemQueEntrou { get => _trocaBemQueEntrou; set => SetProperty(ref _trocaBemQueEntrou, value); }
    private BemDaTrocaOpcao _trocaBemQueEntrou;
    public string TrocaData { get => _trocaData; set => SetProperty(ref _trocaData, value); }
    private string _trocaData = "";
    /// <summary>Quanto o bem valeu na troca — o preço negociado.</summary>
    public string TrocaValor { get => _trocaValor; set => SetProperty(ref _trocaValor, value); }
    private string _trocaValor = "";
    /// <summary>Somar o valor da troca ao custo do bem que entrou.</summary>
    public bool TrocaSomarAoCusto { get => _trocaSomarAoCusto; set => SetProperty(ref _trocaSomarAoCusto, value); }
    private bool _trocaSomarAoCusto;

    private void RecarregarBensDaTroca()
    {
        var lembrado = _trocaBemQueEntrou?.Id;
        BensDaTroca.Clear();
        foreach (var b in _bens.Listar().Where(b => b.Situacao == "ativo"))
            BensDaTroca.Add(new BemDaTrocaOpcao(b.Id, b.Descricao));
        // If the remembered asset is no longer active, the choice becomes null and the swap
        // command asks for it again.
        TrocaBemQueEntrou = BensDaTroca.FirstOrDefault(b => b.Id == lembrado);
    }

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdDarNaCompraCommand;
    public CommunityToolkit.Mvvm.Input.RelayCommand DarNaCompraCommand => _cmdDarNaCompraCommand ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                // Validation failures here throw InvalidOperationException, which the first catch
                // turns into the message itself without the database-error prefix.
                var linha = Selecionada
                    ?? throw new InvalidOperationException("Selecione na lista o bem que foi dado como parte do pagamento.");
                var novo = TrocaBemQueEntrou
                    ?? throw new InvalidOperationException("Escolha o bem que entrou no lugar (o bem comprado com a troca).");
                var datIso = Vocabulario.DataDoDominio.LerParaIso(TrocaData);
                if (datIso == null)
                {
                    ResultadoBem = "Data da troca inválida: «" + TrocaData + "». Use o formato dd/mm/aaaa.";
                    return;
                }
                var lidoValor = DinheiroDigitado.Ler(TrocaValor);
                if (!lidoValor.EhOk || lidoValor.Valor <= 0m)
                {
                    ResultadoBem = lidoValor.Mensagem ?? "Valor da troca inválido: «" + TrocaValor + "». Informe quanto o bem valeu na troca.";
                    return;
                }
                // The service records both sides of the swap. ComponenteId has a value only when
                // the amount was added to the cost of the incoming asset.
                var troca = new PagamentoDeBemService(_conn).DarNaCompra(
                    linha.Id, novo.Id, datIso, lidoValor.Valor, TrocaSomarAoCusto);
                ResultadoBem = $"«{linha.Descricao}» saiu do patrimônio em {Vocabulario.DataDoDominio.ParaTela(datIso)}, "
                    + $"dado por {lidoValor.Valor.ToString("N2", Br)} na compra de «{novo.Rotulo}». "
                    + (troca.ComponenteId.HasValue
                        ? "O valor entrou no custo do bem que entrou, como entrada."
                        : "O custo do bem que entrou não mudou (a caixa não estava marcada).")
                    + " A saída aparece na Apuração de ganho de capital como venda; para desfazer, use «Desfazer a troca».";
                TrocaData = "";
                TrocaValor = "";
                TrocaSomarAoCusto = false;
                Recarregar();
            }
            catch (InvalidOperationException ex) { ResultadoBem = ex.Message; }
            catch (Exception ex) { ResultadoBem = "Não deu para registrar a troca: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        });

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdDesfazerTrocaCommand;
    public CommunityToolkit.Mvvm.Input.RelayCommand DesfazerTrocaCommand => _cmdDesfazerTrocaCommand ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var linha = Selecionada;
                if (linha == null)
                {
                    ResultadoBem = "Selecione na lista o bem que foi dado na troca.";
                    return;
                }
                // False means the asset was not given in a swap. The grid is still reloaded in
                // that case.
                var desfez = new PagamentoDeBemService(_conn).DesfazerTroca(linha.Id);
                ResultadoBem = desfez
                    ? "Troca desfeita: «" + linha.Descricao + "» voltou ao patrimônio, e o valor dele saiu do custo do bem que tinha entrado."
                    : "«" + linha.Descricao + "» não foi dado na compra de outro bem: nada a desfazer.";
                Recarregar();
            }
            catch (Exception ex) { ResultadoBem = "Não deu para desfazer a troca: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        });

    /// <summary>
    /// Resultado da última operação na lista (venda, cadastro, troca…).
    /// </summary>
    public string ResultadoBem
    {
        get => _resultadoBem;
        set { SetProperty(ref _resultadoBem, value); OnPropertyChanged(nameof(TemResultadoBem)); }
    }
    private string _resultadoBem = "";
    /// <summary>
    /// Assumes ResultadoBem is never null. Every assignment in this class uses a string.
    /// </summary>
    public bool TemResultadoBem => ResultadoBem.Length > 0;

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdCriarBemCommand;
    public CommunityToolkit.Mvvm.Input.RelayCommand CriarBemCommand => _cmdCriarBemCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(CriarBem);
    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdVenderBemCommand;
    public CommunityToolkit.Mvvm.Input.RelayCommand VenderBemCommand => _cmdVenderBemCommand ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var linha = Selecionada;
                if (linha == null)
                {
                    ResultadoBem = "Selecione na lista o bem que foi vendido.";
                    return;
                }
                if (linha.Situacao != "ativo")
                {
                    ResultadoBem = $"«{linha.Descricao}» já saiu do patrimônio ({linha.Situacao}) — nada foi alterado.";
                    return;
                }
                var datIso = Vocabulario.DataDoDominio.LerParaIso(VendaData);
                if (datIso == null)
                {
                    ResultadoBem = "Data da venda inválida: «" + VendaData + "». Use o formato dd/mm/aaaa.";
                    return;
                }
                // A sale is capped at today's date, not at the screen's cutoff, so a sale after
                // the position being viewed is still accepted.
                if (string.CompareOrdinal(datIso, _hoje) > 0)  // teto = hoje
                {
                    ResultadoBem = "Nada foi alterado: " + Vocabulario.DataDoDominio.ParaTela(datIso) + " é uma data futura, e a venda registra o que já aconteceu. Confira o ano.";
                    return;
                }
                if (string.CompareOrdinal(datIso, linha.DataAquisicao) < 0)
                {
                    ResultadoBem = $"A venda ({Vocabulario.DataDoDominio.ParaTela(datIso)}) é ANTERIOR à aquisição "
                        + $"({Vocabulario.DataDoDominio.ParaTela(linha.DataAquisicao)}) — confira as datas.";
                    return;
                }
                var lidoVenda = DinheiroDigitado.Ler(VendaValor);
                // Zero is refused: a sale must carry a positive value for the capital-gain
                // calculation.
                if (!lidoVenda.EhOk || lidoVenda.Valor <= 0m)
                {
                    ResultadoBem = lidoVenda.Mensagem ?? "Valor da venda inválido: «" + VendaValor + "». Ele precisa ser maior que zero.";
                    return;
                }
                // The asset is closed before the link is built and the contracts are checked. Any
                // later failure still leaves the sale recorded.
                _bens.Encerrar(linha.Id, datIso, lidoVenda.Valor, "vendido");
                // The link carries the sale month as "yyyy-MM"; for example, "2024-05-17" gives
                // comp=2024-05.
                DefinirLinkDoGcap($"tela.gcap?comp={datIso[..7]}&bem={linha.Id}");
                ResultadoBem = $"Bem «{linha.Descricao}» VENDIDO por {lidoVenda.Valor.ToString("N2", Br)} em {Vocabulario.DataDoDominio.ParaTela(datIso)}. O ganho aparece na Apuração de "
                    + "ganho de capital (IRPF › Ganho de capital (GCAP)).";
                // Financiado e ainda ativo: o bem sai, mas o contrato e as parcelas seguem — a base só sinaliza.
                var financiadosAtivos = new ContratoFinanciamentoRepository(_conn).DoBem(linha.Id).Where(ct => ct.Ativa).ToList();
                // Only the first active contract is named, even when there are several.
                if (financiadosAtivos.Count > 0)
                    ResultadoBem += " Atenção: o financiamento «" + financiadosAtivos[0].Descricao
                        + "» deste bem segue ativo, com as parcelas na agenda e o saldo devedor no patrimônio. "
                        + "Se ele foi quitado na venda, use «Quitar antecipado» na tela do bem; "
                        + "se o comprador assumiu a dívida, use «Quitar / encerrar» em Financiamentos.";
                VendaData = "";
                VendaValor = "";
                Recarregar();
            }
            catch (Exception ex) { ResultadoBem = "Não deu para registrar a venda: " + ex.Message; }
        });
    /// <summary>O bem marcado na grade: o alvo das operações da lista.</summary>
    public BemLinhaVM Selecionada { get => _selecionado; set { SetProperty(ref _selecionado, value); OnPropertyChanged(nameof(Selecionado)); OnPropertyChanged(nameof(PodeVincular)); OnPropertyChanged(nameof(SelecionadoVendido)); _exclusaoPendente = null; AvisoDividaNaVenda = AvisoDaDividaDe(value); } }
    /// <summary>Aviso de dívida em aberto na tela da venda: vender o bem não quita o financiamento dele.</summary>
    public string AvisoDividaNaVenda
    {
        get => _avisoDividaNaVenda;
        private set { SetProperty(ref _avisoDividaNaVenda, value); OnPropertyChanged(nameof(TemAvisoDividaNaVenda)); }
    }
    private string _avisoDividaNaVenda = "";
    public bool TemAvisoDividaNaVenda => AvisoDividaNaVenda.Length > 0;

    private string AvisoDaDividaDe(BemLinhaVM b)
    {
        // Assets that are no longer active get no warning, because the sale screen does not apply
        // to them.
        if (b == null || b.Situacao != "ativo") return "";
        try
        {
            var fin = new FinanciamentoService(_conn);
            // Only contracts that are active and still have a positive remaining balance trigger
            // the warning. A contract that is active but already paid off stays silent.
            var ativo = new ContratoFinanciamentoRepository(_conn).DoBem(b.Id).FirstOrDefault(c => c.Ativa && fin.SaldoDevedorRestante(c) > 0m);
            return ativo == null ? "" : "O financiamento «" + ativo.Descricao + "» deste bem tem saldo devedor em aberto. Se o comprador assumiu a dívida, o valor da venda é só o que você recebeu (IN SRF 84/2001, art. 19, III).";
        }
        catch (Exception) { return ""; }   // o aviso nunca derruba a seleção
    }
    public bool PodeVincular => PodeEscreverAgora && _selecionado != null;
    public bool SelecionadoVendido => _selecionado?.Situacao == "vendido";

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdDesfazerVenda;
    /// <summary>Desfaz a venda marcada na grade: com apuração de GCAP gravada para o bem, nada muda até ela ser apagada.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand DesfazerVendaCommand => _cmdDesfazerVenda ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            var marcado = _selecionado;
            if (marcado == null || marcado.Situacao != "vendido")
            {
                ResultadoBem = "Selecione na lista o bem vendido.";
                return;
            }
            // A recorded gain calculation blocks the undo, so the calculation cannot point to a
            // sale that no longer exists.
            var apurado = Dapper.SqlMapper.ExecuteScalar<long>(_conn,
                "SELECT COUNT(*) FROM apuracao WHERE motor='gcap' AND bem_id=@id", new { id = marcado.Id });
            if (apurado > 0)
            {
                ResultadoBem = "Nada foi alterado: «" + marcado.Descricao + "» tem apuração de ganho de capital gravada. Apague-a primeiro em IRPF › Ganho de capital (GCAP).";
                return;
            }
            _bens.DesfazerVenda(marcado.Id);
            ResultadoBem = "Venda de «" + marcado.Descricao + "» desfeita: o bem voltou ao patrimônio.";
            Recarregar();
        }
        catch (Exception ex) { ResultadoBem = MensagemDeErroDaBase.Para(ex, "gravação"); }
    });

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdExcluirBem;
    /// <summary>Exclui o bem marcado — só quando ele não tem história.
    /// Confirmação em dois cliques: o primeiro avisa, o segundo (no mesmo bem)
    /// apaga.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand ExcluirBemCommand => _cmdExcluirBem ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var linha = Selecionada;
                if (linha == null)
                {
                    ResultadoBem = "Selecione na lista o bem a excluir.";
                    return;
                }
                // The first click only arms the deletion. A click on a different asset, or a
                // change of selection, starts over.
                if (_exclusaoPendente != linha.Id)
                {
                    _exclusaoPendente = linha.Id;
                    ResultadoBem = "Excluir «" + linha.Descricao + "»? Clique em «Excluir o bem» de novo para confirmar. "
                        + "Se ele foi vendido, use «Desfazer a venda» ou mantenha a história.";
                    return;
                }
                // Disarmed before the attempt, so a refused or failed deletion needs two more
                // clicks.
                _exclusaoPendente = null;
                if (!_bens.ExcluirSemHistoria(linha.Id))
                {
                    ResultadoBem = "Nada foi excluído: «" + linha.Descricao + "» tem financiamento, lançamento, fração declarada ou apuração ligados.";
                    return;
                }
                ResultadoBem = "«" + linha.Descricao + "» excluído.";
                // The backing field is cleared directly, so neither the setter side effects nor
                // the debt lookup run for a row that is gone.
                _selecionado = null;    // antes do Recarregar: senão ele reseleciona o bem excluído
                Recarregar();
            }
            catch (Exception ex) { ResultadoBem = MensagemDeErroDaBase.Para(ex, "gravação"); }
        });
    private long? _exclusaoPendente;
    private BemLinhaVM _selecionado;
    public ItemSelecionado Selecionado => _selecionado is { } b
        ? new ItemSelecionado("bem", b.Id, b.Descricao) : null;

    /// <summary>O TEXTO das perguntas sobre o bem no exterior.</summary>
    public const string TextoDaPerguntaDaAplicacao =
        "Este bem ou direito no exterior é aplicação financeira (depósito "
        + "remunerado, título, fundo, crédito a devedor no exterior, seguro "
        + "resgatável, derivativo e as outras operações financeiras da "
        + "Lei 14.754/2023, art. 3º, § 1º, I)?";
    public const string TextoDaPerguntaDaControlada =
        "A empresa é controlada por você no exterior (sozinho ou com pessoas "
        + "ligadas, mais de 50% do capital, ou o poder de decidir ou de eleger "
        + "a maioria dos administradores: Lei 14.754/2023, art. 5º, § 1º)?";

    // Respostas às perguntas do bem no exterior: nulo = sem resposta.
    private bool? _ehAplicacaoNoExterior;
    private bool? _ehControlada;

    public bool? EhAplicacaoNoExterior
    {
        get => _ehAplicacaoNoExterior;
        set { if (SetProperty(ref _ehAplicacaoNoExterior, value)) AtualizarEncaminhamento(); }
    }
    public bool? EhControlada
    {
        get => _ehControlada;
        set { if (SetProperty(ref _ehControlada, value)) AtualizarEncaminhamento(); }
    }
    public bool AplicacaoSim
    {
        get => _ehAplicacaoNoExterior == true;
        set { if (value) EhAplicacaoNoExterior = true; }
    }
    public bool AplicacaoNao
    {
        get => _ehAplicacaoNoExterior == false;
        set { if (value) EhAplicacaoNoExterior = false; }
    }
    public bool ControladaSim
    {
        get => _ehControlada == true;
        set { if (value) EhControlada = true; }
    }
    public bool ControladaNao
    {
        get => _ehControlada == false;
        set { if (value) EhControlada = false; }
    }

    /// <summary>
    /// True only when a code is chosen, the code is not fixed to Brazil, and the chosen country is
    /// not Brazil.
    /// </summary>
    private bool NoExteriorComCodigo =>
        _codigoDaReceita is { } c && !c.SempreNoBrasil && !NoBrasil;

    public bool PerguntaAplicacaoNoExterior =>
        NoExteriorComCodigo
        && _codigoDaReceita.Grupo is not ("01" or "02" or "03" or "04" or "06" or "07" or "08")
        && CodigoDeBensDaAjuda.Onde(_codigoDaReceita.GrupoECodigo, PaisEscolhido).Onde == OndeMoraOCodigo.PorCodigo;

    public bool PerguntaControladaNoExterior =>
        NoExteriorComCodigo && _codigoDaReceita.Grupo == "03";

    private void AvisarPerguntasDoCodigo()
    {
        foreach (var p in new[] { nameof(PerguntaAplicacaoNoExterior), nameof(PerguntaControladaNoExterior),
                                  nameof(PedeControlada), nameof(PedeJcp),
                                  nameof(AplicacaoSim), nameof(AplicacaoNao), nameof(ControladaSim), nameof(ControladaNao) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Antes de CRIAR o bem: as perguntas precisam ter resposta (ou
    /// não precisam ser feitas) e a data do JCP precisa ser válida — nada meio
    /// gravado.
    /// </summary>
    private string RecusaDasPerguntasDoCodigo()
    {
        // Refuses before anything is written, so a per-code item never goes in without this
        // answer.
        if (PerguntaAplicacaoNoExterior && _ehAplicacaoNoExterior is null)
            return "Responda se o bem ou direito no exterior é aplicação financeira: a "
                + "resposta decide onde ele é registrado (Lei 14.754/2023, art. 3º). Nada foi gravado.";
        // An empty JCP date is allowed. Only a date that is typed and cannot be read stops the
        // save.
        if (PedeJcp && DataDoJcp.Trim().Length > 0 && Vocabulario.DataDoDominio.LerParaIso(DataDoJcp) is null)
            return "Data marcada para o pagamento inválida: «" + DataDoJcp + "». Use o formato "
                + "dd/mm/aaaa. Nada foi gravado.";
        return null;
    }

    /// <summary>
    /// Grava as respostas logo depois de criado o bem por código: a
    /// classificação (bem no exterior sem aplicação financeira, ou participação
    /// controlada com o regime) ou, no 99.07, a ação, a data e o JCP a receber.
    /// Devolve o trecho que descreve o que foi gravado.
    /// </summary>
    private string GravarRespostasDoCodigo(long itemId, decimal valorDoAno)
    {
        var repo = new BemPorCodigoRepository(_conn);
        // "bem" is recorded only for an explicit NO. A YES never reaches this point, because a YES
        // moves the code to another screen.
        if (PerguntaAplicacaoNoExterior && _ehAplicacaoNoExterior == false)
            repo.DefinirClassificacao(itemId, "bem", null);
        if (PedeControlada)
        {
            // A controlled company returns early: the JCP part below never runs for it.
            repo.DefinirClassificacao(itemId, "controlada", RegimeEscolhido?.Chave);
            // Depois de gravar, o documento e a resposta se apagam.
            PcNif = ""; EhControlada = null; return
                " Marcada como participação em entidade controlada no exterior"
                + (RegimeEscolhido?.Chave == null ? "" : ", com o regime informado (" + RegimeEscolhido.Rotulo + ")")
                + ": o BRABELIX não calcula o imposto da controlada.";
        }
        if (!PedeJcp) return "";
        var data = Vocabulario.DataDoDominio.LerParaIso(DataDoJcp);
        var ativoId = AcaoDoJcp?.Id;
        long? previstoId = null;
        var extra = "";
        // A payable-to-receive entry needs both a date and a positive year-end value. Otherwise
        // only the JCP fields are stored, with no forecast.
        if (data != null && valorDoAno > 0m)
        {
            // A conta: a escolhida, senão a da última operação da ação.
            var contaCarteira = ContaDoJcp?.Id ?? (ativoId is { } a
                ? Dapper.SqlMapper.ExecuteScalar<long?>(_conn,
                    "SELECT o.conta_id FROM operacao o WHERE o.ativo_id=@a ORDER BY o.data DESC, o.id DESC LIMIT 1",
                    new { a })
                : null);
            if (contaCarteira is { } conta)
            {
                var ticker = ativoId is { } t1 ? Dapper.SqlMapper.ExecuteScalar<string>(_conn,
                    "SELECT ticker FROM ativo WHERE id=@ta", new { ta = t1 }) : null;
                var previsto = new PrevistoRepository(_conn).Inserir(Previsto.Novo(
                    "receber", conta, data, valorDoAno,
                    "JCP creditado e não pago"
                    + (ticker is null ? "" : " de " + ticker)
                    + " (Bens e Direitos 99.07): a receber"));
                // Liga o previsto à ação creditada.
                if (ativoId is { } codigo)
                    Dapper.SqlMapper.Execute(_conn,
                        "INSERT INTO provento_compromisso(chave, previsto_id, ativo_id, criado_em, tipo_sugerido, tipo_origem) "
                        + "VALUES(@chave, @pid, @aid, @agora, 'jcp', NULL)",
                        new { chave = "bpc9907|" + itemId, pid = previsto.Id, aid = codigo,
                              agora = PerfilDoProcesso.Relogio().Agora.ToString("O", System.Globalization.CultureInfo.InvariantCulture) });
                previstoId = previsto.Id;
                extra = $" A Agenda passa a ter o JCP a receber em {Vocabulario.DataDoDominio.ParaTela(data)}: recebido por lá, ele sai do patrimônio (conta uma vez só).";
            }
            else
                extra = " Para o JCP entrar na Agenda como a receber, escolha a ação (com a conta da corretora) ou a conta onde ele vai entrar.";
        }
        // Always stored, even without a date or forecast, so the item records which share the JCP
        // came from.
        repo.DefinirJcp(itemId, ativoId, data, previstoId);
        AcaoDoJcp = null; ContaDoJcp = null; DataDoJcp = "";
        return extra;
    }

    /// <summary>O texto que explica a venda de um bem do cadastro por código.</summary>
    public const string ExplicacaoDaVendaPorCodigo =
        "A venda ou a cessão do bem ou direito vai ao ganho de capital (Lei 7.713/1988, art. "
        + "3º, §§ 2º e 3º), com o questionário da isenção do pequeno valor (Lei 9.250/1995, art. 22). "
        + "O custo é o da declaração (a situação de 31/12 do ano anterior), se você não informar "
        + "outro. O saque da conta de apostas (06.02) e o recebimento do JCP (99.07) não são venda: "
        + "informe a situação 0,00.";

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdVenderPorCodigo;
    /// <summary>
    /// Venda do bem ou direito do cadastro por código: a data, o valor, a data
    /// de aquisição e, opcionalmente, o custo. A venda vai ao ganho de capital.
    /// </summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand VenderPorCodigoCommand => _cmdVenderPorCodigo ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var item = _itemPorCodigo
                    ?? throw new InvalidOperationException("Escolha na lista do cadastro por código o bem ou direito que foi vendido.");
                var dataIso = Vocabulario.DataDoDominio.LerParaIso(VendaPcData);
                if (dataIso == null)
                {
                    ResultadoBem = "Data da venda inválida: «" + VendaPcData + "». Use o formato dd/mm/aaaa.";
                    return;
                }
                var custoIso = Vocabulario.DataDoDominio.LerParaIso(VendaPcAquisicao);
                if (custoIso == null)
                {
                    ResultadoBem = "Data de aquisição inválida: «" + VendaPcAquisicao + "». Use o formato dd/mm/aaaa.";
                    return;
                }
                var lidoValor = DinheiroDigitado.Ler(VendaPcValor);
                // Unlike the other sales, zero is accepted here, because the explanatory text asks
                // for 0,00 when a withdrawal or JCP receipt is not a sale.
                if (!lidoValor.EhOk) { ResultadoBem = lidoValor.Mensagem ?? "Valor da venda inválido: «" + VendaPcValor + "»."; return; }
                decimal? custo = null;
                // An empty cost becomes null, meaning the cost is the one from the declaration.
                if (!string.IsNullOrWhiteSpace(VendaPcCusto))
                {
                    var lidoCusto = DinheiroDigitado.Ler(VendaPcCusto);
                    if (!lidoCusto.EhOk) { ResultadoBem = lidoCusto.Mensagem ?? "Custo inválido: «" + VendaPcCusto + "»."; return; }
                    custo = lidoCusto.Valor;
                }
                var bemId = new VendaDoBemPorCodigo(_conn).Vender(
                    item.Id, dataIso, lidoValor.Valor, custoIso, custo, _hoje,
                    // A opção de balcão só vale onde ela é perguntada.
                    PedeBalcao && VendaPcBalcao);
                DefinirLinkDoGcap($"tela.gcap?comp={dataIso[..7]}&bem={bemId}");
                ResultadoBem = $"«{item.Discriminacao}» vendido por {lidoValor.Valor.ToString("N2", BrPc)} em {Vocabulario.DataDoDominio.ParaTela(dataIso)}. A venda está em IRPF › Ganho de capital (GCAP), "
                    + "com o questionário da isenção; na ficha Bens e Direitos do ano da venda, a linha diz «VENDIDO».";
                VendaPcData = ""; VendaPcValor = ""; VendaPcAquisicao = ""; VendaPcCusto = ""; VendaPcBalcao = false;
                Recarregar();
            }
            catch (InvalidOperationException ex) { ResultadoBem = ex.Message; }
            catch (Exception ex) { ResultadoBem = "Não deu para registrar a venda: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        });

    /// <summary>Os grupos da Tabela de Bens, como no programa da Receita.</summary>
    public IReadOnlyList<GrupoDeBens> GruposDaReceita => CodigoDeBensDaAjuda.Grupos;
    /// <summary>Ao trocar o grupo, a lista de códigos troca e o código escolhido
    /// se limpa.</summary>
    public GrupoDeBens GrupoDaReceita
    {
        get => _grupoDaReceita;
        set
        {
            // Runs only on an actual change, so choosing the same group again keeps the chosen
            // code.
            if (!SetProperty(ref _grupoDaReceita, value)) return;
            CodigosDoGrupo = CodigoDeBensDaAjuda.DoGrupo(value?.Grupo);
            OnPropertyChanged(nameof(CodigosDoGrupo));
            // Clearing the code also recomputes the routing through the CodigoDaReceita setter.
            CodigoDaReceita = null;
        }
    }

    /// <summary>O código dentro do grupo. Ao escolher um, o encaminhamento se
    /// decide: nesta lista, em outra tela ou no cadastro por código.</summary>
    public CodigoDeBem CodigoDaReceita
    {
        get => _codigoDaReceita;
        set { if (SetProperty(ref _codigoDaReceita, value)) AtualizarEncaminhamento(); }
    }

    /// <summary>
    /// Os códigos do grupo escolhido.
    /// </summary>
    public IReadOnlyList<CodigoDeBem> CodigosDoGrupo { get; private set; } = Array.Empty<CodigoDeBem>();

    /// <summary>Os países da tabela do programa da Receita: Brasil no topo, o
    /// resto em ordem alfabética.</summary>
    public IReadOnlyList<PaisOpcao> PaisesDoBem { get; } = Vocabulario.Paises.Todos
        .OrderBy(p => p.Item1 == "105" ? 0 : 1)
        .ThenBy(p => p.Item2, StringComparer.Create(CultureInfo.GetCultureInfo("pt-BR"), ignoreCase: true))
        .Select(p => new PaisOpcao(p.Item1, p.Item2)).ToList();
    /// <summary>
    /// Defaults lazily to the first country, which is Brasil because of the ordering above.
    /// </summary>
    public PaisOpcao PaisDoBem { get => _paisDoBem ??= PaisesDoBem[0]; set { if (SetProperty(ref _paisDoBem, value)) AtualizarEncaminhamento(); } }
    private PaisOpcao _paisDoBem;
    /// <summary>
    /// O país do bem: o Brasil quando o código é sempre no Brasil, senão o
    /// escolhido (Brasil se nenhum).
    /// </summary>
    private string PaisEscolhido => (_codigoDaReceita?.SempreNoBrasil ?? false)
        ? "105" : (PaisDoBem?.Codigo ?? "105");
    private bool NoBrasil => PaisEscolhido == "105";
    public bool TemCodigoEscolhido => _codigoDaReceita is not null;
    /// <summary>
    /// Without a routing, the code counts as belonging to this list, so creating an asset without a
    /// code remains possible.
    /// </summary>
    public bool CodigoNaListaDeBens => _encaminhamento is null
                                       || _encaminhamento.Onde == OndeMoraOCodigo.Bens;
    public bool CodigoEmOutraTela => _encaminhamento?.Onde == OndeMoraOCodigo.OutraTela;
    public bool CodigoPorCodigo => _encaminhamento?.Onde == OndeMoraOCodigo.PorCodigo;
    public bool TemAlternativaDoCodigo => _encaminhamento?.RotaAlternativa is not null;
    public bool PaisFixo => _codigoDaReceita?.SempreNoBrasil ?? false;
    public string VozDoCodigo => _codigoDaReceita is { } c && _encaminhamento is { } e
        ? $"Grupo {c.Grupo} · Código {c.Codigo} — {c.Nome} (Ajuda do IRPF 2026, p. {c.Pagina}). "
          + (e.Onde switch
          {
              OndeMoraOCodigo.Bens =>
                  "Preencha a descrição, a data, o custo e o titular: o bem entra nesta lista e no Espelho com este código.",
              OndeMoraOCodigo.OutraTela =>
                  "No BRABELIX este código mora em " + e.Tela + ": o registro é lá, e o Espelho o põe na ficha Bens e Direitos com o código da declaração.",
              _ => "Este código entra no cadastro por código: informe a discriminação e a situação em 31/12, e o Espelho o põe na ficha Bens e Direitos com este código.",
          }) : "";
    public string FraseDaAlternativa => _encaminhamento?.FraseAlternativa ?? "";
    /// <summary>O rótulo dos botões que abrem a tela do código e a alternativa.</summary>
    public string RotuloAbrirTelaDoCodigo => _encaminhamento?.Tela is { } t ? "Abrir " + t : "";
    public string RotuloAbrirAlternativa => _encaminhamento?.TelaAlternativa is { } t ? "Abrir " + t : "";

    public string DicaDaDiscriminacao => _codigoDaReceita is { Discriminar: { Length: > 0 } texto }
        ? "A Tabela da Receita pede: " + texto + "." : "";
    /// <summary>O documento (CPF/CNPJ) que o programa pede em parte dos códigos,
    /// para bens no Brasil.</summary>
    public bool PedeDocumento => _codigoDaReceita is { Documento: not DocumentoDoCodigo.Nenhum } && NoBrasil;
    public string RotuloDoDocumento => _codigoDaReceita?.Documento == DocumentoDoCodigo.CpfOuCnpj
        ? "CPF ou CNPJ" : "CNPJ";
    public string DicaDoDocumento => _codigoDaReceita is { } c && PedeDocumento
        ? (c.DocumentoObrigatorio
            ? "Obrigatório neste código no programa da Receita (Ajuda do IRPF 2026, p. 183)."
            : "Opcional neste código.")
        : "";

    private EncaminhamentoDoCodigo _encaminhamento;
    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdAbrirTelaDoCodigo;
    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdAbrirAlternativa;
    // As respostas às perguntas do exterior mudam onde o código mora.
    private EncaminhamentoDoCodigo EncaminhamentoPelaResposta(EncaminhamentoDoCodigo e)
    {
        // The answers can only override the table's routing. With no routing or no code, the
        // table's answer stands as it is.
        if (e is null || _codigoDaReceita is null) return e;
        // Participação controlada no exterior: vai ao cadastro por código.
        if (PerguntaControladaNoExterior)
        {
            // Until a YES is given, the code keeps the table's routing.
            if (_ehControlada != true) return e;
            return new EncaminhamentoDoCodigo(OndeMoraOCodigo.PorCodigo, null, null, null, null, null);
        }
        // Aplicação financeira no exterior: mora na tela do exterior.
        if (PerguntaAplicacaoNoExterior && _ehAplicacaoNoExterior == true)
            return new EncaminhamentoDoCodigo(OndeMoraOCodigo.OutraTela,
                "tela.exterior", CodigoDeBensDaAjuda.CaminhoNoMenu("tela.exterior"),
                null, null, null);
        return e;
    }

    private void AtualizarEncaminhamento()
    {
        // The table's routing is recomputed from scratch on every change, so a withdrawn answer
        // falls back to the table instead of keeping an old override.
        _encaminhamento = _codigoDaReceita is { } c
            ? CodigoDeBensDaAjuda.Onde(c.GrupoECodigo, PaisEscolhido) : null;
        _encaminhamento = EncaminhamentoPelaResposta(_encaminhamento);
        // Código desta lista: o grupo do cadastro acompanha o código.
        if (_encaminhamento?.Onde == OndeMoraOCodigo.Bens && _codigoDaReceita is { } codigo)
            NovoGrupo = codigo.Grupo == "01" ? 0 : codigo.Grupo == "02" ? 1 : 2;
        foreach (var p in new[] { nameof(TemCodigoEscolhido), nameof(CodigoNaListaDeBens), nameof(CodigoEmOutraTela),
                                  nameof(CodigoPorCodigo), nameof(TemAlternativaDoCodigo), nameof(VozDoCodigo),
                                  nameof(FraseDaAlternativa), nameof(RotuloAbrirTelaDoCodigo), nameof(RotuloAbrirAlternativa),
                                  nameof(DicaDaDiscriminacao), nameof(PedeDocumento), nameof(RotuloDoDocumento),
                                  nameof(DicaDoDocumento), nameof(PaisFixo) })
            OnPropertyChanged(p);
        AvisarPerguntasDoCodigo();
    }

    /// <summary>Grava o código e o país no bem recém-criado, quando o código é
    /// desta lista.</summary>
    private void GuardarCodigoDoBemNovo(long bemId)
    {
        // The code and country are written only when the code belongs to this list. This is a
        // separate UPDATE after the insert.
        if (!CodigoNaListaDeBens || _codigoDaReceita is not { } codigo) return;
        Dapper.SqlMapper.Execute(_conn,
            "UPDATE bem SET grupo_codigo=@gc, pais=@pais WHERE id=@id",
            new { gc = codigo.GrupoECodigo, pais = PaisEscolhido, id = bemId });
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand AbrirTelaDoCodigoCommand => _cmdAbrirTelaDoCodigo ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() => AbrirRota(_encaminhamento?.Rota));
    public CommunityToolkit.Mvvm.Input.RelayCommand AbrirAlternativaCommand => _cmdAbrirAlternativa ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() => AbrirRota(_encaminhamento?.RotaAlternativa));

    private void AbrirRota(string rota)
    {
        if (rota == null) return;
        // Without a navigator the user is told the menu path instead; any non-null return from
        // Navegar is shown as an error.
        var erro = Navegar == null
            ? "abra " + CodigoDeBensDaAjuda.CaminhoNoMenu(rota) + " pelo menu."
            : Navegar(rota);
        if (erro != null) ResultadoBem = "A tela não abriu: " + erro;
    }

    // O regime da participação controlada no exterior: o usuário escolhe, e sem
    // escolha fica «não informado».
    public IReadOnlyList<RegimeOpcao> RegimesDaControlada { get; } =
        new[] { new RegimeOpcao(null, "não informado") }
            .Concat(RegimeDaControlada.Opcoes.Select(o => new RegimeOpcao(o.Item1, o.Item2)))
            .ToList();
    public RegimeOpcao RegimeEscolhido { get => _regime ??= RegimesDaControlada[0]; set => SetProperty(ref _regime, value); }
    private RegimeOpcao _regime;
    /// <summary>A participação é controlada no exterior: a pergunta foi feita e
    /// a resposta foi SIM.</summary>
    public bool PedeControlada => PerguntaControladaNoExterior && _ehControlada == true;
    public string PcNif { get => _pcNif; set => SetProperty(ref _pcNif, value); }
    private string _pcNif = "";

    /// <summary>
    /// O documento do exterior digitado, só quando a controlada é pedida.
    /// </summary>
    private string DocumentoDoExterior() =>
        PedeControlada && PcNif.Trim().Length > 0 ? PcNif.Trim() : null;

    /// <summary>O JCP creditado e não pago (código 99.07 do cadastro por código).</summary>
    public bool PedeJcp => _codigoDaReceita?.GrupoECodigo == "99.07" && CodigoPorCodigo;
    /// <summary>As ações do cadastro, para dizer de que ação veio o JCP.</summary>
    public IReadOnlyList<AtivoOpcao> AcoesDoJcp => new AtivoRepository(_conn).Listar()
        .Where(a => a.Classe == "acao" || a.Classe == "unit")
        .OrderBy(a => a.Ticker, StringComparer.Ordinal)
        .Select(a => new AtivoOpcao(a.Id, a.Ticker + (a.Nome is { Length: > 0 } n ? " · " + n : "")))
        .Prepend(new AtivoOpcao(null, "sem ação na bolsa"))
        .ToList();
    /// <summary>As contas do usuário, para em que conta o JCP vai entrar (ele só
    /// vira «a receber» se souber onde).</summary>
    public IReadOnlyList<ContaOpcao> ContasDoJcp => new ContaRepository(_conn).Listar()
        .Where(c => c.Ativa)
        .Select(c => new ContaOpcao(c.Id, c.Nome))
        .Prepend(new ContaOpcao(null, "a conta da corretora da ação"))
        .ToList();
    public AtivoOpcao AcaoDoJcp { get => _acaoDoJcp; set => SetProperty(ref _acaoDoJcp, value); }
    private AtivoOpcao _acaoDoJcp;
    public ContaOpcao ContaDoJcp { get => _contaDoJcp; set => SetProperty(ref _contaDoJcp, value); }
    private ContaOpcao _contaDoJcp;
    /// <summary>Data do pagamento do JCP. Ao informar, o JCP entra na Agenda
    /// como A RECEBER.</summary>
    public string DataDoJcp { get => _dataDoJcp; set => SetProperty(ref _dataDoJcp, value); }
    private string _dataDoJcp = "";

    // Campos do cadastro por código.
    public string PcDiscriminacao { get => _pcDiscriminacao; set => SetProperty(ref _pcDiscriminacao, value); }
    private string _pcDiscriminacao = "";
    public string PcDocumento { get => _pcDocumento; set => SetProperty(ref _pcDocumento, value); }
    private string _pcDocumento = "";
    public string PcAnterior { get => _pcAnterior; set => SetProperty(ref _pcAnterior, value); }
    private string _pcAnterior = "";
    public string PcAtual { get => _pcAtual; set => SetProperty(ref _pcAtual, value); }
    private string _pcAtual = "";
    private string _pcAno = "";

    public string VendaPcData { get => _vpcData; set => SetProperty(ref _vpcData, value); }
    private string _vpcData = "";
    public string VendaPcValor { get => _vpcValor; set => SetProperty(ref _vpcValor, value); }
    private string _vpcValor = "";
    /// <summary>A data real de aquisição do bem vendido.</summary>
    public string VendaPcAquisicao { get => _vpcAquisicao; set => SetProperty(ref _vpcAquisicao, value); }
    private string _vpcAquisicao = "";
    /// <summary>O custo de aquisição, quando informado; vazio = o custo é o da
    /// declaração.</summary>
    public string VendaPcCusto { get => _vpcCusto; set => SetProperty(ref _vpcCusto, value); }
    private string _vpcCusto = "";
    private bool _vpcBalcao;

    /// <summary>Opção do usuário na venda de um item que pode ser venda de
    /// balcão; só vale quando <see cref="PedeBalcao"/>.</summary>
    public bool VendaPcBalcao { get => _vpcBalcao; set => SetProperty(ref _vpcBalcao, value); }

    /// <summary>A pergunta só aparece para item que pode ser venda de balcão e
    /// ainda não foi vendido.</summary>
    public bool PedeBalcao => _itemPorCodigo is { } i && VendaDoBemPorCodigo.PodeSerAcaoDeBalcao(i.Item) && i.Item.DataSaida is null;

    private BRABELIX.App.Services.GrupoDeBens _grupoDaReceita;
    private BRABELIX.App.Services.CodigoDeBem _codigoDaReceita;

    /// <summary>
    /// Cadastro de um bem pelo código da Tabela de Bens: discriminação,
    /// titular, país, documento e a situação em 31/12 do ano e do anterior.
    /// </summary>
    private void CriarPorCodigo()
    {
        try
        {
            ExigirEscrita();
            var grupo = CodigoDaReceita;   // o par grupo e código
            if (grupo is null || !CodigoPorCodigo)
            {
                ResultadoBem = "Escolha o grupo e o código do bem ou direito, como no programa da Receita.";
                return;
            }
            // Runs of whitespace, including line breaks, collapse to single spaces before the
            // length check. The 512-character limit therefore applies to the text that is actually
            // saved.
            var discriminacao = string.Join(' ', PcDiscriminacao.Split(
                (char[])null!, StringSplitOptions.RemoveEmptyEntries));
            if (discriminacao.Length == 0)
            {
                ResultadoBem = "Informe a discriminação: é o texto que vai à ficha Bens e Direitos."
                    + (DicaDaDiscriminacao.Length > 0 ? " " + DicaDaDiscriminacao : "");
                return;
            }
            // O campo do programa da Receita aceita até 512 caracteres: truncar sem dizer não.
            if (discriminacao.Length > 512)
            {
                ResultadoBem = $"A discriminação tem {discriminacao.Length} caracteres; "
                    + "o campo do programa da Receita aceita 512. Nada foi gravado.";
                return;
            }
            // Uses the same parsing as PcAno, so an empty field means the position's year.
            if (AnoDoCadastro is not int ano)
            {
                ResultadoBem = "Ano inválido: «" + PcAno + "». Use o ano-calendário com quatro dígitos, de 2010 a 2099.";
                return;
            }
            string documento = null;
            // Checked before the document, so an unanswered question stops the save first.
            var recusa = RecusaDasPerguntasDoCodigo();
            if (recusa != null) { ResultadoBem = recusa; return; }
            if (PedeDocumento)
            {
                if (string.IsNullOrWhiteSpace(PcDocumento))
                {
                    if (grupo.DocumentoObrigatorio)
                    {
                        ResultadoBem = $"Informe o {RotuloDoDocumento}: o programa da Receita o exige no código {grupo.GrupoECodigo} (Ajuda do IRPF 2026, p. 183). Nada foi gravado.";
                        return;
                    }
                    // Facultativo e em branco: o documento fica de fora.
                }
                else
                {
                    var doc = Vocabulario.DocumentoFiscal.Validar(PcDocumento);
                    if (!doc.Valido)
                    {
                        ResultadoBem = RotuloDoDocumento + " inválido: «" + PcDocumento.Trim() + "». Confira os números. Nada foi gravado.";
                        return;
                    }
                    // A valid CPF is refused where the code accepts only a CNPJ; a code that
                    // accepts "CPF ou CNPJ" takes either.
                    if (grupo.Documento == DocumentoDoCodigo.Cnpj
                        && doc.Tipo != Vocabulario.TipoDeDocumento.Cnpj)
                    {
                        ResultadoBem = "O código " + grupo.GrupoECodigo + " pede o CNPJ (14 caracteres), não o CPF (Ajuda do IRPF 2026, p. 183). Nada foi gravado.";
                        return;
                    }
                    documento = doc.Normalizado;
                }
            }
            var anterior = LerValorOpcional(PcAnterior, RotuloDoAnterior, out var erroAnt);
            var atual = LerValorOpcional(PcAtual, RotuloDoAtual, out var erroAtu);
            if (erroAnt is not null || erroAtu is not null)
            {
                ResultadoBem = (erroAnt ?? erroAtu) + " Nada foi gravado.";
                return;
            }
            // Com pessoas cadastradas, o titular é obrigatório.
            if (TemPessoas && PessoaDoBem is null)
            {
                ResultadoBem = "Escolha o titular: sem ele, o bem ou direito não entra na declaração de ninguém.";
                return;
            }
            var bens = new BemPorCodigoRepository(_conn);
            var item = bens.Inserir(BemPorCodigo.Novo(grupo.GrupoECodigo, discriminacao, PessoaDoBem?.Id,
                            PaisEscolhido, documento ?? DocumentoDoExterior(), null));
            // The previous year is written only when it is non-zero; zero or empty leaves that
            // year "not informed".
            if (anterior is { } anteriorValido && anteriorValido != 0m)
                bens.DefinirSituacao(item.Id, ano - 1, anteriorValido);
            // A situação do ano é sempre gravada; vazia vale zero.
            bens.DefinirSituacao(item.Id, ano, atual ?? 0m);
            var extra = GravarRespostasDoCodigo(item.Id, atual ?? 0m);
            ResultadoBem = $"«{discriminacao}» entrou no código {grupo.GrupoECodigo} ({grupo.Nome})"
                + (PessoaDoBem is { } pc ? ", de " + pc.Nome : "")
                + $": {(anterior ?? 0m).ToString("N2", BrPc)} em 31/12/{ano - 1} e {(atual ?? 0m).ToString("N2", BrPc)} em 31/12/{ano}. "
                + "Ele aparece na ficha Bens e Direitos do Espelho com este código." + extra;
            PcDiscriminacao = ""; PcDocumento = ""; PcAnterior = ""; PcAtual = "";
            // Only the per-code list is refreshed; the asset grid does not depend on this
            // registry.
            RecarregarPorCodigo();
        }
        catch (Exception ex) { ResultadoBem = "Não deu para gravar o bem ou direito: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    /// <summary>Trecho opcional: dinheiro digitado em pt-BR → valor; vazio = nulo.</summary>
    internal static decimal? LerValorOpcional(string texto, string rotulo, out string erro)
    {
        erro = null;
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var lido = DinheiroDigitado.Ler(texto);
        // Zero is accepted and negatives are refused. With no message from the parser, it reports
        // the field label as invalid.
        if (!lido.EhOk || lido.Valor < 0m) { erro = lido.Mensagem ?? rotulo + " inválida: «" + texto + "»."; return null; }
        return lido.Valor;
    }
    /// <summary>O ano-calendário do cadastro por código, de 2010 a 2099; nulo
    /// quando inválido.</summary>
    private int? AnoDoCadastro =>
        int.TryParse(PcAno, NumberStyles.None, CultureInfo.InvariantCulture, out var a)
        && a >= DeclaracaoDoAno.PrimeiroAno && a <= DeclaracaoDoAno.UltimoAno
            ? a : null;

    /// <summary>
    /// O ano a que o cadastro se refere; vazio = o ano da posição. É a chave
    /// dos cabeçalhos das duas colunas de situação.
    /// </summary>
    public string PcAno
    {
        // Empty falls back to the position's year, so it follows VerNaData until the user types a
        // year.
        get => _pcAno.Length > 0 ? _pcAno : Ano.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Trimmed and stored even if invalid. The labels then fall back to generic text and
            // the save refuses it.
            if (SetProperty(ref _pcAno, (value ?? "").Trim()))
            {
                OnPropertyChanged(nameof(RotuloDoAnterior));
                OnPropertyChanged(nameof(RotuloDoAtual));
            }
        }
    }

    /// <summary>Rótulo da situação em 31/12 do ano anterior ao do cadastro.</summary>
    public string RotuloDoAnterior
    {
        get
        {
            if (AnoDoCadastro is not int ano)
                return "Situação em 31/12 do ano anterior (R$)";
            return $"Situação em 31/12/{ano - 1} (R$)";
        }
    }
    public string RotuloDoAtual
    {
        get
        {
            if (AnoDoCadastro is not int ano)
                return "Situação em 31/12 do ano (R$)";
            return $"Situação em 31/12/{ano} (R$)";
        }
    }

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdCriarPorCodigoCommand;
    public CommunityToolkit.Mvvm.Input.RelayCommand CriarPorCodigoCommand => _cmdCriarPorCodigoCommand ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(CriarPorCodigo);

    // A lista do cadastro por código: os itens, a situação em 31/12 do ano
    // anterior e do ano da posição, e o item escolhido.

    public System.Collections.ObjectModel.ObservableCollection<BemPorCodigoLinhaVM> ItensPorCodigo { get; } = [];
    public bool TemItensPorCodigo => ItensPorCodigo.Count > 0;
    public string RotuloPcColunaAnterior => $"Em 31/12/{_ano - 1}";
    public string RotuloPcColunaAtual => $"Em 31/12/{_ano}";

    /// <summary>O item escolhido na lista: o foco da edição da situação e da exclusão.</summary>
    private BemPorCodigoLinhaVM _itemPorCodigo;
    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdInformarSituacao;
    public BemPorCodigoLinhaVM ItemPorCodigoSelecionado
    {
        get => _itemPorCodigo;
        set { if (SetProperty(ref _itemPorCodigo, value)) OnPropertyChanged(nameof(PedeBalcao)); }
    }

    /// <summary>O ano da situação a editar.</summary>
    public string SitAno { get => _sitAno; set => SetProperty(ref _sitAno, value); }
    private string _sitAno = "";
    /// <summary>O valor da situação no ano informado; VAZIO REMOVE a situação
    /// desse ano (volta a «não informada»).</summary>
    public string SitValor { get => _sitValor; set => SetProperty(ref _sitValor, value); }
    private string _sitValor = "";

    private void RecarregarPorCodigo()
    {
        // Items are rebuilt, so the selection is restored by Id. A deleted item leaves the
        // selection null.
        var idAntes = _itemPorCodigo?.Id;   // o item escolhido sobrevive pelo Id
        ItensPorCodigo.Clear();
        var bens = new BRABELIX.Data.Repositories.BemPorCodigoRepository(_conn);
        var situacoes = bens.Situacoes();
        var nomes = _pessoas.ListarTodas().ToDictionary(p => p.Id, p => p.Nome);
        foreach (var item in bens.Listar())
            ItensPorCodigo.Add(new BemPorCodigoLinhaVM(item,
                item.PessoaId is { } pid && nomes.TryGetValue(pid, out var nome) ? nome : null,
                situacoes.TryGetValue((item.Id, _ano - 1), out var anterior) ? anterior : null,
                situacoes.TryGetValue((item.Id, _ano), out var atual) ? atual : null));
        ItemPorCodigoSelecionado = ItensPorCodigo.FirstOrDefault(l => l.Id == idAntes);
        OnPropertyChanged(nameof(TemItensPorCodigo));
        OnPropertyChanged(nameof(RotuloPcColunaAnterior));
        OnPropertyChanged(nameof(RotuloPcColunaAtual));
        OnPropertyChanged(nameof(PcAno));
        OnPropertyChanged(nameof(RotuloDoAnterior));
        OnPropertyChanged(nameof(RotuloDoAtual));
    }

    /// <summary>Grava a situação do item escolhido em 31/12 de <see cref="SitAno"/>;
    /// valor vazio remove a situação desse ano (zero é valor, não erro).</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand InformarSituacaoCommand => _cmdInformarSituacao ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var item = _itemPorCodigo;
                if (item == null)
                {
                    ResultadoBem = "Escolha na lista do cadastro por código o bem ou direito cuja situação você quer informar.";
                    return;
                }
                if (!int.TryParse((SitAno ?? "").Trim(), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var ano) || ano < DeclaracaoDoAno.PrimeiroAno || ano > DeclaracaoDoAno.UltimoAno)
                {
                    ResultadoBem = "Ano inválido: «" + SitAno + "». Use o ano-calendário com quatro dígitos, de 2010 a 2099.";
                    return;
                }
                var bens = new BemPorCodigoRepository(_conn);
                // Empty removes the year's situation, while "0" stores zero. The two are kept
                // apart on purpose in what the user sees.
                if (string.IsNullOrWhiteSpace(SitValor))
                {
                    bens.RemoverSituacao(item.Id, ano);
                    ResultadoBem = $"A situação de «{item.Discriminacao}» em 31/12/{ano} foi tirada: o ano volta a «não informada».";
                }
                else
                {
                    var lido = DinheiroDigitado.Ler(SitValor);
                    if (!lido.EhOk || lido.Valor < 0m)
                    {
                        ResultadoBem = (lido.Mensagem ?? "Valor inválido: «" + SitValor + "».") + " Nada foi gravado.";
                        return;
                    }
                    bens.DefinirSituacao(item.Id, ano, lido.Valor);
                    ResultadoBem = $"«{item.Discriminacao}»: {lido.Valor.ToString("N2", BrPc)} em 31/12/{ano}.";
                }
                SitValor = "";
                RecarregarPorCodigo();
            }
            catch (Exception ex) { ResultadoBem = "Não deu para gravar a situação: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        });

    private CommunityToolkit.Mvvm.Input.RelayCommand _cmdExcluirPorCodigo;
    /// <summary>Exclui um item do cadastro por código, com as situações de todos
    /// os anos. Um item vendido não é excluído.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand ExcluirPorCodigoCommand => _cmdExcluirPorCodigo ??=
        new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
        {
            try
            {
                ExigirEscrita();
                var item = _itemPorCodigo;
                if (item == null)
                {
                    ResultadoBem = "Escolha na lista do cadastro por código o bem ou direito que você quer excluir.";
                    return;
                }
                // Sold items keep their yearly situations, so the sale does not lose its history.
                if (item.Item.DataSaida is string venda)
                {
                    ResultadoBem = $"«{item.Discriminacao}» foi vendido em {Vocabulario.DataDoDominio.ParaTela(venda)}: "
                        + "o item fica, com as situações de antes da venda. Nada foi excluído.";
                    return;
                }
                new BemPorCodigoRepository(_conn).Excluir(item.Id);
                ResultadoBem = $"«{item.Discriminacao}» ({item.CodigoFmt}) foi excluído, com as situações de todos os anos: ele sai da ficha Bens e Direitos.";
                ItemPorCodigoSelecionado = null;
                RecarregarPorCodigo();
            }
            catch (Exception ex) { ResultadoBem = "Não deu para excluir: " + MensagemDeErroDaBase.Para(ex, "gravação"); }
        });

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    private static readonly System.Globalization.CultureInfo BrPc = new("pt-BR");

    /// <summary>
    /// Cadastra um bem com descrição, data de aquisição, grupo, titular,
    /// empresa (no bem de participação) e custo de aquisição.
    /// </summary>
    private void CriarBem()
    {
        try
        {
            ExigirEscrita();
            var descricao = NovaDescricao.Trim();
            if (descricao.Length == 0)
            {
                ResultadoBem = "Informe a descrição do bem (por exemplo, «Apartamento da Rua X»).";
                return;
            }
            if (NovoGrupo < 0)
            {
                ResultadoBem = "Escolha o grupo e o código do bem, como no programa da Receita: o grupo muda o imposto (imóvel tem reduções na venda).";
                return;
            }
            var data = Vocabulario.DataDoDominio.LerParaIso(NovaData);
            if (data == null)
            {
                ResultadoBem = "Data de aquisição inválida: «" + NovaData + "». Use o formato dd/mm/aaaa.";
                return;
            }
            var custo = DinheiroDigitado.Ler(NovoCusto);
            // A zero cost is accepted, with a warning in the message, but no cost component is
            // created for it.
            if (!custo.EhOk || custo.Valor < 0m)
            {
                ResultadoBem = custo.Mensagem ?? "Custo de aquisição inválido: «" + NovoCusto + "».";
                return;
            }
            // The index order here must match GruposDirpf: 0 is imóvel and 1 is móvel; any other
            // value is participação.
            var tipo = NovoGrupo switch { 0 => "imovel", 1 => "movel", _ => "participacao" };
            // Bem de participação: com empresas cadastradas, a empresa das quotas é obrigatória.
            if (tipo == "participacao" && EmpresaDoBem == null && EmpresasDoBem.Count > 0)
            {
                ResultadoBem = "Escolha a empresa das quotas: os aportes e as devoluções de capital dela somam e abatem no Espelho.";
                return;
            }
            if (TemPessoas && PessoaDoBem == null)
            {
                ResultadoBem = "Escolha o titular do bem: sem ele, o bem não entra na declaração de ninguém.";
                return;
            }
            var bemNovo = _bens.Inserir(Bem.Novo(
                descricao, data, tipo,
                PessoaDoBem?.Id,
                tipo == "participacao" ? EmpresaDoBem?.Id : null));
            // The code is saved right after the insert, before the cost. A failure in either step
            // leaves the asset without that piece.
            GuardarCodigoDoBemNovo(bemNovo.Id);
            if (custo.Valor > 0m)
                _componentes.Inserir(BemComponente.Novo(
                    bemNovo.Id, "custo_aquisicao", data, custo.Valor, null, null));
            ResultadoBem = $"Bem «{descricao}» cadastrado ({(CodigoDaReceita is { } c && CodigoNaListaDeBens ? "código " + c.GrupoECodigo + ", " + c.Nome : GruposDirpf[NovoGrupo])})"
                + $"{(PessoaDoBem is { } pc ? ", de " + pc.Nome : "")}"
                + $" — custo de aquisição {custo.Valor.ToString("N2", Br)} em {Vocabulario.DataDoDominio.ParaTela(data)}."
                + (custo.Valor == 0m ? " Custo ZERO: o ganho de capital sairá pelo valor cheio da venda." : "")
                + (PessoaDoBem is null ? " Sem pessoa: cadastre-a em Cadastros › Pessoas e dependentes e vincule o bem, senão ele não entra em declaração nenhuma." : "");
            // The date and group are kept on purpose, so similar assets can be entered in a row.
            NovaDescricao = ""; NovoCusto = "";
            Recarregar();
        }
        catch (Exception ex) { ResultadoBem = "Não deu para cadastrar: " + ex.Message; }
    }

    /// <summary>Pessoa oferecida como titular ou empresa do bem.</summary>
    public sealed record PessoaOpcao(long Id, string Nome)
    {
        public override string ToString() => Nome;
    }

    /// <summary>Destino de uma troca de dono: uma pessoa cadastrada, ou fora (nulo).</summary>
    public sealed record DestinoDoacaoOpcao(long? PessoaId, string Rotulo)
    {
        public override string ToString() => Rotulo;
    }

    /// <summary>Bem ativo que pode entrar no lugar de um bem dado na compra.</summary>
    public sealed record BemDaTrocaOpcao(long Id, string Rotulo)
    {
        public override string ToString() => Rotulo;
    }

    /// <summary>Regime da participação controlada no exterior (Chave nula = não informado).</summary>
    public sealed record RegimeOpcao(string Chave, string Rotulo)
    {
        public override string ToString() => Rotulo;
    }

    /// <summary>Ação do cadastro para o JCP (Id nulo = sem ação na bolsa).</summary>
    public sealed record AtivoOpcao(long? Id, string Rotulo)
    {
        public override string ToString() => Rotulo;
    }

    /// <summary>Conta onde o JCP vai entrar (Id nulo = a conta da corretora da ação).</summary>
    public sealed record ContaOpcao(long? Id, string Rotulo)
    {
        public override string ToString() => Rotulo;
    }

    /// <summary>País da tabela do programa da Receita, com o código que vai à declaração.</summary>
    public sealed record PaisOpcao(string Codigo, string Nome)
    {
        public override string ToString() => Codigo + " – " + Nome;
    }
}
