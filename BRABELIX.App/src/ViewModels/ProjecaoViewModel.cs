using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Projeção de independência financeira — FIRE, aporte + juros compostos, inflação.
/// Só lê o banco: conta sobre o que o usuário já registrou e não grava nada nele.
/// O número é uma conta sobre premissas, nunca uma promessa sobre o futuro.
///
/// A tela PEDE ao usuário cada premissa que o histórico não cobre — retorno, taxa de retirada,
/// aporte, despesa-alvo e, se quiser a faixa do Monte Carlo, a volatilidade.
/// </summary>
public sealed class ProjecaoViewModel : ViewModelBase
{
    private readonly ProjecaoIndependenciaService _svc;
    private readonly string _hojeIso;
    private readonly BRABELIX.App.Services.PreferenciasService? _prefs;

    /// <summary>O texto que a tela mostra antes do primeiro cálculo.</summary>
    public const string TextoAntesDeCalcular =
        "Preencha as premissas à esquerda e clique em Calcular a projeção. " +
        "O FIRE, o Monte Carlo e o ano a ano aparecem aqui.";
    private readonly BRABELIX.Data.Services.SeedDaProjecao _doDado;
    private BRABELIX.Data.Services.SeedDaProjecao _seed;

    private string _aporte;
    private string _despesa;
    private string _retorno = "";
    private string _horizonte = "30";
    private string _taxaRetirada = "4,00";
    private string _volatilidade = "";
    private string _semente = "2026";
    // O sorteio do Monte Carlo: a faixa da projeção é uma estimativa, e o usuário escolhe quantos
    // cenários ela usa e de qual ponto de partida — todo cálculo a partir de uma semente é reprodutível.
    private string _simulacoes = "10.000";
    private string _jurosSaldoNegativo = "";

    private BRABELIX.Data.Services.Projecao? _p;
    private BRABELIX.Data.Services.Simulacao? _sim;

    public ObservableCollection<LinhaDaProjecao> Anos { get; } = new();

    /// <summary>A faixa de incerteza da projeção, ano a ano (valores de hoje): vazia até o usuário informar uma
    /// volatilidade.</summary>
    public ObservableCollection<LinhaDaFaixa> Faixa { get; } = new();

    /// <param name="prefs">Onde ficam as premissas que o usuário digitou da última vez — retorno, horizonte, taxa de
    /// retirada, volatilidade, simulações, semente, juros do saldo negativo, aporte e despesa-alvo.
    /// Pode ser <c>null</c> (testes que só precisam do VM).</param>
    public ProjecaoViewModel(SqliteConnection conn, string? hojeIso = null,
        BRABELIX.App.Services.PreferenciasService? prefs = null)
    {
        _prefs = prefs;
        // SEM executor: a projeção é uma consulta curta e uma conta.
        _svc = new ProjecaoIndependenciaService(conn);
        // Today's date in invariant ISO form unless a fixed date is injected, which keeps the
        // history-based premises reproducible.
        _hojeIso = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // As premissas que o histórico sustenta, já com o degrau do imposto aplicado.
        _doDado = new BRABELIX.App.Services.DegrauDoImpostoNaProjecao(conn).ComDegrauDeImposto(_svc.Seed(_hojeIso), _hojeIso);
        _seed = _doDado;
        _aporte = _seed.AporteMensal.Valor.ToString("N2", Br);
        _despesa = _seed.DespesaAnual.Valor.ToString("N2", Br);

        // O que o usuário digitou da última vez — depois do seed, para o cálculo inicial refletir as premissas
        // gravadas e não cair de volta num valor do histórico.
        var pm = _prefs?.Atual.PremissasDaProjecao;
        // Saved premises are applied after the history defaults so they win. An empty dictionary
        // leaves every default in place.
        if (pm != null && pm.Count > 0)
        {
            // A blank saved value counts as absent, so a stored empty string never overrides a
            // default such as the 30-year horizon.
            string? Pm(string k) => pm.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
            _retorno = Pm("retorno") ?? _retorno;
            _horizonte = Pm("horizonte") ?? _horizonte;
            _taxaRetirada = Pm("taxa") ?? _taxaRetirada;
            _volatilidade = Pm("volatilidade") ?? _volatilidade;
            _simulacoes = Pm("simulacoes") ?? _simulacoes;
            _semente = Pm("semente") ?? _semente;
            _jurosSaldoNegativo = Pm("juros_negativo") ?? _jurosSaldoNegativo;
            // A saved contribution or expense replaces the history figure as text. Recalcular then
            // compares it with the history value to decide the label.
            _aporte = Pm("aporte") ?? _aporte;
            _despesa = Pm("despesa") ?? _despesa;
        }

        RecalcularCommand = new RelayCommand(Recalcular);
        // The initial run happens here so the screen opens already calculated when saved premises
        // exist. With a blank return, it just leaves the prompt in Resultado.
        Recalcular();
    }

    /// <summary>
    /// ResultadoEhErro depends on _retorno, so typing a return can reveal an existing message
    /// without recalculating.
    /// </summary>
    public string Retorno { get => _retorno; set { if (SetProperty(ref _retorno, value)) OnPropertyChanged(nameof(ResultadoEhErro)); } }
    public string Aporte { get => _aporte; set => SetProperty(ref _aporte, value); }
    public string Despesa { get => _despesa; set => SetProperty(ref _despesa, value); }
    public string Horizonte { get => _horizonte; set => SetProperty(ref _horizonte, value); }
    public string TaxaRetirada { get => _taxaRetirada; set => SetProperty(ref _taxaRetirada, value); }

    /// <summary>Volatilidade anual (ex.: 15,00). Em branco = MODO DETERMINÍSTICO: o sistema não estima volatilidade de
    /// mercado, e por isso não desenha faixa nem probabilidade; preencher abre a faixa do Monte Carlo.</summary>
    public string Volatilidade { get => _volatilidade; set => SetProperty(ref _volatilidade, value); }
    public string Simulacoes { get => _simulacoes; set => SetProperty(ref _simulacoes, value); }

    /// <summary>Juros do saldo negativo, em % ao ano (ex.: 8,23). Em branco = cai no padrão do motor.</summary>
    public string JurosSaldoNegativo { get => _jurosSaldoNegativo; set => SetProperty(ref _jurosSaldoNegativo, value); }

    /// <summary>Mostra o campo só quando o histórico parte de patrimônio negativo — onde a premissa importa.</summary>
    public bool MostraJurosSaldoNegativo => _doDado.PatrimonioInicial.Valor < 0m;
    public string Semente { get => _semente; set => SetProperty(ref _semente, value); }

    public RelayCommand RecalcularCommand { get; }

    private string? _resultado;
    /// <summary>
    /// O veredicto da conta sobre o que foi digitado: vazio quando os números estão válidos, ou a
    /// explicação em texto puro quando o usuário digitou algo que não pode virar número.
    /// </summary>
    public string? Resultado
    {
        get => _resultado;
        private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(ResultadoEhErro)); }
    }

    /// <summary>
    /// Há uma mensagem de erro a mostrar — só depois que o usuário já digitou um retorno.
    /// </summary>
    public bool ResultadoEhErro => !string.IsNullOrEmpty(_resultado)
        && !string.IsNullOrWhiteSpace(_retorno);

    /// <summary>
    /// Há faixa de incerteza: o usuário informou uma volatilidade e a simulação fechou.
    /// </summary>
    public bool TemFaixa => _sim is not null;

    /// <summary>Há o que explicar sobre a ausência da faixa.</summary>
    public bool TemFaixaAusente => !string.IsNullOrEmpty(FaixaAusente);

    /// <summary>
    /// Há projeção para mostrar: a conta passou dos guardas e produziu o cenário determinístico.
    /// </summary>
    public bool Calculou => _p is not null;

    /// <summary>Verdadeiro enquanto não há projeção calculada.</summary>
    public bool AntesDeCalcular => !Calculou;

    /// <summary>O texto da tela antes de calcular, exposto pelo ViewModel. <see cref="TextoAntesDeCalcular"/> guarda
    /// a string.</summary>
    public string MensagemAntesDeCalcular => TextoAntesDeCalcular;

    /// <summary>Quando a faixa não existe, diz POR QUÊ — e nunca faz uma premissa ausente parecer um juízo.</summary>
    public string FaixaAusente
    {
        get
        {
            if (_sim is not null) return "";
            if (_p is not null)
                return "Sem a volatilidade não há faixa: informe nas premissas acima quanto você espera que o retorno varie de um " +
                    "ano para outro (em % ao ano). O BRABELIX não estima essa oscilação: a premissa é sua, como o retorno.";

            return "";
        }
    }

    /// <summary>A faixa de incerteza da projeção, em uma frase.</summary>
    public string FaixaFmt => _sim is null ? ""
        : _sim.FaixaColapsada
        ? "Com volatilidade ZERO os cenários simulados são todos iguais: a faixa colapsa na projeção " +
          $"determinística ({_sim.Fim.P50.ToString("C2", Br)} em valor de hoje)."
        : $"Em {_sim.Cenarios.ToString("N0", BrNum)} cenários simulados, o patrimônio no fim do horizonte " +
          $"(em valor de hoje) ficou entre {_sim.Fim.P10.ToString("C2", Br)} no cenário pessimista " +
          $"(10%) e {_sim.Fim.P90.ToString("C2", Br)} no otimista (90%), com {_sim.Fim.P50.ToString("C2", Br)} " +
          $"na mediana (50%).";

    /// <summary>
    /// A pergunta mais óbvia a esta faixa: <i>qual a chance de chegar lá?</i> Diz em quantos cenários o alvo
    /// foi alcançado em algum ano e em quantos ele ainda estava acima do alvo no fim.
    /// </summary>
    public string ProbabilidadeFmt
    {
        get
        {
            if (_sim is null || !_sim.AlvoConhecido) return "";

            decimal alcanca = _sim.ProporcaoQueAlcanca;
            decimal termina = _sim.ProporcaoQueTerminaAcima;

            // The no-scenarios case gets its own sentence because "0,00% of scenarios" would read
            // like a rounding result.
            if (alcanca == 0m)
                return "Em nenhum dos " + _sim.Cenarios.ToString("N0", BrNum) +
                    " cenários simulados o patrimônio chegou ao alvo dentro do horizonte.";

            var frase = $"Em {alcanca.ToString("P2", Br)} dos cenários simulados o " +
                "patrimônio chegou ao alvo em algum ano do horizonte";

            // Reaching the target in some year and still being above it at the end are measured
            // separately. When they differ, the gap is scenarios that crossed the target and later
            // lost it.
            if (alcanca != termina)
                return frase + $" — mas em apenas {termina.ToString("P2", Br)} ele ainda estava acima do " +
                    "alvo no fim. Alcançar o alvo e mantê-lo não são a mesma coisa: quando a inflação corrói " +
                    "mais do que o retorno recompõe, o alvo é cruzado e depois perdido.";

            return frase + ", e em todos eles ainda estava acima dele no fim.";
        }
    }

    /// <summary>Como a faixa foi gerada: quantidade de cenários, retorno e volatilidade, e os limites do modelo.</summary>
    public string NotaDaFaixa => _sim is null ? ""
        : "Faixa gerada por simulação de Monte Carlo com " +
          $"{_sim.Cenarios.ToString("N0", BrNum)} cenários (o sorteio é sempre o mesmo: refazer o cálculo com as " +
          $"mesmas premissas dá o mesmo resultado), retorno médio de {_sim.RetornoAnual.ToString("P2", Br)} a.a. e volatilidade de " +
          $"{_sim.VolatilidadeAnual.ToString("P2", Br)} a.a., ambos informados por VOCÊ. O fator anual é log-normal, com " +
          "os anos independentes entre si — o modelo não tem reversão à média nem contágio entre anos ruins, e por isso a cauda " +
          "ruim real tende a ser mais gorda que esta. Volatilidade passada NÃO prevê volatilidade futura.";

    /// <summary>
    /// History takes precedence: a premise measured from data is labelled that way even if it is
    /// also a floor.
    /// </summary>
    private static string Selo(BRABELIX.Data.Services.Premissa p) =>
        p.DoDado ? "do seu histórico" : (p.EhPiso ? "valor padrão" : "informado por você");

    public string SeloPatrimonio =>
        $"{_seed.PatrimonioInicial.Valor.ToString("C2", Br)} " +
        $"({Selo(_seed.PatrimonioInicial)}) — {_seed.PatrimonioInicial.Porque}";

    /// <summary>
    /// DoUsuario is set by ComoDoUsuario in Recalcular, only when the typed value differs from
    /// history.
    /// </summary>
    public string SeloAporte => _seed.AporteMensal.DoUsuario
        ? "informado por você — este não é o do seu histórico"
        : Selo(_seed.AporteMensal) + ": " + _seed.AporteMensal.Porque;

    public string SeloDespesa => _seed.DespesaAnual.DoUsuario
        ? "informado por você — este não é o do seu histórico"
        : Selo(_seed.DespesaAnual) + ": " + _seed.DespesaAnual.Porque;

    public string SeloInflacao =>
        $"Inflação {_seed.InflacaoAnual.Valor.ToString("P2", Br)} " +
        $"({Selo(_seed.InflacaoAnual)}) — {_seed.InflacaoAnual.Porque}";

    /// <summary>
    /// As premissas que o histórico não mediu o suficiente, uma por linha — vazio quando todas foram medidas.
    /// </summary>
    public string AusenciasFmt => _seed.Ausencias.Count == 0 ? "" : string.Join("\n", _seed.Ausencias);

    public bool TemAusencias => AusenciasFmt.Length > 0;

    /// <summary>De onde a projeção partiu, numa linha, com a quantidade de avisos.</summary>
    public string PartidaFmt => "Parte de " + _seed.PatrimonioInicial.Valor.ToString("C2", Br) +
        (_seed.Ausencias.Count == 0 ? "" : " · " + BRABELIX.App.Services.Plural.De(_seed.Ausencias.Count, "aviso", "avisos"));

    /// <summary>O leque da projeção, pronto para o XAML: a faixa de incerteza em torno do cenário determinístico.
    /// Sem projeção, a figura fica em branco.</summary>
    public BRABELIX.App.Services.DesenhoDoGrafico Leque => _p is null
        ? BRABELIX.App.Services.DesenhoDoGrafico.Vazio
        : BRABELIX.App.Services.Graficos.Leque(_sim?.Anos, _p.Anos, _p.AlvoConhecido ? _p.NumeroFire : null, 860, 330);

    /// <summary>O leque lido em voz alta: faixa ano a ano, mediana e alvo.</summary>
    public string LequeVoz => _p is null ? ""
        : BRABELIX.App.Services.Graficos.DescreverLeque(_sim?.Anos, _p.Anos,
            _p.AlvoConhecido ? _p.NumeroFire : null);

    public LinhaDaFaixa? FaixaNoFim => _sim is null ? null : new LinhaDaFaixa(_sim.Fim);

    /// <summary>Quantos cenários o sorteio usou.</summary>
    public string SimulacoesFmt => _sim is null ? "" : _sim.Cenarios.ToString("N0", BrNum) + " simulações";

    /// <summary>A probabilidade de alcançar o alvo como VALOR — o card mostra assim, com a frase inteira em
    /// <see cref="ProbabilidadeFmt"/>. Vazio sem simulação ou sem alvo conhecido.</summary>
    public string DestaqueValor => _sim is not null && _sim.AlvoConhecido
        ? _sim.ProporcaoQueAlcanca.ToString("P1", Br)
        : "";
    public bool TemDestaque => DestaqueValor.Length > 0;

    /// <summary>
    /// O arrasto da volatilidade: o que a projeção daria SEM risco comparado com a mediana dos cenários
    /// simulados, no mesmo horizonte.
    /// </summary>
    public string ArrastoFmt
    {
        get
        {
            // With zero volatility every scenario matches the deterministic one, so there is no
            // drag to report.
            if (_sim is null || _p is null || _sim.FaixaColapsada) return "";

            // The last year's real value, the same number the dashed line ends on.
            var baseSemRisco = _p.Anos[^1].Real;                 // cenário determinístico no fim
            // ArrastoSobre returning null means no comparison can be made, and the card
            // disappears.
            if (_sim.ArrastoSobre(baseSemRisco) is not { } rs) return "";
            var arrasto = Math.Abs(rs);
            var pctRs = arrasto.ToString("P0", Br);

            return $"Sem volatilidade, a projeção daria {baseSemRisco.ToString("C0", Br)} em valor de hoje no fim do " +
                $"horizonte (a linha tracejada laranja). Com as oscilações sorteadas, a mediana dos cenários é " +
                $"{_sim.Fim.P50.ToString("C0", Br)}, " + (rs >= 0
                    ? $"cerca de {pctRs} menor. Essa diferença é o custo do risco que uma linha única esconde."
                    : $"cerca de {pctRs} maior.");
        }
    }
    public bool TemArrasto => ArrastoFmt.Length > 0;

    public string TotalAportadoFmt => _p is null ? "" :
        $"Total aportado no horizonte: {_p.TotalAportado.ToString("C0", Br)} " +
        $"(a soma dos aportes de cada ano).";

    public string NumeroFireFmt => _p is not null && _p.AlvoConhecido
        ? _p.NumeroFire.ToString("C2", Br)
        : "—";

    /// <summary>
    /// As premissas que DEFINEM o NumeroFire, em uma frase — a despesa‑alvo <i>e</i> a taxa de retirada.
    /// </summary>
    public string AlvoDasPremissasFmt => _p is { } p && p.AlvoConhecido
        ? $"Alvo de independência: {p.NumeroFire.ToString("C2", Br)}, a despesa anual de " +
          $"{p.Seed.DespesaAlvoNoHorizonte(p.Anos.Count - 1).ToString("C2", Br)} dividida pela taxa de retirada de " +
          $"{p.TaxaDeRetirada.ToString("P2", Br)}. Ele é calculado: muda quando você muda a despesa ou a taxa."
        : (_p is not null ? "Alvo de independência: informe a despesa anual-alvo para calcular." : "");

    public bool TemAlvoDasPremissas => AlvoDasPremissasFmt.Length > 0;

    /// <summary>
    /// A taxa de retirada como o USUÁRIO escolheu — a regra dos 4% é convenção de mercado, não lei.
    /// </summary>
    public string NotaDaTaxa => _p is { } p
        ? "O alvo é a despesa anual dividida pela taxa de retirada de " +
          $"{p.TaxaDeRetirada.ToString("P2", Br)}. A taxa de 4% é CONVENÇÃO de mercado (Bengen 1994 e Trinity Study 1998, " +
          "dois trabalhos distintos, com backtest americano), não é lei e não promete perpetuidade — horizonte " +
          "longo aponta cerca de 3,3% a 3,5%. Ela é parâmetro seu."
        : "";

    /// <summary>
    /// O marco FIRE, em uma frase: o ano em que o patrimônio projetado alcança o alvo, e se ele volta a ficar
    /// abaixo <i>depois</i>.
    /// </summary>
    public string MarcoFmt
    {
        get
        {
            if (_p is null) return "—";
            // Sem a despesa-alvo não há alvo.
            if (!_p.AlvoConhecido)
                return "Ainda não há despesa-alvo: informe quanto você quer que custe o seu ano, ou classifique o " +
                    "histórico — sem ela não há alvo a alcançar.";
            if (_p.AnoDoMarco is { } ano)
            {
                // Ano zero: o cenário já parte acima do alvo, não "alcança em 0 anos".
                var marco = ano == 0
                    ? "O cenário projetado já parte acima do alvo."
                    : "Neste cenário, o patrimônio projetado alcança o alvo em " +
                        $"{BRABELIX.App.Services.Plural.De(ano, "ano", "anos")}.";
                if (_p.AnoQuePerdeuOAlvo is { } perdeu)
                    return marco + $" E volta a ficar ABAIXO dele no ano {perdeu}: neste cenário a " +
                        "inflação corrói mais do que o retorno recompõe.";
                return marco;
            }
            return "Neste cenário, o alvo NÃO é alcançado dentro do horizonte projetado.";
        }
    }

    /// <summary>
    /// O limite da projeção, escrito junto com ela: quanto falta no fim do horizonte, ou em quantos cenários
    /// simulados o patrimônio termina abaixo do alvo — e que nada aqui é recomendação de investimento.
    /// </summary>
    public string GuardRail
    {
        get
        {
            const string comoMudarOResultado = "Aumentar o aporte, estender o horizonte ou reduzir a despesa-alvo muda o resultado — e nada aqui é recomendação de investimento.";
            // A deterministic shortfall takes precedence. The simulated-risk warning appears only
            // when the deterministic path reaches the target.
            if (_p?.FaltaNoHorizonte is { } falta)
                return $"Faltam {falta.ToString("C2", Br)} no fim do horizonte. " + comoMudarOResultado;
            // Shows the share ending below the target. For example, 0,873 ending above gives
            // "12,70%".
            if (_sim is { AlvoConhecido: true, FaixaColapsada: false } s && s.ProporcaoQueTerminaAcima < 1m)
                return $"O cenário determinístico alcança o alvo, mas em {(1m - s.ProporcaoQueTerminaAcima).ToString("P2", Br)} dos cenários " +
                    "simulados o patrimônio termina abaixo dele. " + comoMudarOResultado;
            return "";
        }
    }
    public bool TemGuardRail => GuardRail.Length > 0;

    /// <summary>As premissas do cálculo, lidas em voz alta — retorno, aporte e inflação.</summary>
    public string PremissaFmt => _p is not null
        ? $"Cenário projetado com retorno de {_p.RetornoAnual.ToString("P2", Br)} a.a. informado por VOCÊ, " +
          $"aporte de {_p.Seed.AporteMensal.Valor.ToString("C2", Br)}/mês e inflação de " +
          $"{_p.Seed.InflacaoAnual.Valor.ToString("P2", Br)}. Isto ESTIMA a consequência aritmética " +
          $"destas premissas — não prevê o futuro, e se elas mudarem o número muda."
        : "";

    private void Recalcular()
    {
        // Everything is cleared first, so any rejected input leaves an empty result and never
        // stale rows from the last run.
        Anos.Clear();
        _p = null;
        _sim = null;
        Faixa.Clear();
        try
        {
            // The leading sign is checked on the raw text, both ASCII '-' and the Unicode minus
            // '−', so a negative return gets this specific message instead of whatever the parser
            // would say about it.
            var retornoDigitado = (Retorno ?? "").TrimStart();
            if (retornoDigitado.StartsWith('-') || retornoDigitado.StartsWith('−'))
            {
                Resultado = "O retorno vai de 0% a 100% ao ano: a projeção não aceita retorno negativo. Confira o número (ex.: 8,00).";
                return;
            }
            // A blank return lands here as a failed read. Resultado is then set, but
            // ResultadoEhErro stays false while Retorno is blank, so the first screen shows the
            // prompt rather than an error.
            var r = DinheiroDigitado.LerTaxa(Retorno);
            if (!r.EhOk)
            {
                Resultado = string.IsNullOrWhiteSpace(Retorno)
                    ? "Informe o retorno anual que você espera (ex.: 8,00). O BRABELIX não estima retorno de mercado: a premissa é sua."
                    : r.Mensagem;
                return;
            }
            // O domínio desta tela é o retorno nominal do ano, de 0% a 100%.
            if (r.Valor > 100M || r.Valor < -100M)
            {
                Resultado = $"Retorno de {r.Valor.ToString("N2", Br)}% ao ano está fora do que a projeção " +
                    "aceita (de 0% a 100%). Confira o número (ex.: 8,00).";
                return;
            }

            // Parsed with pt-BR integer rules. Zero, negatives and non-integers all fall into this
            // message, and the upper limit is checked separately.
            if (!int.TryParse(Horizonte, NumberStyles.Integer, Br, out var anos) || anos < 1)
            {
                Resultado = "O horizonte é em anos inteiros, de 1 a 100 (ex.: 30).";
                return;
            }
            if (anos > 100)
            {
                Resultado = "O horizonte vai até 100 anos.";
                return;
            }

            // Taxa de retirada — OBRIGATÓRIA: sem ela o NumeroFire não tem como ser calculado.
            var r2r = DinheiroDigitado.LerTaxa(TaxaRetirada);
            // The target is annual spending divided by this rate, so zero is refused as well as
            // negatives. When the text parses but the value is not positive, Mensagem may be null,
            // and the fallback text covers that case.
            if (!r2r.EhOk || r2r.Valor <= 0m)
            {
                Resultado = r2r.Mensagem ?? "A taxa de retirada tem de ser positiva.";
                return;
            }
            var taxaD = r2r.Valor;

            // Always rebuilds from the history-based premises, never from the previous _seed.
            // Typing the history value back therefore returns the premise to "from your history"
            // instead of keeping it marked as user-entered.
            var seed = _doDado;
            var aporteLido = DinheiroDigitado.Ler(string.IsNullOrWhiteSpace(Aporte) ? "0" : Aporte);
            if (!aporteLido.EhOk) { Resultado = aporteLido.Mensagem; return; }
            // Only a value different from the history one is marked as the user's. Equal values
            // keep the history label in SeloAporte.
            if (aporteLido.Valor != _doDado.AporteMensal.Valor)
                seed = seed with { AporteMensal = _doDado.AporteMensal.ComoDoUsuario(aporteLido.Valor) };

            var despesaLida = DinheiroDigitado.Ler(string.IsNullOrWhiteSpace(Despesa) ? "0" : Despesa);
            if (!despesaLida.EhOk) { Resultado = despesaLida.Mensagem; return; }
            if (despesaLida.Valor < 0m && despesaLida.Valor != _doDado.DespesaAnual.Valor)
            { Resultado = "A despesa anual tem de ser um valor positivo (ex.: 60.000,00)."; return; }
            // Same rule as the contribution: the expense becomes user-entered only when it differs
            // from the value taken from history.
            if (despesaLida.Valor != _doDado.DespesaAnual.Valor)
                seed = seed with { DespesaAnual = _doDado.DespesaAnual.ComoDoUsuario(despesaLida.Valor) };
            // _seed is replaced only after both money fields have been read, so a rejected input
            // leaves the labels on the previous premises.
            _seed = seed;

            decimal? jurosNeg = null;
            if (!string.IsNullOrWhiteSpace(JurosSaldoNegativo))
            {
                var jurosLido = DinheiroDigitado.LerTaxa(JurosSaldoNegativo);
                if (!jurosLido.EhOk || jurosLido.Valor < 0m)
                { Resultado = jurosLido.Mensagem ?? "Os juros do saldo negativo não podem ser negativos."; return; }
                // The field is in percent per year and the engine takes a fraction. For example,
                // 8,23 becomes 0.0823.
                jurosNeg = jurosLido.Valor / 100m; // o campo é percentual ao ano (ex.: 8,23)
            }

            // Every rate goes to the engine as a fraction: a return of 8,00 becomes 0.08 and a
            // withdrawal rate of 4,00 becomes 0.04.
            _p = _svc.Projetar(seed, r.Valor / 100m, anos, taxaD / 100m, jurosDoSaldoNegativo: jurosNeg);
            // Year 0 is a valid milestone, so -1 stands for "no milestone" in each row.
            foreach (var a in _p.Anos) Anos.Add(new LinhaDaProjecao(a, _p.NumeroFire, _p.AnoDoMarco ?? -1));

            // A faixa de incerteza (Monte Carlo): só com a volatilidade que o usuário informar.
            if (!string.IsNullOrWhiteSpace(Volatilidade))
            {
                var vol = DinheiroDigitado.LerTaxa(Volatilidade);
                if (!vol.EhOk) { Resultado = vol.Mensagem; return; }
                if (vol.Valor > 100m) { Resultado = "A volatilidade vai até 100% ao ano (ex.: 15,00)."; return; }
                if (!int.TryParse(Semente, NumberStyles.Integer, Br, out var seedMc))
                { Resultado = "O sorteio do Monte Carlo precisa de um número inteiro para se repetir igual."; return; }
                // O número de cenários também é premissa do usuário, de 1.000 a 100.000.
                if (!int.TryParse((Simulacoes ?? "").Trim(), NumberStyles.AllowThousands, BrNum, out var nSims)
                    || nSims < 1000 || nSims > 100_000)
                { Resultado = "O número de simulações vai de 1.000 a 100.000 (10.000 já dão uma faixa estável)."; return; }

                // With the same seed, scenario count and premises, the draw repeats, which is what
                // NotaDaFaixa tells the user.
                _sim = _svc.Simular(seed, r.Valor / 100m, vol.Valor / 100m, anos,
                    seedMc, taxaDeRetirada: taxaD / 100m, cenarios: nSims,
                    jurosDoSaldoNegativo: jurosNeg);
                foreach (var f in _sim.Anos) Faixa.Add(new LinhaDaFaixa(f));
            }
            // Reached only when every field was accepted, so a successful run clears any earlier
            // message.
            Resultado = null;
            // Lembra o que o usuário digitou — só quando a conta fechou.
            LembrarPremissas();
        }
        catch (OverflowException)
        {
            Resultado = "Com essas premissas os valores passam do que a conta suporta: " +
                "reduza o retorno, a volatilidade ou o horizonte.";
        }
        // Uma falha de conexão ou SQL aparece como mensagem, não como grade vazia.
        catch (Exception ex)
        {
            Resultado = ex.Message;
        }
        finally
        {
            // Runs on every exit, including the early returns, because all of these getters read
            // _p, _sim or _seed. The screen would otherwise keep showing the previous run.
            OnPropertyChanged(nameof(NumeroFireFmt));
            OnPropertyChanged(nameof(AlvoDasPremissasFmt));
            OnPropertyChanged(nameof(TemAlvoDasPremissas));
            OnPropertyChanged(nameof(MarcoFmt));
            OnPropertyChanged(nameof(GuardRail));
            OnPropertyChanged(nameof(TemGuardRail));
            OnPropertyChanged(nameof(PremissaFmt));
            OnPropertyChanged(nameof(NotaDaTaxa));
            OnPropertyChanged(nameof(SeloAporte));
            OnPropertyChanged(nameof(SeloDespesa));
            // As propriedades calculadas sobre `_p` e `_sim` só se atualizam na tela com estes avisos.
            OnPropertyChanged(nameof(TemFaixa));
            OnPropertyChanged(nameof(FaixaAusente));
            OnPropertyChanged(nameof(TemFaixaAusente));
            OnPropertyChanged(nameof(FaixaFmt));
            OnPropertyChanged(nameof(ProbabilidadeFmt));
            OnPropertyChanged(nameof(NotaDaFaixa));
            OnPropertyChanged(nameof(Leque));
            OnPropertyChanged(nameof(LequeVoz));
            OnPropertyChanged(nameof(FaixaNoFim));
            OnPropertyChanged(nameof(SimulacoesFmt));
            OnPropertyChanged(nameof(DestaqueValor));   // o número que abre o card "Probabilidade de atingir o alvo"
            OnPropertyChanged(nameof(TemDestaque));
            OnPropertyChanged(nameof(ArrastoFmt));
            OnPropertyChanged(nameof(TemArrasto));
            OnPropertyChanged(nameof(TotalAportadoFmt));
            OnPropertyChanged(nameof(Calculou));
            OnPropertyChanged(nameof(AntesDeCalcular));
        }
    }

    /// <summary>Grava as premissas que o usuário digitou para a tela se lembrar na próxima vez. As chaves dão o nome do
    /// campo (<c>retorno</c>, <c>horizonte</c>, <c>taxa</c>, <c>volatilidade</c>, <c>simulacoes</c>,
    /// <c>semente</c>, <c>juros_negativo</c>, <c>aporte</c>, <c>despesa</c>). Sem <c>PreferenciasService</c> o passo
    /// não acontece.</summary>
    private void LembrarPremissas()
    {
        // Tests construct the view model without preferences, and then nothing is saved.
        if (_prefs is null) return;
        var agora = new Dictionary<string, string>
        {
            ["retorno"] = Retorno,
            ["horizonte"] = Horizonte,
            ["taxa"] = TaxaRetirada,
            ["volatilidade"] = Volatilidade,
            ["simulacoes"] = Simulacoes,
            ["semente"] = Semente,
            ["juros_negativo"] = JurosSaldoNegativo,
            ["aporte"] = Aporte,
            ["despesa"] = Despesa,
        };
        // A tela recalcula quase toda hora — só regrava quando algo mudou de verdade.
        var antes = _prefs.Atual.PremissasDaProjecao;
        // Recalcular runs often, so an unchanged set of premises is not written again. Count and
        // every key/value must match.
        if (antes.Count == agora.Count && agora.All(kv => antes.TryGetValue(kv.Key, out var v) && v == kv.Value)) return;
        // A failure to save preferences is swallowed so it never replaces a successful result on
        // screen.
        try { _prefs.Mutar(p => p.PremissasDaProjecao = agora); } catch { }
    }

    /// <summary>
    /// Both fields hold pt-BR and are used the same way. BrNum is only used for scenario counts.
    /// </summary>
    private static readonly CultureInfo BrNum = new("pt-BR");
    private static readonly CultureInfo Br = new("pt-BR");
}

/// <summary>Uma linha da faixa da projeção: os percentis de um ano, formatados para a grade e para o gráfico.</summary>
public sealed class LinhaDaFaixa
{
    public LinhaDaFaixa(BRABELIX.Data.Services.FaixaDoAno f) => F = f;

    public BRABELIX.Data.Services.FaixaDoAno F { get; }

    /// <summary>O rótulo do ano: "hoje" no ano zero, "ano N" nos demais.</summary>
    public string AnoFmt => F.Ano == 0 ? "hoje" : $"ano {F.Ano}";

    public string P10Fmt => F.P10.ToString("C0", Br);
    public string P25Fmt => F.P25.ToString("C0", Br);
    public string P50Fmt => F.P50.ToString("C0", Br);
    public string P75Fmt => F.P75.ToString("C0", Br);
    public string P90Fmt => F.P90.ToString("C0", Br);

    /// <summary>Os mesmos percentis em forma compacta por extenso (ex.: "R$ 80 bilhões"), para caber nas legendas.</summary>
    public string P10Curto => BRABELIX.App.Services.Graficos.CompactoPorExtenso(F.P10);
    public string P25Curto => BRABELIX.App.Services.Graficos.CompactoPorExtenso(F.P25);
    public string P50Curto => BRABELIX.App.Services.Graficos.CompactoPorExtenso(F.P50);
    public string P75Curto => BRABELIX.App.Services.Graficos.CompactoPorExtenso(F.P75);
    public string P90Curto => BRABELIX.App.Services.Graficos.CompactoPorExtenso(F.P90);

    private static readonly CultureInfo Br = new("pt-BR");
}
