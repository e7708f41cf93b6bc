using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Import.B3;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Importar a B3: a pessoa pega a planilha na área do
/// investidor, o app mostra o que vai entrar e o que fica de fora e
/// grava numa transação só.
/// <para>
/// Esta tela não fala com a internet: a planilha segue pelo caminho de
/// sempre (a pessoa escolhe o arquivo) e entra como bytes no importador
/// do <c>BRABELIX.Import</c>, que é a regra.
/// </para>
/// </summary>
public sealed class ImportB3ViewModel : ViewModelBase
{
    /// <summary>Filtro: só o que entra.</summary>
    public const string FiltroEntram = "entram";
    /// <summary>Filtro: só o que fica de fora.</summary>
    public const string FiltroFora = "fora";
    /// <summary>Filtro: todas as linhas.</summary>
    public const string FiltroTodos = "todos";

    private static readonly CultureInfo Br = new("pt-BR");

    private readonly SqliteConnection _conn;
    private readonly B3ImportService _import;
    private readonly string _hojeIso;
    private readonly RecalculoDeApuracaoRv _recalculoRv;
    private readonly RecalculoDeApuracaoCripto _recalculoCripto;

    /// <summary>Prepara a tela sobre o banco.</summary>
    /// <param name="conn">O banco.</param>
    /// <param name="hojeIso">A data de hoje, amarrada pelo teste; <c>null</c> pega o relógio.</param>
    public ImportB3ViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _conn = conn;
        _import = new B3ImportService(conn);
        _recalculoRv = new RecalculoDeApuracaoRv(conn);
        _recalculoCripto = new RecalculoDeApuracaoCripto(conn);
        // The date is fixed in the invariant culture as yyyy-MM-dd so it can be compared ordinally
        // with the rows' DataIso. Under pt-BR the format would come out as dd/MM/yyyy and the
        // comparison would break.
        _hojeIso = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // This runs in the constructor, after _conn has been assigned, because CarregarCorretoras
        // queries the database.
        CarregarCorretoras();
    }

    private ISeletorDeArquivo? _seletor;
    /// <summary>O seletor, posto pela tela (igual ao das outras).</summary>
    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        set
        {
            _seletor = value;
            OnPropertyChanged(nameof(Seletor));
            OnPropertyChanged(nameof(TemSeletor));
        }
    }

    /// <summary>Se há seletor (a tela mostra ou não o botão de escolher).</summary>
    public bool TemSeletor => Seletor is not null;

    private string _caminho = "";
    /// <summary>O caminho da planilha escolhida (ou digitada).</summary>
    public string CaminhoArquivo
    {
        get => _caminho;
        set => SetProperty(ref _caminho, value);
    }

    /// <summary>O aviso de erro desta tela.</summary>
    public string? Erro { get; private set; }

    /// <summary>Se há erro.</summary>
    public bool TemErro => !string.IsNullOrEmpty(Erro);

    /// <summary>O resultado da última gravação.</summary>
    public string Resultado { get; private set; } = "";

    private RelayCommand? _cmdEscolher;
    /// <summary>Escolhe a planilha na pasta de sempre.</summary>
    public RelayCommand EscolherArquivoCommand => _cmdEscolher ??= new RelayCommand(async () =>
    {
        if (Seletor is null) return;
        string? escolhido;
        try
        {
            // The four masks repeat the extension in upper and lower case so that case-sensitive
            // file pickers still show .XLSX and .PDF files.
            escolhido = await Seletor.EscolherAsync(
                "Escolha a planilha da B3 (Movimentação ou Proventos) " +
                "ou a nota de criptoativos do BTG (PDF)",
                "Planilha da B3 ou nota de cripto",
                ["*.xlsx", "*.XLSX", "*.pdf", "*.PDF"]);
        }
        catch (SeletorIndisponivelException ex) { Erro = ex.Message; OnPropertyChanged(nameof(Erro)); OnPropertyChanged(nameof(TemErro)); return; }
        // Cancelling returns null or blank, so the current path is kept.
        if (!string.IsNullOrWhiteSpace(escolhido))
            CaminhoArquivo = escolhido;
    });

    /// <summary>A prévia do arquivo analisado, ou <c>null</c>.</summary>
    public B3Previa? Previa { get; private set; }

    /// <summary>Se já há uma prévia lida.</summary>
    public bool TemPrevia => Previa is not null;

    /// <summary>Se há linhas que ficaram de fora.</summary>
    public bool TemFora => ForaPorMotivo.Count > 0;

    /// <summary>O período, no jeito do resto do app.</summary>
    public string PeriodoFmt
    {
        get
        {
            if (Previa is null) return "—";
            var de = Previa.De; var ate = Previa.Ate;
            if (de is null || ate is null) return "—";
            return DataDoDominio.ParaTela(de) + " a " + DataDoDominio.ParaTela(ate);
        }
    }

    /// <summary>O resumo de uma linha: o que entra, por classe.</summary>
    public string ResumoFmt
    {
        get
        {
            if (Previa is null) return "—";
            var txt = Plural.De(Previa.Itens.Count, "linha", "linhas") + " · " +
                      Plural.De(Previa.Operacoes, "operação", "operações") + " e " +
                      Plural.De(Previa.Proventos, "provento", "proventos") +
                      " entram · " + Previa.Duplicatas + " já no arquivo · " +
                      Previa.Ignorados + " ficam de fora";
            if (Previa.Erros.Count > 0)
                txt += " · " + Plural.De(Previa.Erros.Count, "linha ilegível", "linhas ilegíveis");
            if (Previa.SemClasseConhecida > 0)
                txt += " · " + Plural.De(Previa.SemClasseConhecida, "linha desmarcada", "linhas desmarcadas") +
                       ": o BRABELIX não tem a classe do ativo";
            if (Previa.InstituicoesDasOperacoes.Count > 1)
                txt += " · " + Previa.InstituicoesDasOperacoes.Count + " instituições (" +
                       string.Join(", ", Previa.InstituicoesDasOperacoes) + "): cada uma entra na conta dela";
            if (Previa.VendasSemCompra > 0)
                txt += " · " + Plural.De(Previa.VendasSemCompra, "venda sem compra registrada", "vendas sem compra registrada");
            // An ordinal comparison is enough because both sides are ISO yyyy-MM-dd strings, which
            // sort like dates. "2025-01-02" > "2024-12-31". Only rows marked to be included are
            // counted.
            var futuras = Previa.Itens.Count(i => i.Incluir && string.CompareOrdinal(i.Linha.DataIso, _hojeIso) > 0);
            if (futuras > 0)
                txt += " · " + Plural.De(futuras, "linha com data futura", "linhas com data futura") + ": confira";
            return txt;
        }
    }

    /// <summary>Os tickers da prévia, ordenados.</summary>
    public string TickersFmt => Previa is null || Previa.Tickers.Count == 0
        ? "—"
        : string.Join(" · ", Previa.Tickers);

    /// <summary>As linhas da prévia, para a tela.</summary>
    public ObservableCollection<ItemB3VM> Itens { get; } = new();

    /// <summary>Os motivos do descarte, agrupados.</summary>
    public ObservableCollection<string> ForaPorMotivo { get; } = new();

    /// <summary>As linhas ilegíveis, em texto.</summary>
    public string ErrosFmt => Previa is null ? "" : string.Join("\n", Previa.Erros);

    /// <summary>Se há linhas ilegíveis.</summary>
    public bool TemErros => Previa?.Erros is { Count: > 0 };

    private string _filtro = FiltroEntram;

    /// <summary>Entram (o padrão), Fora, ou Todas.</summary>
    public string Filtro
    {
        get => _filtro;
        // Empty values and repeats are ignored, which avoids duplicate notifications when the
        // three radio buttons fire in sequence.
        set { if (!string.IsNullOrEmpty(value) && _filtro != value) { _filtro = value; NotificarFiltro(); } }
    }

    /// <summary>Só o que vai entrar.</summary>
    public bool SoEntram
    {
        get => _filtro == FiltroEntram;
        // Only true changes the filter. The false that the radio button being switched off sends
        // is ignored, so the filter never ends up without a value.
        set { if (value) Filtro = FiltroEntram; }
    }

    /// <summary>Só o que fica de fora.</summary>
    public bool SoFora
    {
        get => _filtro == FiltroFora;
        set { if (value) Filtro = FiltroFora; }
    }

    /// <summary>Todas as linhas.</summary>
    public bool FiltroEhTodos
    {
        get => _filtro == FiltroTodos;
        set { if (value) Filtro = FiltroTodos; }
    }

    /// <summary>
    /// O que a tela mostra da prévia, conforme o filtro ("entram" o padrão;
    /// assim a pessoa vê primeiro o que de fato vai pro banco).
    /// </summary>
    public IReadOnlyList<ItemB3VM> ItensVisiveis => _filtro switch
    {
        FiltroEntram => Itens.Where(i => i.EhImportavel).ToList(),
        FiltroFora => Itens.Where(i => !i.EhImportavel).ToList(),
        _ => Itens.ToList(),
    };

    /// <summary>O texto do botão «só o que entra» com a contagem.</summary>
    public string RotuloEntram => "Só o que entra (" + Itens.Count(i => i.EhImportavel) + ")";

    /// <summary>O texto do botão «só o que fica de fora» com a contagem.</summary>
    public string RotuloFora => "Só o que fica de fora (" + Itens.Count(i => !i.EhImportavel) + ")";

    /// <summary>O texto do botão «todas» com a contagem.</summary>
    public string RotuloTodos => "Todas (" + Itens.Count + ")";

    private void NotificarFiltro()
    {
        foreach (var p in new[] { nameof(Filtro), nameof(SoEntram), nameof(SoFora), nameof(FiltroEhTodos), nameof(ItensVisiveis) })
            OnPropertyChanged(p);
    }

    /// <summary>Arquivos que entram em seguida (a pessoa escolhe um lote).</summary>
    public ObservableCollection<string> FilaDeArquivos { get; } = new();

    /// <summary>Se há arquivos na fila de espera.</summary>
    public bool TemFila => FilaDeArquivos.Count > 0;

    /// <summary>O texto do botão que puxa o próximo da fila.</summary>
    public string RotuloDoProximo => "Ler o próximo arquivo (" + FilaDeArquivos.Count + " na fila): " +
        (FilaDeArquivos.Count > 0 ? Path.GetFileName(FilaDeArquivos[0]) : "");

    /// <summary>Poe os arquivos de uma escolha múltipla na fila, sem ler.</summary>
    public void PorNaFila(IEnumerable<string> caminhos)
    {
        foreach (var c in caminhos)
            if (!FilaDeArquivos.Contains(c)) FilaDeArquivos.Add(c);
        OnPropertyChanged(nameof(TemFila));
        OnPropertyChanged(nameof(RotuloDoProximo));
    }

    private RelayCommand? _cmdProximo;
    /// <summary>Passa para o próximo arquivo da fila e já analisa.</summary>
    public RelayCommand ProximoArquivoCommand => _cmdProximo ??= new RelayCommand(() =>
    {
        if (FilaDeArquivos.Count == 0) return;
        // The first item is taken off the queue before it is analyzed. If the read fails, the file
        // has already left the queue and the error appears on screen.
        CaminhoArquivo = FilaDeArquivos[0];
        FilaDeArquivos.RemoveAt(0);
        OnPropertyChanged(nameof(TemFila)); OnPropertyChanged(nameof(RotuloDoProximo));
        AnalisarCommand.Execute(null);
    });

    private RelayCommand? _cmdAnalisar;
    /// <summary>Lê a planilha do caminho informado e prepara a prévia.</summary>
    public RelayCommand AnalisarCommand => _cmdAnalisar ??= new RelayCommand(() =>
    {
        // The previous result is cleared so a message from an earlier save does not stay next to a
        // new preview.
        Erro = null; Resultado = "";
        try
        {
            if (string.IsNullOrWhiteSpace(CaminhoArquivo))
            {
                Erro = "Escolha a planilha da B3 (.xlsx) exportada na área do investidor.";
                NotificarPrevia();
                return;
            }
            Previa = _import.Analisar(Path.GetFileName(CaminhoArquivo),
                File.ReadAllBytes(CaminhoArquivo));
            Itens.Clear();
            foreach (var i in Previa.Itens) Itens.Add(new ItemB3VM(i));
            ForaPorMotivo.Clear();
            foreach (var (motivo, vezes) in Previa.IgnoradosPorMotivo)
                ForaPorMotivo.Add(vezes + " × " + motivo);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            Erro = "Não achei o arquivo «" + CaminhoArquivo +
                   "». Confira o caminho, ou escolha o arquivo de novo.";
            // After an error the previous preview is dropped as well, so nothing from an old file
            // can be confirmed.
            Previa = null;
            Itens.Clear();
            ForaPorMotivo.Clear();
        }
        catch (Exception ex)
        {
            Erro = "Não li a planilha: " + ex.Message;
            Previa = null;
            Itens.Clear();
            ForaPorMotivo.Clear();
        }
        // This runs on success and on error alike, because both paths change the preview, the
        // error and the lists that depend on them.
        NotificarPrevia();
    });

    private void NotificarPrevia()
    {
        foreach (var p in new[]
        {
            nameof(Previa), nameof(TemPrevia), nameof(TemCripto), nameof(Erro), nameof(TemErro),
            nameof(PeriodoFmt), nameof(ResumoFmt), nameof(TickersFmt), nameof(ErrosFmt), nameof(TemErros),
            nameof(TemFora), nameof(PodeConfirmar),
            nameof(RotuloEntram), nameof(RotuloFora), nameof(RotuloTodos),
        }) OnPropertyChanged(p);
        NotificarFiltro();
    }

    /// <summary>As corretoras, para dizer de quem são as operações.</summary>
    public ObservableCollection<ContaDoApp> ContasDeCorretora { get; } = new();

    private ContaDoApp? _corretora;
    /// <summary>A conta de corretora que recebe as operações (<c>null</c> = "Não sei ainda").</summary>
    public ContaDoApp? CorretoraEscolhida
    {
        get => _corretora;
        set => SetProperty(ref _corretora, value);
    }

    /// <summary>Se não há corretora cadastrada (aviso a apontar para Configurações).</summary>
    public bool SemCorretora => ContasDeCorretora.Count == 0;

    /// <summary>
    /// Carrega as contas ativas de corretora e de investimento em reais e
    /// pré-escolhe a conta quando dá para saber qual é.
    /// </summary>
    public void CarregarCorretoras()
    {
        var corretoras = _conn.Query<(long id, string nome, string tipo, string? pessoa)>(
            @"SELECT c.id, c.nome, c.tipo, p.nome FROM conta c
               LEFT JOIN pessoa p ON p.id = c.pessoa_id
              WHERE c.ativa = 1 AND c.arquivada_em IS NULL
                AND c.tipo IN ('corretora','investimento') AND c.moeda = 'BRL'
              ORDER BY (c.tipo = 'corretora') DESC, c.nome");
        // The previous choice is kept by Id, not by reference, since the list is rebuilt with new
        // objects. If that account has disappeared (deactivated or archived), FirstOrDefault
        // returns null and it does not fall back to the automatic pre-selection.
        var escolhidaId = CorretoraEscolhida?.Id;
        ContasDeCorretora.Clear();
        foreach (var c in corretoras)
            ContasDeCorretora.Add(new ContaDoApp(c.id, c.nome, c.tipo, c.pessoa));
        // If a previous choice exists, it is kept. If there is only one account, it is chosen.
        // Otherwise a single 'corretora' account is picked, ignoring the IR Declaration custody
        // account. If none or several qualify, the choice stays empty.
        CorretoraEscolhida = escolhidaId is not null
            ? ContasDeCorretora.FirstOrDefault(c => c.Id == escolhidaId)
            : ContasDeCorretora.Count == 1
                ? ContasDeCorretora[0]
                // Sem escolha anterior: a única corretora de verdade (fora a
                // custódia da Declaração do IR) vem pré-escolhida; na dúvida,
                // a pessoa escolhe.
                : ContasDeCorretora.Where(c => c.Tipo == "corretora"
                    && !ImportDecService.EhCustodiaDaDeclaracao(c.Nome)).ToList() is { Count: 1 } certas
                    ? certas[0]
                    : null;
        OnPropertyChanged(nameof(SemCorretora));
    }

    /// <summary>
    /// This starts as null despite the non-nullable type. Until the screen sets a value,
    /// CustodiaCriptoEscolhida?.Codigo gives null and the preview carries no custody.
    /// </summary>
    private OpcaoDeCustodia _custodiaCripto = null!;

    /// <summary>Onde os ativos de uma nota de cripto ficam (custódia própria ou exchange).</summary>
    public IReadOnlyList<OpcaoDeCustodia> OpcoesDeCustodia { get; } =
        CustodiaCripto.Todas.Select(c => new OpcaoDeCustodia(c, CustodiaCripto.Rotulo(c))).ToList();

    /// <summary>A custódia escolhida para a nota de cripto.</summary>
    public OpcaoDeCustodia CustodiaCriptoEscolhida
    {
        get => _custodiaCripto;
        set => SetProperty(ref _custodiaCripto, value);
    }

    /// <summary>O par código → rótulo, para a combinação da tela.</summary>
    /// <param name="Codigo">O código que vai para o banco.</param>
    /// <param name="Rotulo">O nome que a pessoa vê.</param>
    public sealed record OpcaoDeCustodia(string Codigo, string Rotulo)
    {
        /// <inheritdoc />
        public override string ToString() => Rotulo;
    }

    /// <summary>Se a prévia tem algo de criptoativos.</summary>
    public bool TemCripto => Previa?.TemCripto == true;

    /// <summary>Se há linhas para gravar (há algo marcado para entrar).</summary>
    public bool PodeConfirmar => Previa?.ParaGravar > 0;

    private RelayCommand? _cmdConfirmar;
    /// <summary>Grava o marcado numa transação só.</summary>
    public RelayCommand ConfirmarCommand => _cmdConfirmar ??= new RelayCommand(() =>
    {
        try
        {
            // Checked before any validation, so that without write permission nothing gets as far
            // as the importer.
            ExigirEscrita();
            // Without a preview there is nothing to save. This case updates Resultado here itself
            // because it returns early.
            if (Previa is null) { Resultado = "Leia a planilha antes de gravar."; OnPropertyChanged(nameof(Resultado)); return; }
            // Com mais de uma instituição na prévia e sem conta escolhida,
            // nada é gravado: o day trade só existe dentro da mesma instituição.
            if (CorretoraEscolhida is null && Previa.InstituicoesDasOperacoes.Count > 1)
            {
                Resultado = "Nada foi gravado: este arquivo traz " + Previa.InstituicoesDasOperacoes.Count +
                    " instituições (" + string.Join(", ", Previa.InstituicoesDasOperacoes) +
                    "), e o day trade só existe dentro da mesma instituição. Escolha a conta de corretora " +
                    "para o BRABELIX separar as operações de cada uma.";
                OnPropertyChanged(nameof(Resultado));
                return;
            }
            // A custódia é atributo da planilha (uma por arquivo), não da
            // operação: a escolha da tela vai para a prévia antes de gravar.
            Previa.CustodiaCripto = CustodiaCriptoEscolhida?.Codigo;
            // The custody choice has to be written into the preview before Confirmar, because
            // Confirmar reads it from the preview rather than taking it as a parameter. A null
            // account id means the operations are saved without a brokerage account.
            var r = _import.Confirmar(Previa, CorretoraEscolhida?.Id);

            // A apuração é refeita a partir do primeiro mês mexido.
            string? apuracao = null;
            // The recalculation reads the date as yyyy-MM-dd: year from characters 0–3, month from
            // 5–6. For "2024-03-15" that is year 2024, month 3. Any value that is not exactly 10
            // characters skips the recalculation entirely instead of throwing.
            if (r.PrimeiraDataRv is { Length: 10 } dataRv)
                apuracao = _recalculoRv.AposMudanca(int.Parse(dataRv[..4], CultureInfo.InvariantCulture),
                    int.Parse(dataRv.Substring(5, 2), CultureInfo.InvariantCulture));
            // Cripto só é recalculada quando teve operação de cripto gravada:
            // uma B3 de ações não mexe no total de cripto do ano.
            if (r.PrimeiraDataCripto is { Length: 10 } dataCripto)
            {
                var avisoCripto = _recalculoCripto.AposMudanca(int.Parse(dataCripto[..4], CultureInfo.InvariantCulture),
                    int.Parse(dataCripto.Substring(5, 2), CultureInfo.InvariantCulture));
                // The crypto notice is appended after the RV one, separated by a space. Either can
                // be null on its own.
                if (avisoCripto is not null)
                    apuracao = apuracao is null ? avisoCripto : apuracao + " " + avisoCripto;
            }

            // Re-analyzing the same file after saving rebuilds the preview from the database. Rows
            // just saved show up as duplicates and PodeConfirmar drops, so a second click cannot
            // save the same rows again. This must come after the recalculation, which needs `r`
            // but not the old preview.
            AnalisarCommand.Execute(null);

            var txt = "Gravado: " + Plural.De(r.Operacoes, "operação", "operações") + " e " +
                      Plural.De(r.Proventos, "provento", "proventos");
            if (r.Cripto > 0)
                txt += " e " + Plural.De(r.Cripto, "operação de cripto", "operações de cripto");
            if (r.EventosDeAplicacao > 0)
            {
                txt += " e " + Plural.De(r.EventosDeAplicacao, "movimento de aplicação", "movimentos de aplicação");
                if (r.AplicacoesCriadas > 0)
                    txt += " (" + Plural.De(r.AplicacoesCriadas, "aplicação nova", "aplicações novas") + ")";
                if (r.RendimentosNoFechamento > 0)
                    txt += " — " + Plural.De(r.RendimentosNoFechamento,
                        "aplicação zerou e o rendimento foi lançado pela diferença",
                        "aplicações zeraram e o rendimento foi lançado pela diferença");
            }
            if (r.PrevidenciasSemCadastro > 0)
                txt += " — " + Plural.De(r.PrevidenciasSemCadastro,
                           "movimento de previdência ficou de fora", "movimentos de previdência ficaram de fora") +
                       ": cadastre o plano (PGBL ou VGBL) em " + MenuPrincipal.CaminhoDe("tela.previdencia") +
                       ", com o mesmo nome, e importe de novo";
            if (r.PrevidenciasCriadas.Count > 0)
                txt += " — " + Plural.De(r.PrevidenciasCriadas.Count,
                           "plano de previdência criado pelo extrato", "planos de previdência criados pelo extrato") +
                       ": " + string.Join("; ", r.PrevidenciasCriadas) +
                       "; confira o regime e o titular em " + MenuPrincipal.CaminhoDe("tela.previdencia");
            if (r.ResgatesSemRegime > 0)
                txt += " — " + Plural.De(r.ResgatesSemRegime,
                           "resgate de previdência ficou de fora", "resgates de previdência ficaram de fora") +
                       ": o plano está sem regime; escolha progressivo ou regressivo em " +
                       MenuPrincipal.CaminhoDe("tela.previdencia") + " e importe de novo";
            if (r.PosicoesInformadas > 0)
                txt += " e " + Plural.De(r.PosicoesInformadas, "posição de aplicação", "posições de aplicação");
            if (r.PosicoesSemCadastro > 0)
                txt += " — " + Plural.De(r.PosicoesSemCadastro,
                           "posição de fundo ficou de fora", "posições de fundo ficaram de fora") +
                       ": cadastre o fundo em Investimentos › Aplicações (renda fixa e fundos), com o mesmo nome, e importe de novo";
            if (r.CustodiasB3 > 0)
                txt += " e " + Plural.De(r.CustodiasB3, "linha de custódia da B3", "linhas de custódia da B3") +
                       ", para conferir a carteira em Relatórios › Relatórios, no link «Conferir a implantação» (a carteira não muda)";
            if (r.Alugueis > 0)
                txt += " e " + Plural.De(r.Alugueis, "contrato de aluguel de ações", "contratos de aluguel de ações");
            if (r.CorretagensDoAluguel > 0)
                txt += " e " + Plural.De(r.CorretagensDoAluguel,
                           "corretagem de nota de empréstimo", "corretagens de notas de empréstimo") +
                       " como custo na conta da corretora";
            if (r.CorretagensAguardandoOExtrato > 0)
                txt += " — " + Plural.De(r.CorretagensAguardandoOExtrato,
                           "corretagem de nota de empréstimo espera", "corretagens de notas de empréstimo esperam") +
                       " a linha do extrato da corretora, que manda no dinheiro da conta";
            if (r.AlugueisSemConta > 0)
                txt += " — " + Plural.De(r.AlugueisSemConta,
                           "contrato de aluguel ficou de fora", "contratos de aluguel ficaram de fora") +
                       ": escolha a conta da corretora e grave de novo";
            if (r.RecusasDoAluguel.Count > 0)
                txt += " — não gravei: " + string.Join(" ", r.RecusasDoAluguel);
            if (r.CriptoSemCustodia > 0)
                txt += " — " + Plural.De(r.CriptoSemCustodia,
                           "operação de cripto ficou de fora", "operações de cripto ficaram de fora") +
                       ": escolha a custódia e grave de novo";
            if (apuracao is not null)
                txt += " " + apuracao;
            if (r.AtivosCriados > 0)
                txt += " (" + Plural.De(r.AtivosCriados, "ativo novo", "ativos novos") + ")";
            if (r.ContasPorInstituicao.Count > 0)
                txt += " — cada instituição na sua conta: " + string.Join("; ", r.ContasPorInstituicao);
            if (r.ClassesPresumidas.Count > 0)
                txt += " — confira a classe em Investimentos › Ativos antes de apurar: " +
                       string.Join(", ", r.ClassesPresumidas) + " entrou sem classe conhecida";
            // A missing account is flagged only when operations were saved. Earnings and other
            // movements without an account do not trigger this notice.
            txt += CorretoraEscolhida is null && r.Operacoes > 0
                ? " — as operações entraram SEM conta de corretora; informe a conta em Operações para a apuração por declarante."
                : ".";
            Resultado = txt;
        }
        catch (Exception ex) { Resultado = "Não gravei: " + ex.Message; }
        OnPropertyChanged(nameof(Resultado));
        OnPropertyChanged(nameof(PodeConfirmar));
    });
}
