using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Os DARFs do banco e a hora de pagar cada um (M13). A lista é relida a cada visita e a cada ação; pode vir filtrada a um
/// mês/pessoa (<see cref="Filtrar"/>), com aviso de que o foco está ativo e atalho para ver tudo (<see cref="MostrarTodosCommand"/>).
/// <para>A classificação (pago a menos / em dia / a maior / pendente) e a mora vêm do <see cref="DarfMotor"/> e do
/// <see cref="MoraDeDarf"/>; o devido atual é o imposto do computado da apuração no mês de competência do DARF.</para>
/// <para>O «hoje» que classifica cada DARF sai do relógio da máquina, ou do construtor (teste).</para></summary>
public sealed class DarfViewModel : ViewModelBase
{
    private readonly DarfMotor _motor = new();
    private readonly DarfRepository _darf;
    private readonly SqliteConnection _conn;
    private readonly TaxasDiariasService _taxas;
    private readonly string _hoje;
    private readonly DateOnly _hojeDia;

    private const string Recorte = "competencia_ano=@ano AND competencia_mes=@mes AND COALESCE(pessoa_id,0)=COALESCE(@pessoaId,0) ";
    private const string MaisRecente = " ORDER BY computado_em DESC, id DESC LIMIT 1";

    private readonly IReadOnlyList<Conta> _contasDoPagamento;

    public const string TodosOsAnos = "Todos os anos";

    private RelayCommand? _cmdMostrarTodos;
    private RelayCommand<DarfLinhaVM>? _cmdCopiarSicalc;

    public const string EnderecoDoSicalc = "https://sicalc.receita.economia.gov.br/sicalc/principal";

    private RelayCommand? _cmdAbrirSicalc;
    private RelayCommand<DarfLinhaVM>? _cmdRegistrarPagamentoCommand;
    private RelayCommand<DarfLinhaVM>? _cmdAjustarValorCommand;
    private RelayCommand<DarfLinhaVM>? _cmdVoltarAoCalculadoCommand;

    public ObservableCollection<DarfLinhaVM> Darfs { get; } = new();
    public IReadOnlyList<string> Anos { get; private set; } = new[] { TodosOsAnos };
    private string _anoEscolhido = TodosOsAnos;

    /// <summary>Recarrega o que está na tela daquele ano. Pode ser <see cref="TodosOsAnos"/> — «nenhum ano» não é filtrar: é tudo.</summary>
    public string AnoEscolhido { get => _anoEscolhido; set { if (string.IsNullOrEmpty(value) || value == _anoEscolhido) return; _anoEscolhido = value; OnPropertyChanged(nameof(AnoEscolhido)); Recarregar(); OnPropertyChanged(nameof(MensagemVazio)); } }

    /// <summary>O que a última ação da tela deu.</summary>
    public string ResultadoBaixa { get; private set; } = "";

    public GraficoVM GraficoDoAno { get; } = new("O imposto de cada mês do ano: pago e a recolher");

    /// <summary>Os meses do ano de <see cref="AnoDoGrafico"/> (vazio junto com o gráfico).</summary>
    public IReadOnlyList<MesDoImposto> MesesDoGrafico { get; private set; } = Array.Empty<MesDoImposto>();

    public DarfViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _darf = new DarfRepository(conn);
        _conn = conn;
        _taxas = new TaxasDiariasService(conn);
        _contasDoPagamento = new ContaRepository(conn).Listar().Where(c => c.Ativa && c.Tipo != "cartao" && c.Moeda == "BRL").ToList();
        _hoje = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", Inv);
        if (!DateOnly.TryParseExact(_hoje, "yyyy-MM-dd", Inv, DateTimeStyles.None, out _hojeDia))
            throw new ArgumentException(
                $"«hoje» da tela de DARFs tem de ser uma data yyyy-MM-dd (a mora conta dias) — recebi «{_hoje}».", nameof(hojeIso));
        Recarregar();
    }

    /// <summary>O «valor devido atual» do DARF, do que foi apurado no mês de competência dele — ou <c>null</c> se a competência
    /// não tem formato conhecido ou não há apuração: nunca se inventa.</summary>
    private decimal? DevidoAtual(Darf d)
    {
        // Competência is read as "yyyy-MM..." by position: the first four characters are the year
        // and characters 5–6 the month, so "2024-03" gives ano=2024, mes=3. Anything shorter than
        // seven characters, or not numeric at those positions, yields null and the caller falls
        // back to the DARF's own Valor.
        if (d.Competencia.Length < 7 || !int.TryParse(d.Competencia[..4], out var ano) || !int.TryParse(d.Competencia.Substring(5, 2), out var mes)) return null;
        string? sql = GeradorDeDarf.TributoDe(d) switch
        {
            "rv_6015" => "SELECT json_extract(computado_json,'$.imposto_a_pagar') FROM apuracao WHERE motor='rv' AND "
                + Recorte + MaisRecente,
            // Só o imposto das custódias que não são do exterior.
            "cripto_4600" => "SELECT (SELECT COALESCE(SUM(json_extract(e.value,'$.imposto')),0) "
                + "        FROM json_each(a.computado_json,'$.por_custodia') e "
                + "        WHERE json_extract(e.value,'$.custodia') IS NOT 'exterior') FROM apuracao a WHERE a.motor='cripto' AND "
                + Recorte + MaisRecente,
            "carne_0190" => "SELECT json_extract(computado_json,'$.imposto') FROM apuracao WHERE motor='carne' AND "
                + Recorte + MaisRecente,
            // O ganho do mês é por bem: leva o bem do DARF na igualdade.
            "gcap_4600" => "SELECT json_extract(computado_json,'$.imposto') FROM apuracao WHERE motor='gcap' AND "
                + Recorte + "AND COALESCE(bem_id,0)=COALESCE(@bemId,0)" + MaisRecente,
            _ => null,
        };
        if (sql is null) return null;
        // The JSON value comes back as a double; a missing apuração row gives null, which is
        // passed on as null rather than zero so that an absent apuração is never read as "nothing
        // owed".
        var valor = _conn.ExecuteScalar<double?>(sql, new { ano, mes, pessoaId = d.PessoaId, bemId = d.BemId });
        // Rounded to centavos away from zero, so 12.345 becomes 12.35; without this, float noise
        // such as 12.3499999 would make pago and devido differ by a fraction and misclassify an
        // exact payment.
        return valor is { } v ? Math.Round((decimal)v, 2, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>A classificação do M13 para um DARF. O «hoje» é o relógio da máquina — vencido contado a partir só desta data.</summary>
    private ResultadoDarf Classificar(Darf d)
    {
        decimal pago = d.ValorPago ?? 0m;
        // Devido is the apurado tax (or the stored Valor when there is none) plus whatever was
        // accumulated into this DARF; e.g. apurado 80,00 with Acumulado 15,00 gives devido 95,00.
        decimal devido = (DevidoAtual(d) ?? d.Valor) + (d.Acumulado ?? 0m);
        // Zero paid is "not paid" (None), checked before the comparisons so an unpaid DARF is
        // never reported as PagoMenor.
        var status = pago == 0m ? M13CalculadoVsPago.nao_pago : pago < devido ? M13CalculadoVsPago.pago_menor
                   : pago > devido ? M13CalculadoVsPago.pago_maior : M13CalculadoVsPago.igual;
        // Vencimento and _hoje are both yyyy-MM-dd, so ordinal text order is date order; a DARF
        // due today is not yet overdue, only one due strictly before today is.
        var comp = string.CompareOrdinal(d.Vencimento, _hoje) < 0 ? M13Competencia.atrasada : M13Competencia.corrente;
        var cenario = new CenarioDarf(status, comp, GeradorDeDarf.MotorDe(d), devido, pago, $"darf-{d.Id}");
        return _motor.Apurar(cenario);
    }

    /// <summary>A mora do DARF — ou <c>null</c>: sem mora, abaixo do mínimo ou sem diferença a recolher.</summary>
    /// <remarks>Com valor ajustado à mão (<c>ValorAjustado</c>), a diferença devida é a entre o total a recolher e o que já foi pago.</remarks>
    private ResultadoMora? Mora(Darf d, ResultadoDarf r, Func<int, int, decimal?> selicDoMes)
    {
        // No mora when the motor reports none, when the DARF was marked below the minimum, or when
        // nothing is left to pay.
        if (!r.TemMora || d.Status == "abaixo_minimo" || r.Diferenca <= 0m) return null;
        if (!DateOnly.TryParseExact(d.Vencimento, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var venc)) return null;
        // With a hand-adjusted value the motor's Diferenca is not used; what remains is
        // TotalARecolher minus what was paid, floored at zero (e.g. 100,00 − 120,00 gives 0 and no
        // mora).
        decimal devida = d.ValorAjustado is not null ? Math.Max(0m, d.TotalARecolher - (d.ValorPago ?? 0m)) : r.Diferenca;
        return devida > 0m ? MoraDeDarf.Calcular(devida, venc, _hojeDia, selicDoMes) : null;
    }

    /// <summary>Já houve pagamento e ele ficou abaixo do devido: a linha pede o que falta, não repete o que foi pago.</summary>
    private static bool AComplementar(Darf d, ResultadoDarf r)
        => d.ValorPago is { } pago && pago > 0m && r.Classificacao == M13Classificacao.a_complementar;

    public bool Vazio => Darfs.Count == 0;

    public string MensagemVazio => !TemFiltro
        ? (_anoEscolhido == TodosOsAnos
            ? "Nenhum DARF preparado ainda."
            : $"Nenhum DARF de {_anoEscolhido}.")
        : $"Nenhum DARF de {FiltroTxtCurto}.";

    public bool TemVariosAnos => Anos.Count > 2; // o «Todos os anos» não conta

    public void Recarregar()
    {
        Darfs.Clear();
        // A selic desta visita, por mês: cada DARF pediria a mesma taxa de novo.
        var selic = new Dictionary<(int A, int M), decimal?>();
        string hojeBr = DataDoDominio.ParaTela(_hoje);
        var darfs = _darf.Listar();
        // Maps each DARF id to its competência so a line summed into another can show that one's
        // month without another query.
        var competenciaDe = darfs.ToDictionary(x => x.Id, x => x.Competencia);
        Anos = new[] { TodosOsAnos }
            .Concat(darfs.Select(x => x.Competencia.Length >= 4 ? x.Competencia[..4] : x.Competencia)
                .Distinct().OrderByDescending(a => a, StringComparer.Ordinal))
            .ToList();
        // A year that disappeared after a reload (e.g. its last DARF was removed) falls back to
        // everything instead of leaving an empty screen.
        if (!Anos.Contains(_anoEscolhido)) _anoEscolhido = TodosOsAnos;
        foreach (var n in new[] { nameof(Anos), nameof(TemVariosAnos), nameof(AnoEscolhido) }) OnPropertyChanged(n);
        var pessoas = new PessoaRepository(_conn).Listar().ToDictionary(p => p.Id, p => p.Nome);
        // The year filter and the focus filter (PassaNoFiltro) both apply; the focus filter
        // matches the whole competência exactly.
        foreach (var d in darfs.Where(x => (_anoEscolhido == TodosOsAnos || x.Competencia.StartsWith(_anoEscolhido, StringComparison.Ordinal)) && PassaNoFiltro(x)))
        {
            var r = Classificar(d);
            Darfs.Add(new DarfLinhaVM(d)
            {
                Resultado = r,
                Contribuinte = d.PessoaId is { } pessoaId
                    ? (pessoas.TryGetValue(pessoaId, out var nome) ? nome : $"pessoa {pessoaId}")
                    : "consolidado",
                SomadoAoComp = d.SomadoEm is { } somaId && competenciaDe.TryGetValue(somaId, out var compSoma) ? compSoma : null,
                MesesSomados = darfs.Where(x => x.SomadoEm == d.Id).Select(x => x.Competencia).ToList(),
                Mora = Mora(d, r, (a, m) => selic.TryGetValue((a, m), out var v) ? v : selic[(a, m)] = _taxas.SelicDoMes(a, m)),
                HojeTela = hojeBr,
                ValorPagoDigitado = AComplementar(d, r) ? "" : d.ValorPago?.ToString("N2", Br) ?? "",
                DataPagamentoDigitada = !AComplementar(d, r) && d.DataPagamento is { } dataPaga ? DataDoDominio.ParaTela(dataPaga) : hojeBr,
                MultaDigitada = !AComplementar(d, r) && d.ValorPago is not null && d.MultaPaga is { } m ? m.ToString("N2", Br) : "",
                JurosDigitados = !AComplementar(d, r) && d.ValorPago is not null && d.JurosPagos is { } j ? j.ToString("N2", Br) : "",
                ContasDoPagamento = _contasDoPagamento,
                // A conta da saída já lançada; senão, a única conta possível.
                ContaDoPagamento = (d.LancamentoId is { } saida
                    && new LancamentoRepository(_conn).Obter(saida)?.ContaId is { } contaDaSaida
                    ? _contasDoPagamento.FirstOrDefault(c => c.Id == contaDaSaida)
                    : null)
                    ?? (_contasDoPagamento.Count == 1 ? _contasDoPagamento[0] : null),
            });
        }
        OnPropertyChanged(nameof(Vazio));
        // Notification is done after the list is rebuilt so that totals and messages read the new
        // lines.
        NotificarBaixa();
        AtualizarTotais();
    }

    /// <summary>O foco vindo de outra tela: a lista mostra só o mês (e a pessoa) pedidos.</summary>
    public bool TemFiltro => _filtroComp != null;
    private string FiltroTxtCurto => _filtroComp is { Length: 7 } c ? c[5..] + "/" + c[..4]
        + (_filtroComPessoa ? " · " + NomeDaPessoa(_filtroPessoa) : "") : "";
    public string FiltroTxt => TemFiltro ? $"Mostrando os DARFs de {FiltroTxtCurto}." : "";

    private string NomeDaPessoa(long? id) => id is { } i
        ? new PessoaRepository(_conn).Listar().FirstOrDefault(p => p.Id == i)?.Nome ?? $"pessoa {id}"
        : "consolidado";

    private string? _filtroComp;
    private long? _filtroPessoa;
    private bool _filtroComPessoa;

    private bool PassaNoFiltro(Darf d)
    {
        if (_filtroComp is null) return true;
        if (d.Competencia != _filtroComp) return false;
        // A null person is treated as 0, which matches the COALESCE(pessoa_id,0) used in the SQL,
        // so the consolidated DARF matches a null person filter.
        return !_filtroComPessoa || (d.PessoaId ?? 0) == (_filtroPessoa ?? 0);
    }

    /// <summary>
    /// The competência is formatted as yyyy-MM with zero padding so it compares equal to the stored
    /// text; FiltroTxtCurto relies on its length of 7.
    /// </summary>
    public void Filtrar(int ano, int mes, long? pessoaId, bool comPessoa = true) { _filtroComp = $"{ano:D4}-{mes:D2}"; _filtroPessoa = pessoaId; _filtroComPessoa = comPessoa; Recarregar(); NotificarFiltro(); }

    /// <summary>Entra vindo de outra tela: lê a competência pedida e filtra a lista por ela.</summary>
    public DarfViewModel AbrirSobre(ItemSelecionado? sobre)
    {
        var pedido = RotaComCompetencia.LerPedido(sobre);
        if (pedido is not null) Filtrar(pedido.Ano, pedido.Mes, pedido.PessoaId, pedido.TemPessoa);
        return this;
    }

    public RelayCommand MostrarTodosCommand => _cmdMostrarTodos ??= new RelayCommand(() =>
    {
        // All three filter fields are cleared together; TemFiltro only checks _filtroComp.
        _filtroComp = null; _filtroPessoa = null; _filtroComPessoa = false;
        Recarregar(); NotificarFiltro();
    });

    private void NotificarFiltro()
    {
        foreach (var n in new[] { nameof(TemFiltro), nameof(FiltroTxt), nameof(MensagemVazio) }) OnPropertyChanged(n);
    }

    /// <summary>Escreve na área de transferência; a janela injeta.</summary>
    public Func<string, Task>? Clipboard { get; set; }

    public RelayCommand<DarfLinhaVM> CopiarSicalcCommand => _cmdCopiarSicalc ??= new RelayCommand<DarfLinhaVM>(async l =>
    {
        if (l is null) return;
        if (Clipboard is null)
        {
            ResultadoBaixa = "Não foi possível copiar: a área de transferência não está disponível nesta janela.";
            NotificarBaixa();
            return;
        }
        try
        {
            // The text is copied from the line as it is, which already reflects any hand-adjusted
            // value.
            await Clipboard(l.SicalcTexto);
            ResultadoBaixa = $"Campos do DARF {l.Codigo} de {l.CompetenciaFmt} copiados — cole no Sicalc Web da Receita.";
        }
        catch (Exception ex) { ResultadoBaixa = "Não foi possível copiar: " + ex.Message; }
        // The result is reported in every branch, including failure, so the message area always
        // shows the latest attempt.
        NotificarBaixa();
    });

    /// <summary>Abre um endereço no navegador; a janela injeta.</summary>
    public Action<string>? AbrirNavegador { get; set; }

    public RelayCommand AbrirSicalcCommand => _cmdAbrirSicalc ??= new RelayCommand(() =>
    {
        var erro = LinkExterno.Visitar(EnderecoDoSicalc, AbrirNavegador);
        ResultadoBaixa = erro.Length == 0 ? "O Sicalc Web da Receita abriu no navegador: cole lá os campos copiados." : erro;
        NotificarBaixa();
    });

    public bool TemResultadoBaixa => ResultadoBaixa.Length > 0;

    public RelayCommand<DarfLinhaVM> AjustarValorCommand => _cmdAjustarValorCommand ??= new RelayCommand<DarfLinhaVM>(linha =>
    {
        if (linha is null) return;
        try
        {
            ExigirEscrita();
            // The value is parsed in the app's Brazilian money format; zero or negative values are
            // refused because an adjusted DARF must have something to pay.
            var valor = DinheiroDigitado.Ler(linha.ValorAjustadoDigitado, false);
            if (!valor.EhOk || valor.Valor <= 0m)
            {
                ResultadoBaixa = valor.Mensagem ?? $"«{linha.ValorAjustadoDigitado}» não é um valor — informe o valor do DARF maior que zero (ex.: 1.234,56).";
                NotificarBaixa();
                return;
            }
            _darf.AjustarValor(linha.Id, valor.Valor);
            ResultadoBaixa = $"DARF {linha.Codigo} de {linha.CompetenciaFmt}: valor ajustado à mão para {valor.Valor.ToString("N2", Br)} (o calculado, {linha.CalculadoFmt}, "
                + "segue acompanhando a apuração). O compromisso da agenda e os campos do Sicalc Web passam a usar o ajustado.";
        }
        catch (Exception ex) { ResultadoBaixa = "Não deu para ajustar: " + ex.Message; }
        // The list is reloaded even after a failure, so the screen matches what is actually
        // stored.
        Recarregar();
        NotificarBaixa();
    });

    public RelayCommand<DarfLinhaVM> VoltarAoCalculadoCommand => _cmdVoltarAoCalculadoCommand ??= new RelayCommand<DarfLinhaVM>(linha =>
    {
        if (linha is null) return;
        try
        {
            ExigirEscrita();
            // Passing null clears the hand-adjusted value, which makes the DARF follow the
            // calculated value again.
            _darf.AjustarValor(linha.Id, null);
            ResultadoBaixa = $"DARF {linha.Codigo} de {linha.CompetenciaFmt}: o valor voltou ao calculado ({linha.CalculadoFmt}).";
        }
        catch (Exception ex) { ResultadoBaixa = "Não deu para voltar ao calculado: " + ex.Message; }
        Recarregar();
        NotificarBaixa();
    });

    /// <summary>Registra o pagamento de um DARF: valor, multa, juros, data e a conta de onde o dinheiro saiu.</summary>
    public RelayCommand<DarfLinhaVM> RegistrarPagamentoCommand => _cmdRegistrarPagamentoCommand ??= new RelayCommand<DarfLinhaVM>(linha =>
    {
        if (linha is null) return;
        try
        {
            ExigirEscrita();
            var valor = DinheiroDigitado.Ler(linha.ValorPagoDigitado, false);
            if (!valor.EhOk || valor.Valor <= 0m)
            {
                ResultadoBaixa = valor.Mensagem ?? $"«{linha.ValorPagoDigitado}» não é um pagamento — informe um valor maior que zero (ex.: 1.234,56).";
                NotificarBaixa();
                return;
            }
            var multa = LerNaoNegativo(linha.MultaDigitada, "multa", out var erroMulta);
            var juros = LerNaoNegativo(linha.JurosDigitados, "juros", out var erroJuros);
            // The multa error takes precedence; both values are parsed first so blank fields read
            // as zero.
            if ((erroMulta ?? erroJuros) is { } erro) { ResultadoBaixa = erro; NotificarBaixa(); return; }
            var iso = DataDoDominio.LerParaIso(linha.DataPagamentoDigitada);
            if (iso is null) { ResultadoBaixa = $"«{linha.DataPagamentoDigitada}» não é uma data — informe o dia do pagamento como dd/mm/aaaa."; NotificarBaixa(); return; }
            // O pagamento antes da competência não existe. ISO ordena como texto.
            var deCompetencia = linha.D.Competencia.Length >= 7 && linha.D.Competencia[4] == '-'
                ? linha.D.Competencia[..7] + "-01" : null;
            if (deCompetencia is not null && string.CompareOrdinal(iso, deCompetencia) < 0)
            {
                ResultadoBaixa = $"O pagamento em {DataDoDominio.ParaTela(iso)} é anterior à competência do DARF ({linha.CompetenciaFmt}) — confira o ano do dia do pagamento.";
                NotificarBaixa(); return;
            }
            // Pagamento no futuro: compara com o «hoje» da tela.
            var hojeIso = DataDoDominio.LerParaIso(linha.HojeTela);
            // If the screen's hoje cannot be read, the future-date check is skipped rather than
            // blocking the payment.
            if (hojeIso is not null && string.CompareOrdinal(iso, hojeIso) > 0)
            {
                ResultadoBaixa = $"O pagamento em {DataDoDominio.ParaTela(iso)} é depois de hoje — registre o pagamento no dia em que ele saiu da conta.";
                NotificarBaixa(); return;
            }
            if (linha.ContaDoPagamento is not { } c)
            {
                ResultadoBaixa = "Escolha a conta de onde o dinheiro saiu — o pagamento vira a saída dela no extrato.";
                NotificarBaixa(); return;
            }
            // The last argument tells the service whether this payment complements an earlier one
            // that fell short.
            var r = new BRABELIX.Data.Services.PagamentoDeDarfService(_conn).Registrar(linha.Id, valor.Valor, multa, juros, iso, c.Id, linha.Resultado.Classificacao == M13Classificacao.a_complementar);
            // The list is reloaded before the message is built, but the message uses the values
            // from this command, not from the new lines.
            Recarregar();
            ResultadoBaixa = $"Pagamento do DARF {linha.Codigo} de {linha.CompetenciaFmt} registrado: principal {valor.Valor.ToString("N2", Br)} + multa {multa.ToString("N2", Br)} + juros {juros.ToString("N2", Br)} = {r.Total.ToString("N2", Br)} — "
                + (r.LigadoAExistente ? $"ligado ao lançamento de {r.Total.ToString("N2", Br)} que já estava em «{c.Nome}»." : $"a saída entrou em «{c.Nome}» em {DataDoDominio.ParaTela(iso)}, na categoria IRPF/DARF.");
        }
        catch (Exception ex) { ResultadoBaixa = ex.Message; }
        NotificarBaixa();
    });

    private void NotificarBaixa()
    {
        OnPropertyChanged(nameof(ResultadoBaixa));
        OnPropertyChanged(nameof(TemResultadoBaixa));
    }

    /// <summary>As linhas na tela, em números brutos, para os totais e o gráfico.</summary>
    private IEnumerable<DarfNaTela> LinhasNaTela()
        => Darfs.Select(l => new DarfNaTela(l.D.Competencia, l.D.Status, l.D.Vencimento, l.D.Codigo, l.D.ValorPago, l.Resultado.Diferenca));

    /// <summary>A soma dos DARFs a pagar, o próximo vencimento — da mesma lista da grade.</summary>
    public ARecolherDosDarfs? ARecolher { get; private set; }

    /// <summary>
    /// The numbers block is hidden when the list is empty, even if totals were computed.
    /// </summary>
    public bool TemNumerosDosDarfs => !Vazio && ARecolher != null;

    public string ARecolherGrandeFmt => ARecolher is { } a ? a.Total.ToString("C2", BrL) : "—";
    public string ARecolherDetalhe => ARecolher is { } a
        ? a.Quantos == 0 ? "nenhum DARF a pagar nesta lista" : $"{Plural.De(a.Quantos, "DARF a pagar", "DARFs a pagar")}"
          + (a.Vencidos > 0 ? $", {Plural.De(a.Vencidos, "vencido", "vencidos")}: veja a multa e os juros na linha" : "")
        : "";

    public string ProximoVencimentoFmt => ARecolher?.ProximoVencimento is { } v ? DataDoDominio.ParaTela(v) : "—";
    public string ProximoVencimentoDetalhe => ARecolher is { } a
        ? a.ProximoVencimento is null
            ? (a.Quantos > 0 ? "os DARFs a pagar já venceram" : "nada a vencer")
            : $"código {a.ProximoCodigo} · {a.ProximoValor.ToString("C2", BrL)}"
        : "";

    /// <summary>O ano do gráfico: o escolhido na tela, ou — em <see cref="TodosOsAnos"/> — o mais recente da lista.</summary>
    public int? AnoDoGrafico { get; private set; }

    public string TituloDoGrafico => AnoDoGrafico is { } a ? $"O imposto de cada mês de {a}" : "";

    /// <summary>O gráfico do ano só aparece quando não há filtro.</summary>
    public bool MostraGraficoDoAno => !TemFiltro && GraficoDoAno.TemDesenho;

    /// <summary>Os meses do ano cujas linhas são todas abaixo do mínimo.</summary>
    private static IReadOnlyCollection<int> MesesSoAbaixoDoMinimo(IEnumerable<DarfNaTela> linhas, int ano)
    {
        // The year is padded to four digits to match the competência prefix; e.g. 2024 gives
        // "2024-".
        string prefixo = ano.ToString("0000", CultureInfo.InvariantCulture) + "-";
        return linhas
            .Where(l => l.Competencia.Length >= 7 && l.Competencia.StartsWith(prefixo, StringComparison.Ordinal))
            .GroupBy(l => l.Competencia.Substring(5, 2))
            .Where(g => g.All(l => l.Status == "abaixo_minimo")
                        && int.TryParse(g.Key, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(g => int.Parse(g.Key, CultureInfo.InvariantCulture))
            .ToHashSet();
    }

    /// <summary>Recalcula os totais e redesenha o gráfico do ano a partir da lista atual.</summary>
    private void AtualizarTotais()
    {
        var linhas = LinhasNaTela().ToList();
        // Totals come from the lines currently shown, so filters and the year choice change them.
        ARecolher = NumerosDasTelas.ARecolher(linhas, _hoje);

        // Os Anos vêm em ordem decrescente depois do «Todos os anos».
        string? escolhido = AnoEscolhido != TodosOsAnos ? AnoEscolhido : Anos.Skip(1).FirstOrDefault();
        // NumberStyles.None rejects signs and spaces; a non-numeric competência prefix leaves the
        // chart without a year.
        AnoDoGrafico = int.TryParse(escolhido, NumberStyles.None, CultureInfo.InvariantCulture, out var anoGraf) ? anoGraf : null;
        MesesDoGrafico = AnoDoGrafico is { } anoG ? NumerosDasTelas.MesesDoAno(linhas, anoG) : Array.Empty<MesDoImposto>();

        var meses = MesesDoGrafico;
        if (AnoDoGrafico is not { } ano || meses.Count == 0)
        {
            GraficoDoAno.Esvaziar();
        }
        else
        {
            var (pago, aRecolher) = NumerosDasTelas.TotaisDoAno(meses);
            var pequenos = MesesSoAbaixoDoMinimo(linhas, ano);
            // Base drawing size; the window redraws with its own size through the callback below.
            const double l0 = 720.0, a0 = 220.0;
            var desenho = GraficosDeUsoEImposto.BarrasDoAno(ano, meses, l0, a0, pequenos);
            // A year whose months produce no bars is shown as empty rather than as a blank frame.
            if (desenho.Tracos.Count == 0)
                GraficoDoAno.Esvaziar();
            else
                GraficoDoAno.Mostrar(desenho,
                    GraficosDeUsoEImposto.DescreverBarrasDoAno(ano, meses, pago, aRecolher, pequenos),
                    GraficosDeUsoEImposto.TabelaDoAno(ano, meses),
                    (l, a) => GraficosDeUsoEImposto.BarrasDoAno(ano, meses, l, a, pequenos));
        }

        foreach (var n in new[] { nameof(ARecolher), nameof(TemNumerosDosDarfs), nameof(ARecolherGrandeFmt),
            nameof(ARecolherDetalhe), nameof(ProximoVencimentoFmt), nameof(ProximoVencimentoDetalhe),
            nameof(AnoDoGrafico), nameof(TituloDoGrafico), nameof(MesesDoGrafico), nameof(MostraGraficoDoAno) })
            OnPropertyChanged(n);
    }

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly CultureInfo BrL = new("pt-BR");

    /// <summary>Lê um valor opcional de zero ou mais; em branco é zero.</summary>
    internal static decimal LerNaoNegativo(string texto, string nome, out string? erro)
    {
        erro = null;
        // Blank means zero, so multa and juros are optional when registering a payment.
        if (string.IsNullOrWhiteSpace(texto)) return 0m;
        var lido = DinheiroDigitado.Ler(texto, false);
        if (!lido.EhOk || lido.Valor < 0m)
        {
            erro = lido.Mensagem ?? $"«{texto}» não é um valor de {nome} — informe 0 ou mais (ex.: 12,34), ou deixe em branco.";
            return 0m;
        }
        return lido.Valor;
    }
}
