using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A carteira de criptoativos: a posição atual de cada ativo por custódia (quantidade e preço
/// médio), o lançamento, a edição e a exclusão de operações e as cotações (manual ou buscadas).
/// </summary>
public sealed partial class CriptoListaViewModel : ViewModelBase, BRABELIX.App.Services.IOfereceSelecao
{
    private readonly SqliteConnection _conn;
    private readonly CriptoAtivoRepository _ativos;
    private readonly CriptoPosicaoService _posicoes;
    private readonly CriptoOperacaoRepository _operacoes;
    private readonly BRABELIX.App.Services.ICotacaoB3Fonte? _fonteCotacoes;
    private readonly string _hojeIso;
    private readonly string? _agoraIso;
    private readonly BRABELIX.App.Services.IPedidoDeCotacao? _pedido;

    /// <summary>O pedido de cotação feito ao criar um ativo novo no registro.</summary>
    public Task<string>? UltimoPedido { get; private set; }


    /// <param name="pedido">Quem pede a cotação dos pares em reais.</param>
    public CriptoListaViewModel(SqliteConnection conn, BRABELIX.App.Services.ICotacaoB3Fonte? fonteCotacoes = null, string? hojeIso = null, string? agoraIso = null, BRABELIX.App.Services.IPedidoDeCotacao? pedido = null)
    {
        _conn = conn;
        _pedido = pedido;
        _fonteCotacoes = fonteCotacoes;
        // An explicit today date can be passed in. Without one, the local date is used in ISO
        // form, and all positions and fetches are dated by it.
        _hojeIso = hojeIso ?? DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        _agoraIso = agoraIso;
        _ativos = new CriptoAtivoRepository(conn);
        _posicoes = new CriptoPosicaoService(conn);
        _operacoes = new CriptoOperacaoRepository(conn);

        PessoasDaOperacao = new PessoaRepository(conn).Listar();
        RotulosDePessoaDaOperacao = new[] { "Sem titular informado" }
            .Concat(PessoasDaOperacao.Select(p => p.Nome)).ToList();
        // With exactly one person registered, that person is preselected (index 1), so the
        // mandatory-owner rule never blocks. With none or several, the selector starts at "no
        // owner".
        if (PessoasDaOperacao.Count == 1) _pessoaDaOperacao = 1;
        Recarregar();
    }

    /// <summary>
    /// Opções do combo de custódia; a última deixa o regime indeterminado até ser informada.
    /// </summary>
    public IReadOnlyList<CustodiaOpcao> Custodias { get; } = CustodiaCripto.Todas
        .Select(c => new CustodiaOpcao(c, CustodiaCripto.Rotulo(c)))
        .Append(new CustodiaOpcao(null, "não sei ainda — regime fica indeterminado até informar"))
        .ToList();

    /// <summary>Preenche a custódia das operações do ativo que não a têm; devolve quantas.</summary>
    public int PreencherCustodia(long criptoAtivoId, string custodia)
    {
        ExigirEscrita();
        var n = _operacoes.PreencherCustodiaVazia(criptoAtivoId, custodia);
        Recarregar();
        return n;
    }

    // ---- Pessoa do registro ----
    //
    // A apuração de cripto é por pessoa: com mais de um cadastrado, a escolha é obrigatória
    // (sem dono a operação fica fora da apuração de quem fez a venda).

    /// <summary>Pessoas cadastradas; o registro escolhe a de «esta operação».</summary>
    public IReadOnlyList<BRABELIX.Data.Domain.Pessoa> PessoasDaOperacao { get; private set; } =
        System.Array.Empty<BRABELIX.Data.Domain.Pessoa>();

    /// <summary>Rótulos do seletor: 0 sem dono, 1.. na ordem de <see cref="PessoasDaOperacao"/>.</summary>
    public IReadOnlyList<string> RotulosDePessoaDaOperacao { get; private set; } = new[] { "Sem titular informado" };

    public const string TipoLinhaDoExtrato = "extrato-cripto";


    /// <summary>As posições da carteira: uma linha por ativo e custódia.</summary>
    public ObservableCollection<CriptoLinhaVM> Linhas { get; } = new();

    /// <summary>A carteira não tem nenhum ativo.</summary>
    public bool Vazio => Linhas.Count == 0;

    /// <summary>«3 posições».</summary>
    public string QuantosFmt => Plural.De(Linhas.Count(l => l.Quantidade > 0), "posição", "posições");

    public string MensagemVazio =>
        "Nenhuma cripto cadastrada. Importe ou lance uma operação para a posição aparecer aqui.";

    public void Recarregar()
    {
        // The selected id is saved before Clear, because clearing the list drops the bound item.
        var idSel = _selecionada?.Id;
        Linhas.Clear();
        foreach (var a in _ativos.Listar())
        {
            // Uma linha por custódia: cada posição tem o seu preço médio e o seu regime, sem rateio.
            var posicoes = _posicoes.Posicoes(a.Id, _hojeIso);
            // The asset's total quantity across all custodies is repeated on each of its custody
            // lines.
            var totalDoAtivo = _posicoes.QuantidadeTotal(a.Id, _hojeIso);
            var exchanges = _operacoes.ExchangesDe(a.Id);
            var custodias = _operacoes.CustodiasDe(a.Id);
            // An asset with no open position still gets a single zero line, so it stays in the
            // list and can be selected.
            if (posicoes.Count == 0)
                Linhas.Add(new CriptoLinhaVM(a.Id, a.Simbolo, 0, 0, exchanges, custodias, null, 0));
            else
                foreach (var p in posicoes)
                    Linhas.Add(new CriptoLinhaVM(a.Id, a.Simbolo, p.Quantidade, p.PrecoMedio, exchanges, custodias, p.Custodia, totalDoAtivo));
        }
        if (idSel != null)
        {
            var id = idSel.Value;
            // Several lines can share an asset Id, one per custody, so the first line of that
            // asset is reselected. If the asset is gone, the selection becomes null.
            _selecionada = Linhas.FirstOrDefault(l => l.Id == id);
            OnPropertyChanged(nameof(Selecionada));
        }
        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(QuantosFmt));
        RecarregarOperacoes();
        OnPropertyChanged(nameof(Selecionado));
    }

    private CriptoLinhaVM? _selecionada;
    public CriptoLinhaVM? Selecionada { get => _selecionada; set { SetProperty(ref _selecionada, value); OnPropertyChanged(nameof(Selecionado)); RecarregarOperacoes(); } }

    public ItemSelecionado? Selecionado => _selecionada is null
        ? null
        : new ItemSelecionado("cripto_ativo", _selecionada.Id, _selecionada.Simbolo);

    private CustodiaOpcao? _custodiaOp;
    public CustodiaOpcao? CustodiaOp { get => _custodiaOp; set => SetProperty(ref _custodiaOp, value); }

    // ---- Pessoa da operação ----

    private int _pessoaDaOperacao;
    /// <summary>O índice do seletor (0 sem dono, 1.. pessoas).</summary>
    public int PessoaDaOperacao { get => _pessoaDaOperacao; set => SetProperty(ref _pessoaDaOperacao, value); }

    /// <summary>O dono da operação: o que o seletor aponta, ou <c>null</c> (sem dono).</summary>
    private long? DonoDaOperacao => _pessoaDaOperacao < 1 || _pessoaDaOperacao > PessoasDaOperacao.Count
        ? null
        : PessoasDaOperacao[_pessoaDaOperacao - 1].Id;

    /// <summary>As operações do ativo selecionado — a edição e a exclusão delas.</summary>
    public ObservableCollection<OperacaoCriptoLinhaVM> Operacoes { get; } = new();

    /// <summary>Tipos oferecidos no lançamento ("compra"/"venda").</summary>
    public IReadOnlyList<string> Tipos { get; } = new[] { "compra", "venda" };

    // ---- Lançamento de operação (manual) ----

    private string _novoTipo = "compra";
    private string _novoSimbolo = "";
    private string _novaData = "";
    private string _novaQtde = "";
    private string _novoPreco = "";
    private string _novosCustos = "";
    private string _novaExchange = "";
    public string NovoTipo { get => _novoTipo; set => SetProperty(ref _novoTipo, value); }
    public string NovoSimbolo { get => _novoSimbolo; set => SetProperty(ref _novoSimbolo, value); }
    public string NovaData { get => _novaData; set => SetProperty(ref _novaData, value); }
    public string NovaQtde { get => _novaQtde; set => SetProperty(ref _novaQtde, value); }
    public string NovoPreco { get => _novoPreco; set => SetProperty(ref _novoPreco, value); }
    public string NovosCustos { get => _novosCustos; set => SetProperty(ref _novosCustos, value); }
    public string NovaExchange { get => _novaExchange; set => SetProperty(ref _novaExchange, value); }

    // ---- Edição e exclusão de operação ----

    /// <summary>Há operações para esta linha — a área de editar/excluir só aparece quando há.</summary>
    public bool TemOperacoes => Operacoes.Count > 0;

    /// <summary>O título da área de operações: de qual cripto.</summary>
    public string TituloOperacoes => _selecionada is { } sel ? $"Operações de {sel.Simbolo}" : "";

    /// <summary>O id da operação que o botão «Registrar» está corrigindo; <c>null</c> = lançamento novo.</summary>
    public long? EditandoOperacaoId { get; private set; }
    public bool EditandoOperacao => EditandoOperacaoId is not null;

    /// <summary>O rótulo do botão do lançamento: cadastrar ou gravar a edição.</summary>
    public string RotuloRegistrar => EditandoOperacao ? "Gravar a edição" : "Registrar a operação";

    private void RecarregarOperacoes()
    {
        Operacoes.Clear();
        if (_selecionada is { } ativo)
            foreach (var o in _operacoes.PorAtivo(ativo.Id))
                Operacoes.Add(new OperacaoCriptoLinhaVM(o.Id, o.Tipo, o.Data, o.Quantidade, o.PrecoUnitario, o.Custos, o.Custodia));
        OnPropertyChanged(nameof(TemOperacoes));
        OnPropertyChanged(nameof(TituloOperacoes));
    }

    private void NotificarEdicaoOperacao()
    {
        foreach (var p in new[] { nameof(EditandoOperacaoId), nameof(EditandoOperacao), nameof(RotuloRegistrar) })
            OnPropertyChanged(p);
    }

    private void CancelarEdicaoOperacao()
    {
        EditandoOperacaoId = null;
        NotificarEdicaoOperacao();
    }

    private RelayCommand<long?>? _cmdEditarOperacaoCommand;

    /// <summary>
    /// Passa uma operação para a correção: o formulário de lançamento vem preenchido com ela
    /// e o botão «Registrar» passa a gravar a alteração em vez de criar outra operação.
    /// O símbolo fica preso à carteira: uma operação não migra de ativo.
    /// </summary>
    public RelayCommand<long?> EditarOperacaoCommand => _cmdEditarOperacaoCommand ??= new RelayCommand<long?>(id =>
    {
        if (id is not { } operacaoId || _selecionada is null) return;
        var o = _operacoes.Obter(operacaoId);
        if (o is null)
        {
            DizerRegistro("Esta operação não está mais na base.");
            RecarregarOperacoes();
            return;
        }
        // The symbol comes from the selected line, not from the operation, so saving cannot move
        // the operation to another asset.
        NovoSimbolo = _selecionada.Simbolo;
        NovoTipo = o.Tipo;
        NovaData = DataDoDominio.ParaTela(o.Data);
        // Up to 18 decimals are kept without trailing zeros, so reading the field back returns the
        // same quantity.
        NovaQtde = o.Quantidade.ToString("0.##################", BrVoz);
        // At least two decimals are shown, and up to 20 are kept, for fractional prices.
        NovoPreco = o.PrecoUnitario.ToString("0.00################", BrVoz);
        // Zero costs are shown as an empty field, which reads back as zero on save.
        NovosCustos = o.Custos > 0 ? o.Custos.ToString("N2", BrVoz) : "";
        NovaExchange = o.Exchange ?? "";
        // If the stored custody code has no matching option, the combo is left empty (null), which
        // saves as no custody.
        CustodiaOp = Custodias.FirstOrDefault(c => c.Codigo == o.Custodia);
        // A pessoa da operação: o que está guardado vira o seletor —
        // salvar de novo sem mudar nada mantém o mesmo dono.
        PessoaDaOperacao = o.PessoaId is { } dono
            ? PessoasDaOperacao.Select((p, i) => (p, i)).Where(x => x.p.Id == dono).Select(x => x.i + 1).FirstOrDefault()
            : 0;
        // If the stored owner is no longer in the list, FirstOrDefault returns 0 and the selector
        // falls back to "no owner".
        EditandoOperacaoId = o.Id;
        NotificarEdicaoOperacao();
        DizerRegistro($"Editando a {o.Tipo} de {DataDoDominio.ParaTela(o.Data)} — altere os campos e clique «Gravar a edição».");
    });

    private RelayCommand? _cmdCancelarEdicaoOperacaoCommand;

    /// <summary>Larga a correção — volta o «Registrar» a ser um lançamento novo, vazio.</summary>
    public RelayCommand CancelarEdicaoOperacaoCommand => _cmdCancelarEdicaoOperacaoCommand ??= new RelayCommand(() =>
    {
        CancelarEdicaoOperacao();
        NovaQtde = ""; NovoPreco = ""; NovosCustos = "";
        DizerRegistro("Edição cancelada — nada foi alterado.");
    });

    private RelayCommand<long?>? _cmdExcluirOperacaoCommand;

    /// <summary>
    /// Exclui uma operação e, se houver, o lançamento do dinheiro na conta ligado a ela.
    /// Uma compra (ou transferência) que sustenta vendas posteriores não pode sair: a exclusão
    /// é ensaiada antes e fica recusada se deixar a quantidade negativa em alguma data.
    /// </summary>
    public RelayCommand<long?> ExcluirOperacaoCommand => _cmdExcluirOperacaoCommand ??= new RelayCommand<long?>(id =>
    {
        if (id is not { } operacaoId) return;
        try
        {
            ExigirEscrita();
            var o = _operacoes.Obter(operacaoId);
            if (o is null)
            {
                DizerRegistro("Esta operação não está mais na base.");
                RecarregarOperacoes();
                return;
            }
            // Ensaio da exclusão: a custódia de origem e, havendo, a de destino não podem ficar com buraco.
            bool sustentaVendas = false;
            // Only a purchase or transfer is rehearsed, because removing either can leave later
            // sales uncovered. The delete runs inside a rehearsal and its result decides the
            // refusal, so the real deletion happens only after it. A transfer is checked at the
            // destination as well as the origin.
            if (o.Tipo is "compra" or "transferencia")
                sustentaVendas = Atomico.Ensaiar(_conn, "ensaio_cripto", () =>
                {
                    Dapper.SqlMapper.Execute(_conn, "DELETE FROM cripto_operacao WHERE id=@i", new { i = operacaoId });
                    if (!_posicoes.SemBuraco(o.CriptoAtivoId, o.Custodia, o.PessoaId)) return true;
                    return o.CustodiaDestino is { } destino && !_posicoes.SemBuraco(o.CriptoAtivoId, destino, o.PessoaId);
                });
            if (sustentaVendas)
            {
                DizerRegistro($"Esta compra sustenta vendas posteriores na custódia {(o.Custodia is null ? "não-informada" : $"«{o.Custodia}»")} — excluí-la deixaria a quantidade NEGATIVA em alguma data (uma venda ficaria sem custo). Exclua ou ajuste as vendas primeiro.");
                return;
            }

            // The money leg tied to the operation is removed before the operation itself. The
            // returned flag only changes the wording of the message.
            bool cessaDivida = new PernaDoDinheiroService(_conn).ApagarPernaDaCripto(operacaoId);
            _operacoes.Remover(operacaoId);
            // If the deleted operation was being edited, the form leaves edit mode so a later save
            // cannot target a missing id.
            if (EditandoOperacaoId == operacaoId) CancelarEdicaoOperacao();
            // The recalculation starts from the operation's year and month, read from fixed
            // positions in the ISO date (yyyy-MM-dd).
            var alerta = new RecalculoDeApuracaoCripto(_conn).AposMudanca(int.Parse(o.Data[..4]), int.Parse(o.Data[5..7]));
            Recarregar();
            DizerRegistro($"{(o.Tipo == "compra" ? "Compra" : "Venda")} de {DataDoDominio.ParaTela(o.Data)} EXCLUÍDA.{(cessaDivida ? " O lançamento do dinheiro na conta saiu junto." : "")}{(alerta is null ? "" : " " + alerta)}");
        }
        catch (Exception e)
        {
            DizerRegistro(MensagemDeErroDaBase.Para(e, "gravação"));
        }
    });

    private void DizerRegistro(string msg) { ResultadoRegistro = msg; OnPropertyChanged(nameof(ResultadoRegistro)); }

    public string ResultadoRegistro { get; private set; } = "";

    // ---- Cotação manual ----

    private string _cotData = "";
    private string _cotValor = "";
    public string CotacaoData { get => _cotData; set => SetProperty(ref _cotData, value); }
    public string CotacaoValor { get => _cotValor; set => SetProperty(ref _cotValor, value); }

    public string ResultadoCotacao { get; private set; } = "";

    public bool PodeGravarCotacao => _selecionada is not null;

    /// <summary>A troca de uma cotação manual já gravada espera o segundo clique com os mesmos dados.</summary>
    private (string Chave, string Data, decimal Valor)? _trocaPendente;

    private RelayCommand? _cmdGravarCotacaoCommand;

    /// <summary>Grava a cotação manual da cripto selecionada na data informada (ou troca a que já existe).</summary>
    public RelayCommand GravarCotacaoCommand => _cmdGravarCotacaoCommand ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            if (_selecionada is null)
            { DizerCotacao("Escolha a cripto na lista antes de informar a cotação."); return; }
            var iso = DataDoDominio.LerParaIso(CotacaoData);
            if (iso is null)
            { DizerCotacao($"Data inválida: «{CotacaoData}». Use dd/mm/aaaa."); return; }
            var lido = DinheiroDigitado.LerPreco(CotacaoValor);
            if (!lido.EhOk || lido.Valor <= 0)
            { DizerCotacao("Cotação: " + (lido.Mensagem ?? $"«{CotacaoValor}» não é um valor em reais por unidade.")); return; }
            var repo = new CotacaoLocalRepository(_conn);
            var chave = ChaveDeCotacao.Cripto(_selecionada.Simbolo);
            var gravada = repo.Existente(chave, iso, "manual");
            if (gravada is not null)
            {
                // Replacing a stored manual quote needs two clicks with identical symbol key, date
                // and value. The first click stores the tuple, and only a matching second click
                // swaps the quote. Changing any of the three values restarts the confirmation.
                if (_trocaPendente != (chave, iso, lido.Valor))
                {
                    _trocaPendente = (chave, iso, lido.Valor);
                    DizerCotacao($"Já há cotação manual de {_selecionada.Simbolo} em {DataDoDominio.ParaTela(iso)} ({DinheiroDigitado.FormaDoPreco(gravada.Valor)}). "
                        + $"Clique em «Gravar a cotação» de novo para trocá-la por {DinheiroDigitado.FormaDoPreco(lido.Valor)}.");
                    return;
                }
                _trocaPendente = null;
                repo.TrocarManual(gravada.Id, lido.Valor, "informada manualmente (tela de Criptos) — trocada");
                CotacaoValor = "";
                DizerCotacao($"Cotação manual trocada: 1 {_selecionada.Simbolo} = {DinheiroDigitado.FormaDoPreco(lido.Valor)} em {DataDoDominio.ParaTela(iso)} "
                    + $"(era {DinheiroDigitado.FormaDoPreco(gravada.Valor)}).");
                return;
            }
            // Any new insert clears a pending confirmation, so an old pending replacement cannot
            // be completed by a later click.
            _trocaPendente = null;
            repo.Inserir(new CotacaoLocal(0, chave, iso, lido.Valor, "manual", "informada manualmente (tela de Criptos)", "", null));
            CotacaoValor = "";
            DizerCotacao($"Cotação manual gravada: 1 {_selecionada.Simbolo} = {DinheiroDigitado.FormaDoPreco(lido.Valor)} em {DataDoDominio.ParaTela(iso)}. "
                + "O patrimônio passa a valer a posição por ela (o imposto não a usa: ele vai pelo preço da operação).");
        }
        catch (Exception e)
        {
            DizerCotacao(MensagemDeErroDaBase.Para(e, "gravação"));
        }
    });

    // ---- Cotações buscadas na fonte ----

    public bool TemFonteCotacoes => _fonteCotacoes is not null;

    private bool _buscandoCotacoes;
    public bool BuscandoCotacoes { get => _buscandoCotacoes; private set => SetProperty(ref _buscandoCotacoes, value); }

    private AsyncRelayCommand? _cmdBuscarCotacoes;
    public AsyncRelayCommand BuscarCotacoesCommand => _cmdBuscarCotacoes ??= new AsyncRelayCommand(async () => await BuscarCotacoesAsync());

    /// <summary>Há cotação vinda da Twelve Data para alguma cripto da lista — a atribuição aparece.</summary>
    public bool AtribuicaoTwelve => new CotacaoLocalRepository(_conn).HaDoProvedor("TwelveData",
        Linhas.Select(l => ChaveDeCotacao.Cripto(l.Simbolo)).Distinct().ToList());

    public string AtribuicaoTwelveTexto => "Data provided by Twelve Data";

    public Action<string>? AbrirNavegador { get; set; }

    private RelayCommand? _cmdAbrirTwelve;
    public RelayCommand AbrirTwelveCommand => _cmdAbrirTwelve ??= new RelayCommand(() =>
    {
        var aviso = LinkExterno.Visitar("https://twelvedata.com/", AbrirNavegador);
        if (aviso.Length > 0)
        {
            ResultadoCotacao = aviso;
            OnPropertyChanged(nameof(ResultadoCotacao));
        }
    });

    public bool UltimaBuscaFalhou { get; private set; }

    /// <summary>Busca as cotações de hoje das criptos da lista; devolve <c>null</c> quando não buscou.</summary>
    public async Task<LeituraDeCripto?> BuscarCotacoesAsync()
    {
        // This flag blocks a second fetch while one is running. Its reset happens in finally, so
        // an exception cannot leave it stuck.
        if (BuscandoCotacoes) return null;
        BuscandoCotacoes = true;
        UltimaBuscaFalhou = false;
        try
        {
            if (_fonteCotacoes is null)
            {
                DizerBusca("O endereço do serviço não está configurado no BRABELIX, então não há de onde buscar as cotações de cripto. A cotação manual continua valendo.");
                return null;
            }
            var simbolos = Linhas.Select(l => l.Simbolo).Distinct().ToList();
            if (simbolos.Count == 0)
            {
                DizerBusca("Nenhuma cripto na lista: registre uma operação antes de buscar as cotações.");
                return null;
            }
            // The request for the BRL pairs is awaited before the fetch, and its message is
            // appended to the fetch message only when it is not empty.
            var vozDoPedido = _pedido is null
                ? ""
                : await _pedido.PedirAsync(simbolos.Select(s => (ParEmReais(s), "cripto")).ToList());
            var leitura = await new CotacaoCriptoService(_conn).BuscarAsync(_fonteCotacoes, _hojeIso, simbolos, _agoraIso);
            DizerBusca(string.IsNullOrEmpty(vozDoPedido) ? leitura.Voz : leitura.Voz + " " + vozDoPedido);
            OnPropertyChanged(nameof(AtribuicaoTwelve));
            return leitura;
        }
        catch (Exception e)
        {
            // Failure is recorded here and returned as null, the same result as "did not fetch".
            // Callers tell the two apart only through this flag.
            UltimaBuscaFalhou = true;
            DizerBusca($"Não foi possível buscar as cotações de cripto agora ({e.GetType().Name}). O que está na base continua valendo.");
            return null;
        }
        finally
        {
            BuscandoCotacoes = false;
        }
    }

    private void DizerCotacao(string m) { ResultadoCotacao = m; OnPropertyChanged(nameof(ResultadoCotacao)); }

    private void DizerBusca(string m) { ResultadoCotacao = m; OnPropertyChanged(nameof(ResultadoCotacao)); }

    // ---- Custódia das operações antigas ----

    private RelayCommand<CriptoLinhaVM>? _cmdPreencherCustodiaDaLinhaCommand;

    /// <summary>Dá a custódia escolhida na linha às operações do ativo que ainda não a têm.</summary>
    public RelayCommand<CriptoLinhaVM> PreencherCustodiaDaLinhaCommand => _cmdPreencherCustodiaDaLinhaCommand ??= new RelayCommand<CriptoLinhaVM>(linha =>
    {
        try
        {
            if (linha is null) return;
            if (string.IsNullOrWhiteSpace(linha.CustodiaEscolhida))
            {
                DizerRegistro($"Escolha a custódia de {linha.Simbolo} (nacional ou exterior) antes de definir — é o que decide o regime.");
                return;
            }
            // The earliest date without custody must be read before the fill, since afterwards no
            // operation matches the filter. If none match, the result is null and no recalculation
            // runs.
            var primeiraData = Dapper.SqlMapper.ExecuteScalar<string?>(_conn,
                "SELECT min(data) FROM cripto_operacao WHERE cripto_ativo_id=@id AND (custodia IS NULL OR trim(custodia)='')", new { id = linha.Id });
            var n = PreencherCustodia(linha.Id, linha.CustodiaEscolhida);
            // Recalculation runs only if at least one operation changed and the date is long
            // enough to read a year and month from.
            var alerta = n > 0 && primeiraData is { Length: >= 7 }
                ? new RecalculoDeApuracaoCripto(_conn).AposMudanca(int.Parse(primeiraData[..4]), int.Parse(primeiraData[5..7]))
                : null;
            DizerRegistro($"Custódia «{linha.CustodiaEscolhida}» definida para {linha.Simbolo}: {Plural.De(n, "operação", "operações")} sem custódia passaram a tê-la — o regime agora está determinado.{(alerta is null ? "" : " " + alerta)}");
        }
        catch (Exception e)
        {
            DizerRegistro("Não deu para definir a custódia: " + MensagemDeErroDaBase.Para(e, "gravação"));
        }
    });

    // ---- Operação a partir de uma linha do extrato ----

    private decimal? _valorDaLinha;
    private string _avisoDaLinha = "";

    /// <summary>A linha do extrato a que a próxima operação registrada fica ligada.</summary>
    public long? LinhaDoExtratoId { get; private set; }

    public string AvisoDaLinhaDoExtrato
    {
        get => _avisoDaLinha;
        // The visibility flag is re-notified only when the notice text really changes.
        private set { if (SetProperty(ref _avisoDaLinha, value)) OnPropertyChanged(nameof(TemLinhaDoExtrato)); }
    }

    public bool TemLinhaDoExtrato => AvisoDaLinhaDoExtrato.Length > 0;

    /// <summary>Abre a tela já preenchida pela linha do extrato, quando é dela que se vem.</summary>
    public CriptoListaViewModel DaLinhaDoExtrato(ItemSelecionado? sobre)
    {
        // Only a selection of the statement-line type fills the form. Any other selection leaves
        // it as it was.
        if (sobre is not null && sobre.Tipo == TipoLinhaDoExtrato)
            PreencherDaLinhaDoExtrato(sobre.Id);
        return this;
    }

    /// <summary>
    /// Preenche o formulário com a linha do extrato: débito é compra, crédito é venda; o símbolo
    /// sai da descrição e o valor da linha dá o preço unitário quando o preço fica em branco.
    /// </summary>
    public bool PreencherDaLinhaDoExtrato(long lancamentoId)
    {
        var linha = Dapper.SqlMapper.QuerySingleOrDefault<(string Data, string Valor, string Descricao)?>(_conn,
            "SELECT data, valor, descricao FROM lancamento WHERE id=@lancamentoId", new { lancamentoId });
        if (linha is not { } l)
        {
            LinhaDoExtratoId = null;
            _valorDaLinha = null;
            AvisoDaLinhaDoExtrato = "";
            DizerRegistro("A linha do extrato não está mais na base.");
            return false;
        }
        // The stored value uses an invariant decimal point. A negative value (debit) becomes a
        // purchase and a non-negative one a sale, and only the absolute value is kept as the
        // line's value.
        var valor = decimal.Parse(l.Valor, System.Globalization.CultureInfo.InvariantCulture);
        // Any edit in progress is dropped first, so the register button creates a new operation
        // tied to this line instead of overwriting the edited one.
        CancelarEdicaoOperacao();
        LinhaDoExtratoId = lancamentoId;
        _valorDaLinha = Math.Abs(valor);
        NovoTipo = valor < 0 ? "compra" : "venda";
        NovoSimbolo = SimboloDaDescricao(l.Descricao);
        // Only the first ten characters, the date part, are kept when the stored value carries a
        // time as well.
        var dia = l.Data.Length >= 10 ? l.Data[..10] : l.Data;
        NovaData = DataDoDominio.ParaTela(dia);
        NovaQtde = ""; NovoPreco = ""; NovosCustos = "";
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        AvisoDaLinhaDoExtrato = $"Da linha do extrato de {NovaData}: {(valor < 0 ? "compra" : "venda")} de R$ {Math.Abs(valor).ToString("N2", br)}"
            + (NovoSimbolo.Length > 0 ? $" ({NovoSimbolo})" : "")
            + ". Digite a quantidade e a custódia; sem o preço, o preço unitário sai do valor da linha. A operação fica ligada à linha, e a corretagem do mesmo dia entra no custo dela.";
        return true;
    }

    private RelayCommand? _cmdRegistrarOperacaoCommand;

    /// <summary>
    /// Grava no banco uma operação digitada manualmente, ou a alteração da que está em edição.
    /// Símbolo em escrita de uso corrente (BTC, ETH).
    /// </summary>
    public RelayCommand RegistrarOperacaoCommand => _cmdRegistrarOperacaoCommand ??= new RelayCommand(RegistrarOperacao);

    /// <summary>
    /// Valida o formulário, confere a quantidade disponível numa venda e grava a operação de
    /// forma atômica: nada fica gravado se a custódia ficar negativa em alguma data.
    /// </summary>
    private void RegistrarOperacao()
    {
        try
        {
            ExigirEscrita();
            // Uppercasing runs before the pattern check, so "btc" passes as BTC. An empty symbol
            // skips the pattern and gets its own message at the next check.
            var simbolo = NovoSimbolo.Trim().ToUpperInvariant();
            if (simbolo.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(simbolo, @"^[A-Z0-9]{1,15}$"))
            {
                DizerRegistro($"«{NovoSimbolo.Trim()}» não é o símbolo de uma cripto. Use letras e números, sem espaço, como BTC ou ETH.");
                return;
            }
            if (simbolo.Length == 0)
            { DizerRegistro("Digite o símbolo (ex.: BTC) — ele identifica a cripto."); return; }
            var iso = DataDoDominio.LerParaIso(NovaData);
            if (iso is null || !DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
            { DizerRegistro($"Data inválida: «{NovaData}». Use o formato dd/mm/aaaa."); return; }
            var qtde = LerQuantidade(NovaQtde);
            if (qtde is null || qtde.Value <= 0)
            { DizerRegistro($"Quantidade inválida: «{NovaQtde}». Use vírgula decimal, até 18 casas — ex.: 0,00000001."); return; }
            // Preço em reais, não centavos: cripto de centavo custa frações como R$ 0,00007.
            var preco = DinheiroDigitado.LerPreco(NovoPreco);
            var precoValor = preco.EhOk ? preco.Valor : (decimal?)null;
            // Derivation from the line needs the price to be blank, not merely unreadable. A typed
            // but invalid price still fails below.
            if (string.IsNullOrWhiteSpace(NovoPreco) && EditandoOperacaoId is null
                && LinhaDoExtratoId is not null && _valorDaLinha is { } valor)
                precoValor = Math.Round(valor / qtde!.Value, 10, MidpointRounding.AwayFromZero);
            if (precoValor is null || precoValor.Value <= 0)
            { DizerRegistro($"Preço inválido: «{NovoPreco}» — o preço unitário em reais, maior que zero, vírgula decimal (até 18 casas para cripto de centavos, ex.: 0,00007)."); return; }
            decimal custos = 0m;
            if (!string.IsNullOrWhiteSpace(NovosCustos))
            {
                var r = DinheiroDigitado.Ler(NovosCustos);
                if (!r.EhOk) { DizerRegistro(r.Mensagem ?? $"Custos inválidos: «{NovosCustos}». Deixe em branco se não houve."); return; }
                custos = r.Valor;
            }
            var custodia = CustodiaOp?.Codigo;
            // Com mais de uma pessoa cadastrada, a operação sem dono sairia da apuração de quem
            // vendeu: a escolha é obrigatória. Com uma só, o dono já vem escolhido.
            if (DonoDaOperacao is null && PessoasDaOperacao.Count >= 2)
            { DizerRegistro("Diga de quem é a operação (escolha a pessoa) — com mais de uma pessoa cadastrada, a apuração de cripto é por pessoa, e a operação sem dono ficaria fora dela."); return; }
            // If the operation being edited was removed meanwhile, the edit is abandoned rather
            // than turned into a new insert.
            var antiga = EditandoOperacaoId is { } editId ? _operacoes.Obter(editId) : null;
            if (EditandoOperacaoId is not null && antiga is null)
            {
                DizerRegistro("A operação que você editava não está mais na base.");
                CancelarEdicaoOperacao();
                Recarregar();
                return;
            }
            // The asset is matched case-insensitively. When no asset matches, it is created inside
            // the atomic block below.
            var existente = _ativos.Listar().FirstOrDefault(a => string.Equals(a.Simbolo, simbolo, StringComparison.OrdinalIgnoreCase));
            if (NovoTipo == "venda")
            {
                // For a sale of an asset that does not exist yet, availability is zero, so any
                // quantity is refused.
                var disponivel = existente is null ? 0m : _posicoes.QuantidadeDisponivel(existente.Id, custodia, iso, DonoDaOperacao);
                // When a sale is edited, its old quantity counts as available again, because the
                // same sale is being replaced. This applies only if the custody and owner are
                // unchanged and the old date is on or before the new one. A sale moved earlier
                // gets no credit, since its old quantity was not yet held at the new date. For
                // example, with 0,2 held and an old sale of 0,5 on the same custody, owner and
                // date, up to 0,7 may be sold.
                if (antiga is { Tipo: "venda" } && antiga.Custodia == custodia && antiga.PessoaId == DonoDaOperacao
                    && string.CompareOrdinal(antiga.Data, iso) <= 0)
                    disponivel += antiga.Quantidade;
                if (qtde > disponivel)
                {
                    DizerRegistro($"Você está vendendo {NovaQtde} {simbolo} e a custódia {(custodia is null ? "não-informada" : $"«{custodia}»")}{(DonoDaOperacao is null ? "" : $" de {PessoasDaOperacao[_pessoaDaOperacao - 1].Nome}")} tem {QtdeFala(disponivel)} até essa data — registre a compra que falta primeiro (vender sem custo inflaria o imposto).");
                    return;
                }
            }
            var alterada = antiga is not null;
            CriptoAtivo? ativo = null;
            CriptoOperacao? op = null;
            // The asset insert, the operation write and the gap checks run as one unit. If the
            // predicate returns false, nothing from this block stays in the base, including a
            // newly created asset.
            if (!Atomico.ExecutarSe(_conn, "gravar_cripto", () =>
            {
                ativo = existente ?? _ativos.Inserir(CriptoAtivo.Novo(simbolo));
                if (existente is null && _pedido is not null)
                    UltimoPedido = _pedido.PedirAsync([(ParEmReais(simbolo), "cripto")]);
                var novaOp = CriptoOperacao.Nova(ativo.Id, NovoTipo, iso, qtde!.Value, precoValor.Value, custos,
                    string.IsNullOrWhiteSpace(NovaExchange) ? null : NovaExchange.Trim(), null, custodia)
                    with { PessoaId = DonoDaOperacao };
                // Only a new operation takes the statement-line link. An edit keeps whatever link
                // the stored operation already had.
                op = !alterada
                    ? _operacoes.Inserir(LinhaDoExtratoId is { } lanc ? novaOp with { LancamentoId = lanc } : novaOp)
                    : _operacoes.Atualizar(antiga! with
                    {
                        CriptoAtivoId = novaOp.CriptoAtivoId, Tipo = novaOp.Tipo, Data = novaOp.Data,
                        Quantidade = novaOp.Quantidade, PrecoUnitario = novaOp.PrecoUnitario,
                        Custos = novaOp.Custos, Exchange = novaOp.Exchange, Custodia = novaOp.Custodia,
                        PessoaId = novaOp.PessoaId,
                    });
                // Both sides are checked. The custody the operation now sits in must have no
                // negative quantity on any date, and so must the custody and owner it left when
                // edited, because moving a purchase away can strand later sales there.
                return _posicoes.SemBuraco(ativo.Id, custodia, DonoDaOperacao) && (antiga is null || _posicoes.SemBuraco(antiga.CriptoAtivoId, antiga.Custodia, antiga.PessoaId));
            }))
            {
                DizerRegistro(alterada
                    ? "Esta alteração deixaria a custódia com quantidade NEGATIVA em alguma data (uma venda ficaria sem compra, e o ganho viraria a venda inteira) — nada foi gravado. Registre a compra que falta ou ajuste a venda primeiro."
                    : "Esta venda deixaria a custódia com quantidade NEGATIVA em alguma data (uma venda ficaria sem compra, e o ganho viraria a venda inteira) — nada foi gravado. Registre a compra que falta ou ajuste a venda primeiro.");
                return;
            }
            // For an edited operation linked to a statement line, this warns whether the date,
            // quantity, price or costs changed. The money entry itself is left untouched.
            var parcelasReajustadas = alterada
                ? antiga!.LancamentoId is not null && (antiga.Data != iso || antiga.Quantidade != qtde!.Value || antiga.PrecoUnitario != precoValor.Value || antiga.Custos != custos)
                  ? " O lançamento do dinheiro na conta, que veio da nota, ficou como estava: confira o valor dele no extrato."
                  : ""
                : "";
            string? alerta;
            if (alterada)
            {
                // Of the old and new dates, the earlier one starts the recalculation, so every
                // month between them is redone. ISO dates compare correctly as ordinal strings.
                // For example, moving a sale from 2024-05-10 to 2024-03-02 recalculates from
                // March.
                var periodoAfetado = string.CompareOrdinal(antiga!.Data, iso) <= 0 ? antiga.Data : iso;
                alerta = new RecalculoDeApuracaoCripto(_conn).AposMudanca(int.Parse(periodoAfetado[..4]), int.Parse(periodoAfetado[5..7]));
                CancelarEdicaoOperacao();
            }
            else
                alerta = new RecalculoDeApuracaoCripto(_conn).AposMudanca(int.Parse(iso[..4]), int.Parse(iso[5..7]));
            NovaQtde = ""; NovoPreco = ""; NovosCustos = "";
            var veio = !alterada && LinhaDoExtratoId is not null ? " Ligada à linha do extrato." : "";
            // The statement-line context is cleared only after a new operation, since that is the
            // only case where the link was used.
            if (!alterada)
            {
                LinhaDoExtratoId = null;
                _valorDaLinha = null;
                AvisoDaLinhaDoExtrato = "";
            }
            Recarregar();
            DizerRegistro($"{veio.TrimStart()}{(veio.Length > 0 ? " " : "")}{(op!.Tipo == "compra" ? "Compra" : "Venda")} de {QtdeFala(qtde.Value)} {simbolo} {(alterada ? "ALTERADA" : "registrada")} em {DataDoDominio.ParaTela(iso)}{(custodia is null ? " — custódia NÃO informada (o regime fica indeterminado até você preenchê-la)." : $" na custódia «{custodia}».")}{(alerta is null ? "" : " " + alerta)}{parcelasReajustadas}{AvisoDaDataDaOperacao.De(iso, _hojeIso)}");
        }
        catch (Exception e)
        {
            DizerRegistro(MensagemDeErroDaBase.Para(e, "gravação"));
        }
    }

    private static readonly System.Globalization.CultureInfo BrVoz = new("pt-BR");

    /// <summary>O par cotado em reais: o símbolo como a fonte o nomeia, seguido de «/BRL».</summary>
    public static string ParEmReais(string simbolo) =>
        CotacaoCriptoService.NaFonte(simbolo.Trim().ToUpperInvariant()) + "/BRL";

    /// <summary>
    /// Quantidade de cripto digitada: até 10 dígitos inteiros e até 18 casas decimais, com
    /// vírgula decimal e sem separador de milhar; fora disso, <c>null</c>.
    /// </summary>
    /// <param name="bruto">"0,0001", "" ou "0".</param>
    internal static decimal? LerQuantidade(string? bruto)
    {
        var t = (bruto ?? "").Trim();
        // The pattern allows 1 to 10 integer digits and optionally a comma with 1 to 18 decimals.
        // It rejects thousand separators, a decimal point and signs. For example, "0,5" gives 0.5,
        // while "1.000" and ",5" give null. A trimmed empty string also gives null.
        return System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d{1,10}(,\d{1,18})?$")
            ? decimal.Parse(t.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Nome grafado por extenso na descrição (ex.: «ETHEREUM») para o símbolo de uso corrente.
    /// </summary>
    private static readonly Dictionary<string, string> SimboloDoNome = new(StringComparer.Ordinal)
    {
        ["BITCOIN"] = "BTC", ["ETHEREUM"] = "ETH", ["ETHER"] = "ETH", ["SOLANA"] = "SOL",
        ["CARDANO"] = "ADA", ["RIPPLE"] = "XRP", ["XRP"] = "XRP", ["LITECOIN"] = "LTC",
        ["POLKADOT"] = "DOT", ["DOGECOIN"] = "DOGE", ["CHAINLINK"] = "LINK", ["POLYGON"] = "MATIC",
        ["AVALANCHE"] = "AVAX", ["TETHER"] = "USDT", ["USD COIN"] = "USDC", ["USDC"] = "USDC",
        ["BITCOIN CASH"] = "BCH", ["UNISWAP"] = "UNI", ["STELLAR"] = "XLM",
    };

    /// <summary>
    /// Símbolo da descrição da linha do extrato: o trecho que vem depois de «Criptoativo»,
    /// convertido pelo mapa de nomes ou, fora dele, sem espaços.
    /// </summary>
    public static string SimboloDaDescricao(string? descricao)
    {
        // The descriptor is split on hyphens, and the part right after the first one containing
        // CRIPTOATIVO (compared after Normalizar) is used. For example, "PIX - Criptoativo -
        // Ethereum" yields ETH when Normalizar produces the uppercase key. A name not in the map
        // has its spaces removed. If there is no such part, the result is an empty string.
        var partes = (descricao ?? "").Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var i = Array.FindIndex(partes, p => Data.Repositories.RegraDeCategoriaRepository.Normalizar(p).Contains("CRIPTOATIVO", StringComparison.Ordinal));
        // When the marker is missing or is the last part, the result is empty and the symbol field
        // stays blank for the user to fill.
        if (i < 0 || i + 1 >= partes.Length) return "";
        var nome = Data.Repositories.RegraDeCategoriaRepository.Normalizar(partes[i + 1]);
        return SimboloDoNome.TryGetValue(nome, out var s) ? s : nome.Replace(" ", "");
    }

    /// <summary>Quantidade na fala da tela: até 18 casas, vírgula decimal.</summary>
    private static string QtdeFala(decimal v) => v.ToString("0.##################", BrVoz);

    /// <summary>Opção do combo de custódia: o código (null = informar depois) e o rótulo.</summary>
    public sealed record CustodiaOpcao(string? Codigo, string Rotulo)
    {
        public override string ToString() => Rotulo;
    }
}
