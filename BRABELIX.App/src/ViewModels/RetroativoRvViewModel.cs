using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// <para>A tela que apura os meses com venda que não têm apuração gravada e calcula, a partir do
/// dia escolhido para o pagamento, quanto eles valem com a multa e os juros.</para>
/// <para>O botão <b>Apurar, gravar e preparar os DARFs</b> grava as apurações e prepara os DARFs,
/// junto com o que cada linha informa como pago fora do BRABELIX.</para>
/// </summary>
public sealed class RetroativoRvViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly LoteRetroativoDeRv _lote;
    private PlanoDeRegularizacao? _plano;
    private int _pessoaEscolhida;              // 0 = consolidado; 1..n casam com Pessoas
    private string _diaDoPagamento;
    private RelayCommand? _cmdCalcular;
    private bool _faltouAMora;                 // acende quando falta a multa ou os juros de um pago fora na hora de gravar
    private RelayCommand? _cmdExecutar;
    // O que cada linha de pago fora do BRABELIX traz escrito, para voltar quando as linhas são refeitas.
    private readonly Dictionary<string, RespostaDoPagoFora> _respostas = new(StringComparer.Ordinal);
    // As origens do dinheiro que cada linha pode escolher.
    private IReadOnlyList<OrigemDoDinheiro> _origens = [];
    // A lista dos meses pendentes e a renda apurada em cada um.
    private IReadOnlyList<MesDeRvPendente> _pendentes = [];
    private IReadOnlyList<MesApuradoNoLote> _apurados = [];

    public ObservableCollection<LinhaDoRetroativoVM> Linhas { get; } = new();

    private readonly HashSet<string> _abertas = new(StringComparer.Ordinal);
    private string _resultado = "";

    public RetroativoRvViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _conn = conn;
        _lote = new LoteRetroativoDeRv(conn, hojeIso);

        Pessoas = new PessoaRepository(conn).Listar();
        RotulosDePessoa = new[] { "Consolidado (todos os contribuintes)" }
            .Concat(Pessoas.Select(p => p.Nome)).ToList();
        // The invariant culture with a literal pattern always produces slashes, the same form
        // LerParaIso reads back.
        _diaDoPagamento = _lote.Hoje.ToString("dd/MM/yyyy", Inv);

        // quando só uma pessoa tem operações, a tela já abre no recorte dela
        try
        {
            // Lists the distinct owners of accounts that have operations. An owner can come back
            // null when an account has no person, and the null check in the match below skips it.
            var donos = conn.Query<long?>("""
                SELECT DISTINCT c.pessoa_id FROM operacao o
                JOIN conta c ON c.id = o.conta_id WHERE o.conta_id IS NOT NULL
                """).ToList();
            // The screen opens on one person only when exactly one distinct owner exists. With
            // none or several owners it stays on the consolidated view (0).
            if (donos.Count == 1)
            {
                var dono = (
                    from v in Pessoas.Select((p, i) => (p, i))
                    where donos[0] is { } d && v.p.Id == d
                    select v).FirstOrDefault();
                // The +1 is needed because index 0 of the combo is the consolidated view. For
                // example, the person at position 2 of Pessoas becomes choice 3.
                if (dono.p is not null) _pessoaEscolhida = dono.i + 1;
            }
        }
        catch (SqliteException) { }

        LerOrigens();
        Recalcular();
    }

    public IReadOnlyList<Pessoa> Pessoas { get; }
    public IReadOnlyList<string> RotulosDePessoa { get; }

    /// <summary>0 = consolidado; 1..n = cada uma das pessoas, na mesma ordem do combo.</summary>
    public int PessoaEscolhida
    {
        get => _pessoaEscolhida;
        set { if (SetProperty(ref _pessoaEscolhida, value)) Recalcular(); }
    }

    /// <summary>
    /// Any value outside 1..Pessoas.Count gives null, which means the consolidated view.
    /// </summary>
    private long? PessoaDoRecorte =>
        _pessoaEscolhida >= 1 && _pessoaEscolhida <= Pessoas.Count
            ? Pessoas[_pessoaEscolhida - 1].Id : null;

    /// <summary>O dia do pagamento, dd/mm/aaaa. A cada digitação o plano é refeito, sem passar pelo botão.</summary>
    public string DiaDoPagamentoDigitado
    {
        get => _diaDoPagamento;
        set
        {
            // A null value is stored as "" so the length and parse checks below never see null.
            if (!SetProperty(ref _diaDoPagamento, value ?? "")) return;
            // The plan is only redone when the field holds a full, readable date (10 characters).
            // While the user is still typing a partial date, nothing happens, so the message on
            // screen is not replaced by a date error.
            if (_diaDoPagamento.Length == 10
                && DataDoDominio.LerParaIso(_diaDoPagamento) is not null
                && CalcularPlano())
            {
                // a mensagem anterior falava de um cálculo que acaba de ser refeito
                ResultadoDoLote = "";
            }
        }
    }

    public bool TemLinhas => Linhas.Count > 0;

    public bool TemBarra => TemPendentes || TemLinhas;

    /// <summary>As origens do dinheiro que cada linha pode escolher.</summary>
    public IReadOnlyList<OrigemDoDinheiro> Origens => _origens;

    /// <summary>Relê as origens do dinheiro; numa falha da base a lista fica vazia.</summary>
    private void LerOrigens()
    {
        try { _origens = _lote.OrigensDoDinheiro(); }
        catch (SqliteException) { _origens = []; }
    }

    public bool SemLinhas => !TemLinhas;
    /// <summary>Há mês com venda e sem apuração gravada no recorte.</summary>
    public bool TemPendentes => _pendentes.Count > 0;
    public string MensagemVazio =>
        "Não há mês com venda e sem apuração gravada neste recorte. Os meses já gravados estão na apuração " +
        $"de renda variável, e os DARFs deles, em {GeradorDeDarf.PortaDosDarfs}.";
    /// <summary>A contagem e a lista por extenso dos meses pendentes do recorte.</summary>
    public string PendentesTxt =>
        _pendentes.Count == 0 ? ""
            : Plural.De(_pendentes.Count, "mês com venda e sem apuração gravada", "meses com venda e sem apuração gravada")
              + ": " + MesesDeRvPendentes.PorExtenso(_pendentes) + ".";

    public string RotuloDoPrimario => "Apurar, gravar e preparar os DARFs";

    /// <summary>O total pago, principal mais multa mais juros: quanto sai do bolso no dia do pagamento.</summary>
    public string TotalFmt => _plano?.JurosIncompletos == true ? "não somado" : N(_plano?.Total);

    /// <summary>O principal a recolher.</summary>
    public string TotalPrincipalFmt => N(_plano?.TotalPrincipal);

    /// <summary>A multa do plano.</summary>
    public string TotalMultaFmt => N(_plano?.TotalMulta);

    /// <summary>
    /// Os juros do plano. Quando um mês entrou com a SELIC incompleta a tela diz quais taxas faltam.
    /// </summary>
    public string TotalJurosFmt
    {
        get
        {
            if (_plano?.JurosIncompletos != true) return N(_plano?.TotalJuros);
            return N(_plano.TotalJuros)
                   + (_plano.SelicQueFalta.Count > 0
                       ? " — faltam as taxas SELIC de " + ListaDeMeses(_plano.SelicQueFalta)
                       : " — faltam taxas SELIC");
        }
    }

    /// <summary>Os meses numa linha: todos até seis, acima disso a contagem com o primeiro e o último.</summary>
    private static string ListaDeMeses(IReadOnlyList<string> meses) =>
        meses.Count == 1 ? meses[0]
        : meses.Count <= 6 ? string.Join(", ", meses.Take(meses.Count - 1)) + " e " + meses[^1]
        : $"{meses.Count} meses, de {meses[0]} a {meses[^1]}";

    public bool TemTotais => _plano is not null && _plano.AReceber.Any();

    public string VozDoPlano => _plano?.VozCurta ?? "";
    public bool TemVozDoPlano => VozDoPlano.Length > 0;

    public string RotuloDoTotal =>
        _plano is null ? "TOTAL A PAGAR (ESTIMATIVA)"
        : "TOTAL A PAGAR EM " + _plano.DiaDoPagamento.ToString("dd/MM/yyyy", Inv) + " (ESTIMATIVA)";

    /// <summary>A chamada do número: estimativa, e o que conta é o valor do SICALC.</summary>
    public string ChamadaDoCalculo =>
        TemVozDoPlano ? "Estimativa. O valor oficial é o do SICALC." : "";

    /// <summary>A regra da conta em texto, para a ajuda não ser a única fonte.</summary>
    public string RegraDoCalculo =>
        $"A multa é de {MultaPorDiaTxt}% por dia corrido de atraso, até {TetoDaMultaTxt}%. " +
        $"Os juros somam a SELIC de cada mês, do mês seguinte ao vencimento até o mês anterior ao " +
        $"pagamento, mais {JurosDoMesTxt}% no mês do pagamento. A lei está na Ajuda (F1).";

    public string ResultadoDoLote
    {
        get => _resultado;
        private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); }
    }
    public bool TemResultado => ResultadoDoLote.Length > 0;

    /// <summary>
    /// Relê os meses pendentes do recorte, apura a renda de cada um e refaz o plano com o dia
    /// escrito no campo. Nada é gravado.
    /// </summary>
    public void Recalcular()
    {
        // Guarda o que as linhas trazem antes de a lista ser refeita.
        GuardarRespostas();
        try
        {
            _pendentes = _lote.Pendentes(PessoaDoRecorte);
            _apurados = _lote.Apurar(_pendentes);
        }
        catch (Exception e) when (e is SqliteException or InvalidOperationException)
        {
            _pendentes = [];
            _apurados = [];
            ResultadoDoLote = "Não deu para apurar os meses pendentes: " + MensagemDeErroDaBase.Para(e, "apuração retroativa");
        }
        CalcularPlano();
    }

    /// <summary>
    /// <see cref="CalcularPlano"/> pelo botão da tela: com o plano refeito, a mensagem anterior sai.
    /// </summary>
    public RelayCommand CalcularPlanoCommand => _cmdCalcular ??= new RelayCommand(() =>
    {
        if (CalcularPlano()) ResultadoDoLote = "";
    });

    /// <summary>
    /// Refaz o plano com o dia escrito no campo. Devolve false quando a data ou um pago fora não se lê
    /// ou é recusado: o plano anterior continua na tela e o recado diz o que falta.
    /// </summary>
    private bool CalcularPlano()
    {
        GuardarRespostas();
        // When the input is refused, _plano and Linhas are left alone. The screen keeps showing
        // the last plan that was accepted.
        if (!LerEntrada(out var dia, out var pagos, out var erro))
        {
            ResultadoDoLote = erro;
            Notificar();
            return false;
        }

        _plano = _lote.Planejar(_apurados, PessoaDoRecorte, dia, pagos);
        RefazerLinhas(_plano);
        Notificar();
        return true;
    }

    /// <summary>
    /// A data do campo e o que cada linha marcada disse do recolhimento feito fora do BRABELIX. Com
    /// <paramref name="paraGravar"/>, a origem também é conferida e a multa e os juros passam a ser
    /// obrigatórios.
    /// </summary>
    private bool LerEntrada(out DateOnly dia, out Dictionary<string, PagoForaDoBrabelix> pagos, out string? erro, bool paraGravar = false)
    {
        // The out values get defaults first, so callers see Hoje and an empty dictionary even when
        // the method returns false.
        dia = _lote.Hoje;
        pagos = new Dictionary<string, PagoForaDoBrabelix>(StringComparer.Ordinal);
        erro = null;

        var iso = DataDoDominio.LerParaIso(DiaDoPagamentoDigitado);
        if (iso is null)
        {
            erro = $"«{DiaDoPagamentoDigitado}» não é uma data: informe o dia do pagamento como dd/mm/aaaa.";
            return false;
        }
        // ParseExact cannot throw here, because LerParaIso has already returned the ISO form.
        dia = DateOnly.ParseExact(iso, "yyyy-MM-dd", Inv);
        // The flag is cleared on every read. Only a missing fine or interest found in this same
        // pass turns it on.
        _faltouAMora = false;

        // Only lines that allow a payment entry are read. ToList takes a snapshot of the
        // collection before it is iterated.
        foreach (var linha in Linhas.Where(x => x.PodeInformarPago).ToList())
        {
            // A line counts as paid outside only when its saved answer is marked. Lines that were
            // never saved or are unmarked are skipped.
            if (!_respostas.TryGetValue(linha.Chave, out var r) || !r.Marcado) continue;

            // A competência como aparece nos recados, com o código quando a linha é de um DARF gerado.
            var competencia = linha.L.DoDarfGerado
                ? $"{linha.Competencia} (DARF {linha.L.Codigo})"
                : linha.Competencia;
            int ano = linha.L.Ano, mes = linha.L.Mes;
            DateOnly diaDoPagamento;
            BRABELIX.Data.Domain.DinheiroLido principalLido;
            decimal? multa, juros;
            string? recusa;

            var iv = DataDoDominio.LerParaIso(r.Dia);
            if (iv is null)
            {
                erro = $"{competencia}: «{r.Dia}» não é uma data. Informe o dia em que o DARF foi pago, como dd/mm/aaaa.";
                return false;
            }
            diaDoPagamento = DateOnly.ParseExact(iv, "yyyy-MM-dd", Inv);
            // aceitaZero is false, and the check below also refuses values ≤ 0, so the principal
            // is always positive.
            principalLido = DinheiroDigitado.Ler(r.Valor);
            if (!principalLido.EhOk || principalLido.Valor <= 0)
            {
                erro = $"{competencia}: " + (principalLido.Mensagem
                       ?? $"«{r.Valor}» não é um valor. Informe o principal pago, maior que zero (ex.: 1.234,56).");
                return false;
            }
            // Both fields are read before either refusal is reported. The fine's message takes
            // precedence over the interest's.
            multa = Acerta(r.Multa, "multa", out var recusaDaMulta);
            juros = Acerta(r.Juros, "juros", out var recusaDosJuros);
            recusa = recusaDaMulta ?? recusaDosJuros;
            if (recusa is not null) { erro = recusa; return false; }

            var principal = principalLido.Valor;
            // A blank fine or interest counts as 0 while planning. When saving, the check further
            // down refuses blanks instead.
            var informado = new PagoForaDoBrabelix(diaDoPagamento, principal, r.Origem?.ContaId, r.Origem?.CriaCarteira == true,
                multa ?? 0, juros ?? 0);

            // O lote diz se recusa o pago fora; o recado troca o mês pela competência da linha.
            var motivo = _lote.RecusaDoPagoFora(ano, mes, informado);
            if (motivo is not null)
            {
                // Messages from the batch start with "MM/yyyy:". For example, month 3 of 2021
                // gives "03/2021:", and that prefix is swapped for the line's own label. The label
                // includes the DARF code when the line comes from a generated DARF.
                erro = motivo.Replace($"{mes:D2}/{ano}:", $"{competencia}:");
                return false;
            }

            if (paraGravar)
            {
                // The money source is only checked when saving. Planning accepts a line even if no
                // source has been chosen yet.
                var motivoDaOrigem = _lote.RecusaDaOrigem(ano, mes, informado);
                if (motivoDaOrigem is not null)
                {
                    erro = motivoDaOrigem.Replace($"{mes:D2}/{ano}:", $"{competencia}:");
                    return false;
                }
            }

            // Na hora de gravar, multa e juros vêm do comprovante, não do que o BRABELIX calcularia.
            if (paraGravar && (multa is null || juros is null))
            {
                _faltouAMora = true;
                erro = $"{competencia}: confira a multa e os juros pagos neste DARF (0,00 quando não houve): " +
                       "a saída na conta é o total pago. O BRABELIX preencheu o que calcula para o dia do " +
                       "pagamento; quando ele não sabe calcular, o campo fica vazio e o valor é o do comprovante.";
                return false;
            }

            // The key is the line's Chave, the same key used by _respostas and _abertas.
            pagos[linha.Chave] = informado;

            decimal? Acerta(string texto, string nome, out string? recusaDoCampo)
            {
                recusaDoCampo = null;
                // A blank field returns null with no refusal. That keeps "not informed" apart from
                // 0,00.
                if (string.IsNullOrWhiteSpace(texto)) return null;      // vazio: sem valor
                var lido = DinheiroDigitado.Ler(texto);
                // The parse already refuses zero, but the check only rejects negatives.
                if (!lido.EhOk || lido.Valor < 0)
                {
                    recusaDoCampo = $"{competencia}: " + (lido.Mensagem
                           ?? $"«{texto}» não é um valor de {nome}. Informe 0,00 ou mais (ex.: 12,34).");
                    return null;
                }
                return lido.Valor;
            }
        }

        return true;
    }

    public RelayCommand ApurarGravarEPrepararCommand => _cmdExecutar ??= new RelayCommand(() =>
    {
        try { ApurarGravarEPreparar(); }
        catch (Exception ex) { ResultadoDoLote = "Não foi possível gravar os meses: " + MensagemDeErroDaBase.Para(ex, "apuração retroativa"); }
    });

    /// <summary>
    /// Grava as apurações dos meses pendentes e os pagos fora informados, prepara os DARFs e deixa o
    /// resultado na tela. Devolve null quando nada foi gravado.
    /// </summary>
    public ResultadoDoRetroativo? ApurarGravarEPreparar()
    {
        ExigirEscrita();
        GuardarRespostas();
        if (!LerEntrada(out var dia, out var pagos, out var erro, paraGravar: true))
        {
            // The plan is redone only when the fine or interest was missing. That way the lines
            // show the suggested values the message tells the user to check.
            if (_faltouAMora) CalcularPlano();   // refaz o plano da tela
            ResultadoDoLote = erro + " Nada foi gravado.";
            return null;
        }

        // A write goes ahead when there is a pending month, or when there is only a payment made
        // outside the program to record.
        if (_pendentes.Count == 0 && pagos.Count == 0)
        {
            ResultadoDoLote = "Não há mês pendente neste recorte: nada foi gravado.";
            return null;
        }

        var r = _lote.Executar(_pendentes, PessoaDoRecorte, dia, pagos);
        // Gravado o que a linha informava, a resposta guardada não volta.
        foreach (var chave in r.Chaves) _respostas.Remove(chave);
        LerOrigens();     // a gravação pode ter mudado as origens
        _plano = r.Plano;
        RefazerLinhas(r.Plano);
        // The pending list is read again after writing, because the months just recorded are no
        // longer pending.
        try { _pendentes = _lote.Pendentes(PessoaDoRecorte); _apurados = _lote.Apurar(_pendentes); }
        catch (SqliteException) { _pendentes = []; _apurados = []; }
        ResultadoDoLote = r.Texto +
            (r.Feitos.Count > 0 ? " Os DARFs estão em " + GeradorDeDarf.PortaDosDarfs + "." : "");
        Notificar();
        return r;
    }

    // Guarda o que cada linha traz, se está aberta e o que foi digitado, para as linhas refeitas voltarem com isso.
    private void GuardarRespostas()
    {
        foreach (var l in Linhas)
        {
            // _abertas follows the current state of each line, so a line the user closed loses its
            // mark.
            if (l.DetalhesAbertos) _abertas.Add(l.Chave); else _abertas.Remove(l.Chave);
        }
        foreach (var l in Linhas)
            _respostas[l.Chave] = new RespostaDoPagoFora(
                l.JaPagoMarcado, l.DiaPagoDigitado, l.ValorPagoDigitado, l.OrigemEscolhida,
                l.MultaPagaDigitada, l.JurosPagosDigitados, l.MultaSugerida, l.JurosSugeridos);
    }

    /// <summary>
    /// Refaz as linhas a partir do plano, com o que cada uma trazia guardado em
    /// <see cref="GuardarRespostas"/>: a marcação, a data, o valor, a origem, a multa e os juros.
    /// </summary>
    private void RefazerLinhas(PlanoDeRegularizacao plano)
    {
        Linhas.Clear();
        foreach (var l in plano.Linhas)
        {
            // Only lines paid outside the program get a suggested fine and interest. For the other
            // lines these stay "".
            var multa = l.Situacao == SituacaoNoPlano.PagoForaDoBrabelix ? N(l.MultaDoPagoFora) : "";
            var juros = l.Situacao == SituacaoNoPlano.PagoForaDoBrabelix ? N(l.JurosDoPagoFora) : "";
            var linha = new LinhaDoRetroativoVM(l) { Origens = _origens, MultaSugerida = multa, JurosSugeridos = juros };
            if (_respostas.TryGetValue(l.Chave, out var r))
            {
                linha.JaPagoMarcado = r.Marcado;
                linha.DiaPagoDigitado = r.Dia;
                linha.ValorPagoDigitado = r.Valor;
                // A caixa foi refeita: uma origem que deixou de existir não volta a entrar dependurada.
                linha.OrigemEscolhida = r.Origem is null
                    ? null : _origens.FirstOrDefault(o => r.Origem.CriaCarteira ? o.CriaCarteira : o.ContaId == r.Origem.ContaId);
                // O que o usuário escreveu vale; campo ainda na proposta acompanha o que o plano calcula agora.
                linha.MultaPagaDigitada = r.Multa.Length == 0 || r.Multa == r.MultaSugerida ? multa : r.Multa;
                linha.JurosPagosDigitados = r.Juros.Length == 0 || r.Juros == r.JurosSugeridos ? juros : r.Juros;
            }
            else if (l.Situacao == SituacaoNoPlano.PagoForaDoBrabelix)
            {
                // Quem já anotou o recolhimento do plano pode gravar sem a etapa de marcar.
                linha.JaPagoMarcado = true;
                linha.DiaPagoDigitado = Dia(l.DiaPago);
                linha.ValorPagoDigitado = N(l.ValorPago);
            }
            if (_abertas.Contains(l.Chave)) linha.DetalhesAbertos = true;
            Linhas.Add(linha);
        }
    }

    /// <summary>Avisa a tela, de uma vez, de tudo o que depende das linhas e do plano.</summary>
    private void Notificar()
    {
        foreach (var n in new[]
        {
            nameof(TemLinhas), nameof(SemLinhas), nameof(TemPendentes), nameof(TemBarra), nameof(Origens),
            nameof(PendentesTxt),
            nameof(TotalPrincipalFmt), nameof(TotalMultaFmt), nameof(TotalJurosFmt), nameof(TotalFmt),
            nameof(TemTotais), nameof(VozDoPlano), nameof(TemVozDoPlano), nameof(MensagemVazio),
            nameof(RotuloDoTotal), nameof(ChamadaDoCalculo)
        }) OnPropertyChanged(n);
    }

    /// <summary>O plano calculado por último.</summary>
    public PlanoDeRegularizacao? Plano => _plano;

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// These texts come from the same numbers used by the rule shown on screen: 0.33 with N2 in
    /// pt-BR gives "0,33", 20 with N0 gives "20", and 1 gives "1".
    /// </summary>
    private static readonly string MultaPorDiaTxt = 0.33m.ToString("N2", Br);
    private static readonly string TetoDaMultaTxt = 20.00m.ToString("N0", Br);
    private static readonly string JurosDoMesTxt = 1.00m.ToString("N0", Br);
    private static string N(decimal? v) => v?.ToString("N2", Br) ?? "";
    private static string Dia(DateOnly? d) => d?.ToString("dd/MM/yyyy", Inv) ?? "";

}
