using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O tronco do extrato: a lista corrida que o Extrato e o Lançamentos (e, por
/// uma tempo, o Visão) desenhavam, agora em um lugar só.
///
/// Aqui ficam as três coisas que ninguém mais desenha sozinho: os pares
/// <c>FILHA_INICIO</c>/<c>FILHA_FIM</c> acabam em um travessão só
/// (<see cref="LinhaDoTronco.Descricao"/>), o valor e o saldo ganham sinal e
/// cor (<see cref="LinhaDoTronco.Entrada"/>, <see cref="LinhaDoTronco.Saidas"/>,
/// <see cref="LinhaDoTronco.SaldoFmt"/>) e a linha marcada no banco ou corrigida
/// à mão deixa de parecer igual às outras.
///
/// <c>Descricao</c> fica na única coluna de <em>largura flexível</em> da grade
/// (<c>*</c>); categoria, pago, valor, saldo e ações são <em>fixas e passam da
/// largura</em> e a grade rola para o lado. A grade nunca mais espreme a
/// descrição: essa é a regra de ouro do módulo inteiro e por isso mora numa
/// única view.
/// </summary>
public sealed class TroncoDoExtratoVM : ViewModelBase
{
    public TroncoDoExtratoVM(string variacao)
    {
        Variacao = variacao;
        PropertyChanged += (_, e) =>
        {
            // TemMotivoNoLote depends on PodeEscreverAgora, which is defined in the base class, so
            // its change has to be passed on here.
            if (e.PropertyName == nameof(PodeEscreverAgora)) OnPropertyChanged(nameof(TemMotivoNoLote));
        };
    }

    /// <summary>Qual leque usa este tronco: <c>"conta"</c>, <c>"divida"</c>, <c>"conferir"</c>…</summary>
    public string Variacao { get; }

    /// <summary>Telas como a Carteira de conta montam a própria grade (colunas a mais ou a menos).</summary>
    public bool TemGradePropria => Cabecalhos is { Count: > 0 };

    public bool GradeDoExtrato => !TemGradePropria;

    /// <summary>Há coluna de data? A Carteira de conta junta o dia ao saldo do dia em baixo e dispensa a sua.</summary>
    public bool TemData => RotuloDaData.Length > 0;

    /// <summary>
    /// Os filtros de situação, entrada e origem perguntam algo de um <em>lançamento</em>
    /// (foi pago? é entrada?). No leque das dívidas a linha é uma categoria com um valor
    /// ao lado, e o próprio título da janela já diz que é esse o leque: quem abre a
    /// Previsão esperava, e não achava, o controle para escondê-lo.
    /// </summary>
    public bool TemFiltrosRapidos => Variacao != "divida";

    /// <summary>
    /// O seletor de mês aparece onde a troca de mês era feita de um jeito <em>só de
    /// programador</em>: a Carteira de conta coloca o mês num campo digitado, "2026-01",
    /// e quem não sabia que existia o <c>Enter</c> ficava preso em julho. Nos outros dois
    /// leques a lista inteira cabe na tela e a escolha vem das<em>faturas</em> no rodapé,
    /// que filtram como o filtro do módulo e não como navegação: o seletor de mês seria
    /// um segundo jeito de fazer a mesma pergunta.
    /// </summary>
    public bool TemSeletorDeMes => Variacao == "conta";

    /// <summary>
    /// Na conferência a conciliação senta na frente da descrição.
    /// </summary>
    public bool ConciliadoNaFrente => Variacao == "conferir";

    /// <summary>
    /// Até onde a descrição pode crescer numa grade comprida, ou nenhum limite quando há
    /// espaço de sobra.
    /// </summary>
    public double LarguraMaximaDaDescricao =>
        _gradeNaLarguraDaJanela ? double.PositiveInfinity : (ConciliadoNaFrente ? 176 : 240);

    private bool _gradeNaLarguraDaJanela;
    public void DefinirGradeNaLarguraDaJanela(bool sim)
    {
        // The early return avoids a layout notice when the width has not really changed.
        if (_gradeNaLarguraDaJanela == sim) return;
        _gradeNaLarguraDaJanela = sim;
        OnPropertyChanged(nameof(LarguraMaximaDaDescricao));
    }

    public void DefinirGradeNaJanela(bool cabe) => DefinirGradeNaLarguraDaJanela(cabe);

    public bool MostraConciliadoNaColuna => GradeDoExtrato && !ConciliadoNaFrente;

    public bool GradeCompleta => GradeDoExtrato && !ConciliadoNaFrente;

    private bool _gradeEstreita;
    public bool GradeEstreita => _gradeEstreita;

    public bool MostraSituacaoENotas => GradeCompleta && _gradeEstreita is false;

    public double LarguraDepoisDoSaldo => _gradeEstreita ? 330 : 480;

    public void DefinirGradeEstreita(bool sim)
    {
        if (_gradeEstreita == sim) return;
        _gradeEstreita = sim;
        OnPropertyChanged(nameof(GradeEstreita));
        OnPropertyChanged(nameof(MostraSituacaoENotas));
        OnPropertyChanged(nameof(LarguraDepoisDoSaldo));
    }

    /// <summary>Troca a grade do extrato pelas colunas que a tela pede.</summary>
    public void UsarGradePropria(IReadOnlyList<string> cabecalhos, string rotuloDaData = "Data")
    {
        Cabecalhos = cabecalhos;
        RotuloDaData = rotuloDaData;
        // Every property that depends on Cabecalhos or RotuloDaData has to be raised here, because
        // they are computed and have no setters of their own.
        foreach (var p in new[] { nameof(Cabecalhos), nameof(TemGradePropria), nameof(GradeDoExtrato), nameof(RotuloDaData),
                                  nameof(TemData), nameof(MostraConciliadoNaColuna), nameof(GradeCompleta), nameof(GradePropriaLarga),
                                  nameof(GradePropriaCompacta), nameof(ParesDeCabecalhos), nameof(MostraSituacaoENotas) })
            OnPropertyChanged(p);
    }

    public string RotuloDaData { get; private set; } = "Data";

    /// <summary>
    /// Os cabeçalhos da grade própria da tela.
    /// Se for preenchido, a grade do tronco deixa de ser <c>GradeDoExtrato</c>.
    /// </summary>
    public IReadOnlyList<string>? Cabecalhos { get; private set; }

    /// <summary>
    /// A lista que a janela mostra. <see cref="ColecaoEmLote{LinhaDoTronco}"/> em vez da
    /// coleção solta: se o Extrato trocar as 14 mil linhas dessa conta entre uma tecla
    /// e a outra, a grade avisa <b>uma vez</b>, no fim ('0.1.38.202607151124') — a lição
    /// de ferro que o lote ensinou ao próprio módulo.
    /// </summary>
    public ColecaoEmLote<LinhaDoTronco> Linhas { get; } = new();

    private readonly List<LinhaDoTronco> _todas = new();

    public bool SemLinhas => Linhas.Count == 0;

    /// <summary>Há linhas marcadas, mas agora não dá para gravar.</summary>
    public bool TemMotivoNoLote => TemMarcados && !PodeEscreverAgora;

    public string RotuloDoDesunir { get; init; } = "não é transferência";

    public Action<long>? AoAlternarConciliado { get; init; }
    public Action<long>? AoExcluir { get; init; }
    public Action<long>? AoEditar { get; init; }
    public Action<long>? AoAnexar { get; init; }
    public Action<long>? AoRemoverAnexo { get; init; }
    public Action<long>? AoDesunir { get; init; }

    public bool TemDesunir   => AoDesunir is not null;
    public bool TemRemoverAnexo => AoRemoverAnexo is not null;
    public Action<long>? AoEtiquetar { get; init; }
    public bool TemEtiquetar => AoEtiquetar is not null;

    public RelayCommand<long?> AlternarConciliadoCommand =>
        _cmdAlternarConciliado ??= new RelayCommand<long?>(id => { if (id is { } v) AoAlternarConciliado?.Invoke(v); });
    private RelayCommand<long?>? _cmdAlternarConciliado;

    public RelayCommand<long?> ExcluirCommand =>
        _cmdExcluir ??= new RelayCommand<long?>(id => { if (id is { } v) AoExcluir?.Invoke(v); });
    private RelayCommand<long?>? _cmdExcluir;

    public RelayCommand<long?> EditarCommand =>
        _cmdEditar ??= new RelayCommand<long?>(id => { if (id is { } v) AoEditar?.Invoke(v); });
    private RelayCommand<long?>? _cmdEditar;

    public RelayCommand<long?> AnexarCommand =>
        _cmdAnexar ??= new RelayCommand<long?>(id => { if (id is { } v) AoAnexar?.Invoke(v); });
    private RelayCommand<long?>? _cmdAnexar;

    public RelayCommand<long?> RemoverAnexoCommand =>
        _cmdRemoverAnexo ??= new RelayCommand<long?>(id => { if (id is { } v) AoRemoverAnexo?.Invoke(v); });
    private RelayCommand<long?>? _cmdRemoverAnexo;

    public RelayCommand<long?> DesunirCommand =>
        _cmdDesunir ??= new RelayCommand<long?>(id => { if (id is { } v) AoDesunir?.Invoke(v); });
    private RelayCommand<long?>? _cmdDesunir;

    public RelayCommand<long?> EtiquetarCommand =>
        _cmdEtiquetar ??= new RelayCommand<long?>(id => { if (id is { } v) AoEtiquetar?.Invoke(v); });
    private RelayCommand<long?>? _cmdEtiquetar;

    /// <summary>Refaz o espelho inteiro a partir das linhas que o chamador já montou por essa janela.</summary>
    public void Recarregar(IEnumerable<LinhaDoTronco> linhas)
    {
        _todas.Clear();
        _todas.AddRange(linhas);
        RecalcularOpcoesDoTopo();
        Refiltrar();
    }

    /// <summary>Só os lançamentos sem categoria.</summary>
    private bool _soSemCategoria;
    public bool SoSemCategoria
    {
        get => _soSemCategoria;
        set { if (SetProperty(ref _soSemCategoria, value)) Refiltrar(); }
    }

    public int QuantosSemCategoria => _todas.Count(l => l.SemCategoria);
    public bool TemSemCategoria => QuantosSemCategoria > 0;
    public string SemCategoriaFmt => QuantosSemCategoria == 1
        ? "1 lançamento sem categoria"
        : $"{QuantosSemCategoria} lançamentos sem categoria";

    public RelayCommand FiltrarSemCategoriaCommand =>
        _cmdFiltrarSemCategoria ??= new RelayCommand(() => SoSemCategoria = true);
    private RelayCommand? _cmdFiltrarSemCategoria;

    public RelayCommand LimparFiltroCommand =>
        _cmdLimparFiltro ??= new RelayCommand(() => SoSemCategoria = false);
    private RelayCommand? _cmdLimparFiltro;

    private bool _soSaidas;
    public bool SoSaidas
    {
        get => _soSaidas;
        set
        {
            if (SetProperty(ref _soSaidas, value))
            {
                // Outflows and inflows exclude each other. The other field is written directly so
                // Refiltrar runs only once.
                if (value) { _soEntradas = false; OnPropertyChanged(nameof(SoEntradas)); }
                Refiltrar();
            }
        }
    }

    private bool _soEntradas;
    public bool SoEntradas
    {
        get => _soEntradas;
        set
        {
            if (SetProperty(ref _soEntradas, value))
            {
                if (value) { _soSaidas = false; OnPropertyChanged(nameof(SoSaidas)); }
                Refiltrar();
            }
        }
    }

    /// <summary>Só o que veio do banco, não o que entrou à mão.</summary>
    private bool _soDoBanco;
    public bool SoDoBanco
    {
        get => _soDoBanco;
        set
        {
            if (SetProperty(ref _soDoBanco, value))
            {
                // "Only from the bank" and "only by hand" exclude each other in the same way.
                if (value) { _soAMao = false; OnPropertyChanged(nameof(SoAMao)); }
                Refiltrar();
            }
        }
    }

    private bool _soAMao;
    public bool SoAMao
    {
        get => _soAMao;
        set
        {
            if (SetProperty(ref _soAMao, value))
            {
                if (value) { _soDoBanco = false; OnPropertyChanged(nameof(SoDoBanco)); }
                Refiltrar();
            }
        }
    }

    /// <summary>Só os que têm comprovante anexado.</summary>
    private bool _soComAnexo;
    public bool SoComAnexo
    {
        get => _soComAnexo;
        set { if (SetProperty(ref _soComAnexo, value)) Refiltrar(); }
    }

    /// <summary>Só os que têm observação escrita.</summary>
    private bool _soComObservacao;
    public bool SoComObservacao
    {
        get => _soComObservacao;
        set { if (SetProperty(ref _soComObservacao, value)) Refiltrar(); }
    }

    /// <summary>
    /// Tem filtro ligado? A view usa isso para o botão "Limpar" não atrapalhar a leitura
    /// de quem só está olhando (spec 0.1.34.202607141520).
    /// </summary>
    public bool TemFiltro =>
        _soSemCategoria || _soSaidas || _soEntradas || _soDoBanco || _soAMao || _soComAnexo || _soComObservacao
        || _mesAplicado.Length > 0 || _busca.Trim().Length > 0 || TemFiltroDoTopo;

    private string _busca = "";
    public string Busca
    {
        get => _busca;
        set { if (SetProperty(ref _busca, value ?? "")) Refiltrar(); }
    }

    private bool _mostrarBusca;
    public bool MostrarBusca
    {
        get => _mostrarBusca;
        // Hiding the search clears it, so it does not go on filtering while nobody can see it.
        set { if (SetProperty(ref _mostrarBusca, value) && !value && _busca.Length > 0) Busca = ""; }
    }

    private static readonly CompareInfo Comparador = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;

    private static bool Contem(string texto, string pedaco) =>
        Comparador.IndexOf(texto ?? "", pedaco, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    /// <summary>A linha carrega o mesmo número da busca.</summary>
    private static bool CasaOValor(LinhaDoTronco l, string busca)
    {
        if (BuscaService.ValorProcurado(busca) is not { } v) return false;
        var n = v.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        // The sign and leading spaces are trimmed so that a search for 12,50 matches both an
        // outflow "-12,50" and an inflow "12,50". Both sides use pt-BR "N2", so thousands are
        // written as 1.234,56.
        return l.Saidas.TrimStart('-', ' ') == n || l.Entrada.TrimStart('-', ' ') == n;
    }

    /// <summary>
    /// O mês que o usuário <em>está</em> escrevendo, ainda não aplicado. "2026-" parcial
    /// zera a tela a cada tecla; o Extrato só troca a conta quando o operador aperta
    /// <c>Enter</c> (spec 0.1.34.202607141615) e faz igual com o mês.
    /// </summary>
    private string _competenciaDoFiltro = "";
    public string CompetenciaDoFiltro
    {
        get => _competenciaDoFiltro;
        set => SetProperty(ref _competenciaDoFiltro, value ?? "");
    }

    /// <summary>
    /// O mês que está filtrando de fato, "aaaa-mm", ou <c>""</c> para todos os meses.
    /// É ele que vai para a consulta, para os saldos e para o texto da janela: nada disso
    /// reage ao que se digita, só a este endereço (0.1.34.202607141615).
    /// </summary>
    private string _mesAplicado = "";
    public string MesAplicado => _mesAplicado;

    public RelayCommand VerMesCommand => _cmdVerMes ??= new RelayCommand(() =>
    {
        var nota = (_competenciaDoFiltro ?? "").Trim();
        // Only a full "yyyy-MM" with a month from 01 to 12 is applied; anything else, including a
        // half-typed "2026-", clears the month filter and shows all months.
        _mesAplicado = Regex.IsMatch(nota, @"^[0-9]{4}-(0[1-9]|1[0-2])$") ? nota : "";
        OnPropertyChanged(nameof(MesAplicado));
        Refiltrar();
    });
    private RelayCommand? _cmdVerMes;

    /// <summary>Tem um mês de verdade aplicado? A view mostra o texto da janela por ele.</summary>
    public bool TemMesAplicado => _mesAplicado.Length == 7;

    /// <summary>
    /// O nome do mês que está na <b>tela</b> — o aplicado, e não o que sai da digitação.
    /// </summary>
    public string MesNaTela
    {
        get
        {
            if (!TemMesAplicado) return "todos os meses";
            // Safe only because TemMesAplicado means _mesAplicado passed the regex in
            // VerMesCommand, so the parse cannot fail.
            var ref_ = DateTime.ParseExact(_mesAplicado + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return ref_.ToString("MMMM 'de' yyyy", PtBr);
        }
    }

    private void AndarMes(int meses)
    {
        // With no month applied, the arrows apply whatever was typed, and the step is ignored.
        if (TemMesAplicado)
        {
            var d = DateTime.ParseExact(_mesAplicado + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(meses);
            // Crossing the year works through AddMonths: going back one month from "2026-01"
            // writes "2025-12".
            CompetenciaDoFiltro = d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }
        VerMesCommand.Execute(null);
    }

    public RelayCommand MesAnteriorCommand => _cmdMesAnterior ??= new RelayCommand(() => AndarMes(-1));
    private RelayCommand? _cmdMesAnterior;
    public RelayCommand MesSeguinteCommand => _cmdMesSeguinte ??= new RelayCommand(() => AndarMes(1));
    private RelayCommand? _cmdMesSeguinte;
    public RelayCommand TodosOsMesesCommand => _cmdTodosOsMeses ??= new RelayCommand(() =>
    {
        // CompetenciaDoFiltro keeps its typed text, so the box can still show a month while all
        // months are listed.
        _mesAplicado = "";
        OnPropertyChanged(nameof(MesAplicado));
        Refiltrar();
    });
    private RelayCommand? _cmdTodosOsMeses;
    /// <summary>
    /// A barra de filtros do topo mora <b>recolhida</b> por padrão — a grade é
    /// a atração da janela. Ligar os filtros também abre a caixa de busca, e
    /// fechar os filtros fecha a busca junto (senão ela sobrevive escondida e
    /// continua filtrando a lista sem que o usuário veja de onde veio).
    /// </summary>
    private bool _mostrarFiltros;
    public bool MostrarFiltros
    {
        get => _mostrarFiltros;
        // Opening or closing the filters bar drives the search box with it, and closing it clears
        // the search.
        set { if (SetProperty(ref _mostrarFiltros, value)) MostrarBusca = value; }
    }

    /// <summary>Quantos filtros rápidos estão ligados — o botão avisa o número.</summary>
    private int FiltrosRapidosLigados =>
        new[] { _soSaidas, _soEntradas, _soDoBanco, _soAMao, _soComAnexo, _soComObservacao }.Count(x => x);

    public string FiltrarRotulo => FiltrosRapidosLigados > 0 ? $"Buscar ({FiltrosRapidosLigados})" : "Buscar";

    private static string MesDaLinha(LinhaDoTronco l)
    {
        // "dd/MM/yyyy" — vem pronto do banco.
        var d = l.DataFmt;
        // "15/03/2026" becomes "2026-03", the same form that VerMesCommand accepts.
        return d is { Length: 10 } ? d.Substring(6) + "-" + d.Substring(3, 2) : "";
    }

    /// <summary>O texto que vai no botão e na faixa de filtro.</summary>
    public string FiltroFmt => TemFiltro
        ? $"{Linhas.Count(l => !l.EhAbertura)} de {_todas.Count(l => !l.EhAbertura)} linhas"
          + (_mesAplicado.Length == 7 ? " de " + _mesAplicado.Substring(5) + "/" + _mesAplicado.Substring(0, 4) : "")
          + " · a coluna Saldo é o saldo da conta na data de cada linha"
        : "";

    public RelayCommand LimparFiltrosCommand => _cmdLimparFiltros ??= new RelayCommand(() =>
    {
        // The fields are set directly so that Refiltrar runs once at the end instead of once for
        // each setter.
        _soSemCategoria = _soSaidas = _soEntradas = _soDoBanco = _soAMao = _soComAnexo = _soComObservacao = false;
        _mesAplicado = "";
        OnPropertyChanged(nameof(MesAplicado));
        _busca = "";
        OnPropertyChanged(nameof(Busca));
        LimparFiltrosDoTopo();
        foreach (var p in new[] { nameof(SoSemCategoria), nameof(SoSaidas), nameof(SoEntradas), nameof(SoDoBanco), nameof(SoAMao),
                                  nameof(SoComAnexo), nameof(SoComObservacao) })
            OnPropertyChanged(p);
        Refiltrar();
    });
    private RelayCommand? _cmdLimparFiltros;

    private bool Passa(LinhaDoTronco l)
    {
        // The opening-balance row is kept under every filter, including the search and the top
        // filters, so the running balance always has its start.
        if (l.EhAbertura)                return true;                                 // o saldo de abertura não filtra
        if (_soSemCategoria && !l.SemCategoria) return false;
        if (_soSaidas       && l.Saidas.Length == 0) return false;
        if (_soEntradas     && l.Entrada.Length == 0) return false;
        if (_soDoBanco      && !l.DoBanco)    return false;
        if (_soAMao         && l.DoBanco)     return false;
        if (_soComAnexo     && !l.TemAnexo)   return false;
        if (_soComObservacao && l.Observacao.Length == 0) return false;

        // o mês aplicado, e só ele (0.1.34.202607141615)
        if (_mesAplicado.Length > 0 && MesDaLinha(l) != _mesAplicado) return false;

        var busca = _busca.Trim();
        // The top filters (category, paid status) apply after the quick filters and the month,
        // both with and without a search text.
        if (busca.Length == 0) return PassaNoTopo(l);

        // Text matching uses the trimmed search, while the value match gets the raw _busca;
        // BuscaService.ValorProcurado is left to handle the spaces.
        return Contem(l.Descricao, busca) || Contem(l.Observacao, busca) || Contem(l.Categoria, busca) || CasaOValor(l, _busca)
            ? PassaNoTopo(l)
            : false;

    }

    private void Refiltrar()
    {
        // A lista vira de uma vez: um aviso só da grade (spec 0.1.38.202607151124). O listrado
        // de fundo é calculado aqui, sobre o que sobrou do filtro.
        var organizadas = new List<LinhaDoTronco>(_todas.Count);
        var i = 0;
        // A troca de dia do extrato (spec 0.1.36.202607151522): nas listas comuns o cabeçalho
        // é sempre "" e a caixinha nunca entra em cena.
        var diaAnterior = (string?)null;
        foreach (var l in _todas.Where(Passa))
        {
            var (cabecalho, saldoDoDia) = CabecalhoDaLinha(l, ref diaAnterior);
            organizadas.Add(l with
            {
                Zebra    = i++ % 2 == 1,
                // A troca é por Id ('0.1.38.202607151342'): a tela só tem UMA intenção de
                // edição, na linha que o Id diz.
                EmEdicao = _editandoId is { } e && e != 0 && l.Id == e,
                Marcada  = _marcados.Contains(l.Id),
                LoteLigado = TemLote,
                // A célula de categoria é clicável só onde dá para escrever nela.
                CategoriaNaCelula = TemCategoriaNaCelula && l.PodeEditar && l.Id > 0 && !l.EhAbertura,
                Categorizando = _categorizandoId is { } c && c == l.Id,
                ConciliadoNaFrente = ConciliadoNaFrente,
                CabecalhoDoDia    = cabecalho,
                SaldoDoDiaFmt     = saldoDoDia,
            });
        }
        // This is the single change notice to the grid. The dependent properties below are raised
        // afterwards, so counts like FiltroFmt read the new Linhas.
        Linhas.Trocar(organizadas);

        foreach (var p in new[] { nameof(SemLinhas), nameof(QuantosSemCategoria), nameof(TemSemCategoria),
                                  nameof(SemCategoriaFmt), nameof(SoSemCategoria), nameof(QuantosMarcados), nameof(TemMarcados),
                                  nameof(MarcadosFmt), nameof(TemMotivoNoLote), nameof(TemFiltro), nameof(FiltroFmt),
                                  nameof(MarcarTodosFmt), nameof(TemMarcarTodos), nameof(TodasMarcadas), nameof(TemMarcarNoCabecalho),
                                  nameof(TemMesAplicado), nameof(MesNaTela), nameof(FiltrarRotulo),
                                  nameof(OpcoesDeCategoriaDoFiltro), nameof(CategoriaDoFiltro), nameof(SituacaoDoFiltro) })
            OnPropertyChanged(p);
    }

    // --- Seleção em lote (0.1.36.202607151250) ---------------------------------

    private readonly HashSet<long> _marcados = new();

    public Func<long, bool>? LotePedeEmpresa { get; init; }

    public Func<IReadOnlyList<DividendoDoLancamento.EmpresaOpcao>>? EmpresasParaOLote { get; init; }

    private PertinenciaDeCategorias? _pertinenciaDoLote;
    public PertinenciaDeCategorias? PertinenciaDoLote
    {
        get => _pertinenciaDoLote;
        set => SetProperty(ref _pertinenciaDoLote, value);
    }

    private IReadOnlyList<OpcaoDoLote> _categoriasDoLote = Array.Empty<OpcaoDoLote>();
    public IReadOnlyList<OpcaoDoLote> CategoriasDoLote
    {
        get => _categoriasDoLote;
        set => SetProperty(ref _categoriasDoLote, value);
    }

    private IReadOnlyList<OpcaoDoLote> _contasDoLote = Array.Empty<OpcaoDoLote>();
    public IReadOnlyList<OpcaoDoLote> ContasDoLote
    {
        get => _contasDoLote;
        set => SetProperty(ref _contasDoLote, value);
    }

    private OpcaoDoLote? _categoriaDoLote;
    public OpcaoDoLote? CategoriaDoLote
    {
        get => _categoriaDoLote;
        set
        {
            if (!SetProperty(ref _categoriaDoLote, value)) return;
            if (MostraEmpresaDoLote)
            {
                // The company list is fetched again each time the chosen category asks for one, so
                // a newly added company shows up.
                EmpresasDoLote = EmpresasParaOLote?.Invoke() ?? Array.Empty<DividendoDoLancamento.EmpresaOpcao>();
                OnPropertyChanged(nameof(EmpresasDoLote));
            }
            OnPropertyChanged(nameof(MostraEmpresaDoLote));
            OnPropertyChanged(nameof(LoteSemEmpresaCadastrada));
        }
    }

    public IReadOnlyList<DividendoDoLancamento.EmpresaOpcao> EmpresasDoLote { get; private set; }
        = Array.Empty<DividendoDoLancamento.EmpresaOpcao>();

    public bool MostraEmpresaDoLote => CategoriaDoLote is { } c && LotePedeEmpresa?.Invoke(c.Id) == true;

    public BRABELIX.App.Services.DividendoDoLancamento.EmpresaOpcao? EmpresaDoLote
    {
        get => _empresaDoLote;
        set => SetProperty(ref _empresaDoLote, value);
    }
    private BRABELIX.App.Services.DividendoDoLancamento.EmpresaOpcao? _empresaDoLote;

    public bool LoteSemEmpresaCadastrada => MostraEmpresaDoLote && EmpresasDoLote.Count == 0;

    private OpcaoDoLote? _contaDoLote;
    public OpcaoDoLote? ContaDoLote
    {
        get => _contaDoLote;
        set => SetProperty(ref _contaDoLote, value);
    }

    public int QuantosMarcados => _marcados.Count;
    public bool TemMarcados    => _marcados.Count > 0;
    public string MarcadosFmt  => QuantosMarcados == 1 ? "1 selecionado" : $"{QuantosMarcados} selecionados";

    public Action<IReadOnlyList<long>, long>? AoAplicarCategoriaEmLote { get; init; }
    public Action<IReadOnlyList<long>, long>? AoMoverContaEmLote { get; init; }

    public bool TemLote => AoAplicarCategoriaEmLote is not null;

    public IReadOnlyList<long> Marcados => _marcados.ToList();

    /// <summary>Clique no quadradinho de uma linha.</summary>
    /// <remarks>
    /// Shift+clique marca o intervalo todo desde o último clique, que é o que deixa o
    /// fim de mês ser meia hora em vez de seis.
    /// </remarks>
    public RelayCommand<long?> AlternarMarcaCommand =>
        _cmdAlternarMarca ??= new RelayCommand<long?>(id =>
        {
            if (id is not { } marca) return;
            // Toggles one id unless a shift-range was armed and applied: if there is a previous
            // mark, it differs from this one and both are still in the visible list, the range is
            // added and nothing is removed. Otherwise Remove returning false means the id was not
            // marked, so it is added. Clicking the same row twice with Shift still toggles it.
            if (!(IntervaloNaProximaMarca && _ultimaMarca is { } de && de != marca && MarcarIntervalo(de, marca))
                && !_marcados.Remove(marca)) _marcados.Add(marca);
            // The range flag is spent on every click, applied or not, so a stale Shift press never
            // turns a later plain click into a range.
            IntervaloNaProximaMarca = false;
            // The anchor is always the last clicked id, even when that click removed the mark.
            _ultimaMarca = marca;
            // Rebuilding the rows is what pushes the new Marcada values into the grid; changing
            // _marcados alone shows nothing.
            Refiltrar();
        });
    private RelayCommand<long?>? _cmdAlternarMarca;

    public RelayCommand DesmarcarTodosCommand =>
        _cmdDesmarcar ??= new RelayCommand(() => { _marcados.Clear(); _ultimaMarca = null; Refiltrar(); });
    private RelayCommand? _cmdDesmarcar;

    private long? _ultimaMarca;
    /// <summary>A view arma isto antes de disparar o <c>Click</c>: a próxima marca vira intervalo.</summary>
    public bool IntervaloNaProximaMarca { get; set; }

    private bool MarcarIntervalo(long de, long ate)
    {
        var a = -1; var b = -1;
        // Positions come from the filtered Linhas, not _todas, so a range covers only rows the
        // user can see between the two clicks.
        for (var i = 0; i < Linhas.Count; i++)
        {
            if (Linhas[i].Id == de) a = i;
            if (Linhas[i].Id == ate) b = i;
        }
        // Returning false sends the caller back to a plain toggle of the clicked id instead of a
        // range.
        if (a < 0 || b < 0) return false;   // uma delas já saiu da lista
        for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++)
            if (Linhas[i].PodeMarcar) _marcados.Add(Linhas[i].Id);
        return true;
    }

    public RelayCommand MarcarTodosCommand => _cmdMarcarTodos ??= new RelayCommand(() =>
    {
        // Like the header checkbox, this marks only the rows whose PodeMarcar allows it.
        foreach (var l in Linhas) if (l.PodeMarcar) _marcados.Add(l.Id);
        Refiltrar();
    });
    private RelayCommand? _cmdMarcarTodos;

    public string MarcarTodosFmt => $"Marcar todos os {MarcaveisNaLista.Count()} da lista";
    public bool TemMarcarTodos   => TemLote && TemFiltro && MarcaveisNaLista.Any();

    /// <summary>
    /// O que o quadradinho do cabeçalho consegue marcar <b>nesta lista</b>: só as
    /// linhas em que dá para mexer. A abertura e o <c>💳</c> não têm esse quadradinho,
    /// e marcado-as iria ao lote sem que o operador as visse na tela.
    /// </summary>
    private IEnumerable<long> MarcaveisNaLista => Linhas.Where(l => l.PodeMarcar).Select(l => l.Id);

    public bool TemMarcarNoCabecalho => TemLote && MarcaveisNaLista.Any();

    public bool TodasMarcadas => MarcaveisNaLista.Any() && MarcaveisNaLista.All(_marcados.Contains);

    /// <summary>
    /// Liga todas as caixas da página; com todas já ligadas, solta todas.
    /// </summary>
    public RelayCommand AlternarTodasCommand => _cmdAlternarTodas ??= new RelayCommand(() =>
    {
        var marcar = MarcaveisNaLista.ToList();
        // If every markable row is already marked, this unmarks them; otherwise it marks them all.
        // With no markable rows, All is true on an empty list and nothing changes.
        if (marcar.All(_marcados.Contains)) foreach (var id in marcar) _marcados.Remove(id);
        else foreach (var id in marcar) _marcados.Add(id);
        Refiltrar();
    });
    private RelayCommand? _cmdAlternarTodas;

    private bool _ensinarRegra;
    public bool EnsinarRegraNoLote
    {
        get => _ensinarRegra;
        set => SetProperty(ref _ensinarRegra, value);
    }

    public RelayCommand AplicarCategoriaLoteCommand => _cmdAplicarCategoriaLote ??= new RelayCommand(() =>
    {
        if (CategoriaDoLote is not { } cat || _marcados.Count == 0) return;
        // The ids are copied and the set is cleared before the callback runs, so a callback that
        // reloads through Recarregar already sees an empty selection. No Refiltrar follows here,
        // so the grid keeps its old marks until the caller reloads.
        var ids = _marcados.ToList();
        _marcados.Clear();
        AoAplicarCategoriaEmLote?.Invoke(ids, cat.Id);
    });
    private RelayCommand? _cmdAplicarCategoriaLote;

    public RelayCommand MoverContaLoteCommand => _cmdMoverContaLote ??= new RelayCommand(() =>
    {
        if (ContaDoLote is not { } conta || _marcados.Count == 0) return;
        var ids = _marcados.ToList();
        _marcados.Clear();
        AoMoverContaEmLote?.Invoke(ids, conta.Id);
    });
    private RelayCommand? _cmdMoverContaLote;

    /// <summary>Marca conciliado em lote.</summary>
    public Action<IReadOnlyList<long>, bool>? AoConciliarEmLote { get; init; }
    /// <summary>Exclui em lote; devolve se excluiu.</summary>
    public Func<IReadOnlyList<long>, bool>? AoExcluirEmLote { get; init; }

    public bool TemConciliarEmLote => AoConciliarEmLote is not null;
    public bool TemExcluirEmLote   => AoExcluirEmLote is not null;

    public RelayCommand ConciliarLoteCommand =>
        _cmdConciliarLote ??= new RelayCommand(() => ConciliarOsMarcados(true));
    private RelayCommand? _cmdConciliarLote;

    public RelayCommand DesconciliarLoteCommand =>
        _cmdDesconciliarLote ??= new RelayCommand(() => ConciliarOsMarcados(false));
    private RelayCommand? _cmdDesconciliarLote;

    private void ConciliarOsMarcados(bool conferido)
    {
        if (_marcados.Count == 0) return;
        // The selection is cleared before the callback, as in the other batch actions; the caller
        // is expected to reload the rows.
        var ids = _marcados.ToList();
        _marcados.Clear();
        AoConciliarEmLote?.Invoke(ids, conferido);
    }

    public RelayCommand ExcluirLoteCommand => _cmdExcluirLote ??= new RelayCommand(() =>
    {
        if (_marcados.Count == 0) return;
        // Unlike the other batch actions, the selection is kept when the callback returns false or
        // is missing, so a cancelled delete leaves the marks in place.
        if (AoExcluirEmLote?.Invoke(_marcados.ToList()) == true) { _marcados.Clear(); Refiltrar(); }
    });
    private RelayCommand? _cmdExcluirLote;

    private ExtratoViewModel? _editorDaLinha;
    public ExtratoViewModel? EditorDaLinha
    {
        get => _editorDaLinha;
        set => SetProperty(ref _editorDaLinha, value);
    }

    private long? _editandoId;
    public long? EditandoId
    {
        get => _editandoId;
        set
        {
            if (_editandoId == value) return;
            _editandoId = value;
            // Only the rows whose EmEdicao actually changes are replaced, one by one, instead of
            // running a full Refiltrar. This keeps the scroll position and the rest of the rows as
            // they are.
            for (var i = 0; i < Linhas.Count; i++)
            {
                var l = Linhas[i];
                var quer = value is { } v && v != 0 && l.Id == v;
                if (l.EmEdicao != quer) Linhas[i] = l with { EmEdicao = quer };
            }
            OnPropertyChanged(nameof(EditandoId));
        }
    }

    private bool _incluindo;
    public bool IncluindoNaLinha
    {
        get => _incluindo;
        set => SetProperty(ref _incluindo, value);
    }

    public event Action? FocoNaInclusaoPedido;
    public void PedirFocoNaInclusao() { if (_incluindo) FocoNaInclusaoPedido?.Invoke(); }

    public Action? AoComecarInclusao { get; init; }
    public bool TemInclusaoNaLinha => AoComecarInclusao is not null;

    public bool MostraParcelasNaLinha { get; init; }

    public RelayCommand NovoNaLinhaCommand => _cmdNovoNaLinhaCommand ??= new RelayCommand(() =>
        AoComecarInclusao?.Invoke());
    private RelayCommand? _cmdNovoNaLinhaCommand;

    public Action<long>? AoAbrirCategoriaNaLinha { get; init; }

    public Action<long>? AoGravarCategoriaNaLinha { get; init; }

    public bool TemCategoriaNaCelula => AoGravarCategoriaNaLinha is not null;

    private long? _categorizandoId;
    public long? CategorizandoId => _categorizandoId;

    private void MarcarCategorizando(long? id)
    {
        _categorizandoId = id;
        for (var i = 0; i < Linhas.Count; i++)
        {
            var l = Linhas[i];
            // Unlike EmEdicao, there is no guard for id 0 here; the command only arrives with the
            // id of a row whose cell was clickable.
            var quer = id is { } v && l.Id == v;
            if (l.Categorizando != quer) Linhas[i] = l with { Categorizando = quer };
        }
        OnPropertyChanged(nameof(CategorizandoId));
    }

    public RelayCommand<long?> CategorizarNaLinhaCommand =>
        _cmdCategorizarNaLinha ??= new RelayCommand<long?>(id =>
        {
            if (id is not { } v || !TemCategoriaNaCelula) return;
            AoAbrirCategoriaNaLinha?.Invoke(v);
            // The callback runs before the row is marked, so it sees CategorizandoId still holding
            // the previous value.
            MarcarCategorizando(v);
        });
    private RelayCommand<long?>? _cmdCategorizarNaLinha;

    public void GravarCategoriaDaCelula()
    {
        if (_categorizandoId is not { } id) return;
        // The mark is cleared before the save callback, so a reload started by the callback does
        // not bring back the open cell.
        MarcarCategorizando(null);
        AoGravarCategoriaNaLinha?.Invoke(id);
    }

    public void FecharCategoriaDaCelula()
    {
        if (_categorizandoId is null) return;
        MarcarCategorizando(null);
    }

    public bool ManterARolagemNaProximaTroca { get; set; }

    public bool GradeCompacta => _gradeCompacta;

    public bool GradePropriaLarga   => TemGradePropria && !_gradeCompacta;
    public bool GradePropriaCompacta => TemGradePropria && _gradeCompacta;

    public IReadOnlyList<ParDeCelulas> ParesDeCabecalhos => ParDeCelulas.De(Cabecalhos);

    private bool _gradeCompacta;
    public void DefinirGradeCompacta(bool sim)
    {
        if (_gradeCompacta == sim) return;
        _gradeCompacta = sim;
        foreach (var p in new[] { nameof(GradeCompacta), nameof(GradePropriaLarga), nameof(GradePropriaCompacta) })
            OnPropertyChanged(p);
    }

    private IReadOnlyDictionary<string, string>? _saldosDoDia;
    public IReadOnlyDictionary<string, string>? SaldosDoDia
    {
        get => _saldosDoDia;
        set { _saldosDoDia = value; OnPropertyChanged(nameof(SaldosDoDia)); OnPropertyChanged(nameof(TemExtratoPorDia)); }
    }

    public bool TemExtratoPorDia => _saldosDoDia is not null;

    private (string Texto, string SaldoDoDia) CabecalhoDaLinha(LinhaDoTronco l, ref string? diaAnterior)
    {
        // No header when there is no per-day balance, on the opening row, and on repeated dates;
        // the opening row does not reset diaAnterior.
        if (_saldosDoDia is null || l.EhAbertura || l.DataFmt == diaAnterior) return ("", "");
        diaAnterior = l.DataFmt;
        var texto = DateTime.TryParseExact(l.DataFmt, "dd/MM/yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d)
          ? d.ToString("dddd, dd/MM/yyyy", Br)
          : l.DataFmt;
        // An empty balance string hides the "saldo do dia" text while the weekday header still
        // shows.
        var saldo = _saldosDoDia.TryGetValue(l.DataFmt, out var s) && s.Length > 0 ? "saldo do dia " + s : "";
        return (texto, saldo);
    }

    private IReadOnlyList<string> _opcoesDeCategoria = new[] { TodasAsCategorias };
    public IReadOnlyList<string> OpcoesDeCategoriaDoFiltro => _opcoesDeCategoria;
    public const string TodasAsCategorias = "todas as categorias";

    public const string SoSemCategoriaNoTopo = "sem categoria";

    private string _categoriaDoFiltro = TodasAsCategorias;
    public string CategoriaDoFiltro
    {
        get => _categoriaDoFiltro;
        set
        {
            // A null from the combo while it is being refilled is ignored, so the filter stays
            // where it was.
            if (value is null || value == _categoriaDoFiltro) return;
            _categoriaDoFiltro = value;
            Refiltrar();
        }
    }

    public const int SituacaoTodos     = 0;
    public const int SituacaoPagos     = 1;
    public const int SituacaoPendentes = 2;

    public static readonly IReadOnlyList<string> OpcoesDeSituacao =
        new[] { "pagos e pendentes", "só os pagos", "só os pendentes" };

    private int _situacaoDoFiltro = SituacaoTodos;
    public int SituacaoDoFiltro
    {
        get => _situacaoDoFiltro;
        set
        {
            // Values outside 0..2 are ignored, so a bad index from the combo leaves the filter as
            // it was.
            if (value is < SituacaoTodos or > SituacaoPendentes || value == _situacaoDoFiltro) return;
            _situacaoDoFiltro = value;
            Refiltrar();
        }
    }

    private bool TemFiltroDoTopo => _categoriaDoFiltro != TodasAsCategorias || _situacaoDoFiltro != SituacaoTodos;

    private bool PassaNoTopo(LinhaDoTronco l)
    {
        if (_situacaoDoFiltro == SituacaoPagos && l.EhPrevisao) return false;
        if (_situacaoDoFiltro == SituacaoPendentes && !l.EhPrevisao) return false;
        if (_categoriaDoFiltro == TodasAsCategorias) return true;
        if (_categoriaDoFiltro == SoSemCategoriaNoTopo) return l.SemCategoria;
        // Matching is exact and case-sensitive, the same as how Distinct built the options.
        return string.Equals(l.Categoria, _categoriaDoFiltro, StringComparison.Ordinal);
    }

    private void RecalcularOpcoesDoTopo()
    {
        var que = _todas
            .Where(l => !l.EhAbertura && l.Categoria.Length > 0)
            .Select(l => l.Categoria)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Create(Br, ignoreCase: true));
        var lista = new List<string> { TodasAsCategorias };
        if (_todas.Any(l => l.SemCategoria)) lista.Add(SoSemCategoriaNoTopo);
        lista.AddRange(que);
        // A category that is no longer in the data stays selectable, so the combo keeps showing
        // the current filter instead of jumping back.
        if (!lista.Contains(_categoriaDoFiltro)) lista.Add(_categoriaDoFiltro);
        _opcoesDeCategoria = lista;
    }

    private static readonly CultureInfo PtBr = new("pt-BR");
    private static readonly CultureInfo Br = new("pt-BR");

    private void LimparFiltrosDoTopo()
    {
        _categoriaDoFiltro = TodasAsCategorias;
        _situacaoDoFiltro = SituacaoTodos;
        OnPropertyChanged(nameof(CategoriaDoFiltro));
        OnPropertyChanged(nameof(SituacaoDoFiltro));
    }

    public sealed record OpcaoDoLote(long Id, string Rotulo) : IOpcaoDeCategoria
    {
        public override string ToString() => Rotulo;

        long? IOpcaoDeCategoria.IdDaCategoria => Id;
        string IOpcaoDeCategoria.TextoDaOpcao => Rotulo;
        int IOpcaoDeCategoria.NivelDaOpcao => 0;
        bool IOpcaoDeCategoria.Selecionavel => true;
    }
}
