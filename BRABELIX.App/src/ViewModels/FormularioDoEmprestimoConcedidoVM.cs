using System.Globalization;
using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;
using CommunityToolkit.Mvvm.ComponentModel;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O formulário do empréstimo concedido: emprestei e quero ver o que vai me voltar — o valor,
/// as parcelas da devolução, os juros. O par do <see cref="FormularioDoEmprestimoVM"/>: aqui eu
/// <i>emprestei</i>, ali eu <i>peguei</i>. O devedor pode ser alguém do cadastro ou uma pessoa
/// digitada na hora.
/// </summary>
public sealed class FormularioDoEmprestimoConcedidoVM : ObservableObject
{
    /// <summary>Opção da lista de quem me deve para digitar o nome de quem não tem cadastro.</summary>
    public const string TextoDigitarONome = "outra pessoa (digite o nome)";
    public const string DeUmaVez = "de uma vez";
    public const string EmParcelas = "em parcelas";

    /// <summary>
    /// These strings must equal DeUmaVez and EmParcelas, since EhEmParcelas compares the selected
    /// text to EmParcelas.
    /// </summary>
    public IReadOnlyList<string> Formas { get; } = ["de uma vez", "em parcelas"];

    private readonly IReadOnlyList<(long contaId, long? pessoaId)> _correntes
        = Array.Empty<(long, long?)>();

    public FormularioDoEmprestimoConcedidoVM(SqliteConnection conn, long? credorDePartida,
        bool pedeDataEConta = false, string? hojeIso = null, long? contaDeOrigem = null)
    {
        IReadOnlyList<PessoaOpcao> outros;
        // Without the person table the form still opens, offering only the typed-name option and
        // no creditors.
        try
        {
            outros = conn.Query<(long Id, string Nome)>(
                    "SELECT id, nome FROM pessoa WHERE estado_ciclo='ativa' AND coalesce(natureza,'fisica')='fisica' ORDER BY nome")
                .Select(p => new PessoaOpcao(p.Id, p.Nome.Trim()))
                .ToList();
        }
        catch (SqliteException) { outros = Array.Empty<PessoaOpcao>(); }

        // Quem me deve: a primeira opção é a do devedor que ainda não tem cadastro —
        // «outra pessoa (digite o nome)».
        Devedores = new List<PessoaOpcao> { new(0, TextoDigitarONome) }.Concat(outros).ToList();
        // Id 0 marks the "type the name" option; PedeNomeDoDevedor and Ler treat any Id of 0 or
        // less as a typed debtor. So real people must have positive ids.
        _devedor = Devedores[0];

        // Os credores são as mesmas pessoas do cadastro; começa pelo credor de partida, ou pelo primeiro.
        Credores = outros;
        // If credorDePartida is not in the list, the first person is used. If the list is empty,
        // Credor stays null and Pedido gets no CredorId.
        _credor = outros.FirstOrDefault(p => p.Id == credorDePartida) ?? outros.FirstOrDefault();

        // Por onde o dinheiro emprestado saiu: contas ativas em reais, fora cartão — salvo a conta
        // de origem, que entra sempre. O corte é feito na consulta que enche a lista.
        PedeDataEConta = pedeDataEConta;
        if (pedeDataEConta)
        {
            // If the query fails, Contas and _correntes stay empty, so the default account is
            // null.
            try
            {
                // Tipo e pessoa entram no SELECT: as correntes de cada pessoa decidem a conta padrão.
                var todasAsContas = conn.Query<(long Id, string Nome, string Tipo, long? PessoaId)>(
                    "SELECT id AS Id, nome AS Nome, tipo AS Tipo, pessoa_id AS PessoaId FROM conta " +
                    "WHERE ativa=1 " +
                    "AND ((tipo<>'cartao' AND COALESCE(moeda,'BRL')='BRL') OR id=@contaDeOrigem) " +
                    "ORDER BY nome", new { contaDeOrigem }).ToList();
                Contas = todasAsContas.Select(c => new PessoaOpcao(c.Id, c.Nome.Trim())).ToList();
                // Ordering by Id makes "first current account" mean the lowest id, not the first
                // by name.
                _correntes = todasAsContas.Where(c => c.Tipo == "corrente")
                    .OrderBy(c => c.Id).Select(c => (c.Id, c.PessoaId)).ToList();
            }
            catch (SqliteException) { Contas = Array.Empty<PessoaOpcao>(); }
            // This must be assigned before ContaPadrao runs, because ContaPadrao reads it to pick
            // the default.
            _contaDeOrigem = contaDeOrigem;
            _conta = ContaPadrao();

            // A data do empréstimo começa em hoje, quando informado.
            _data = hojeIso is { Length: >= 10 } h ? DataDoDominio.ParaTela(h[..10]) : "";
        }
    }

    // === campos ===
    public IReadOnlyList<PessoaOpcao> Devedores { get; }
    private PessoaOpcao _devedor;
    /// <summary>Quem pegou emprestado — a opção de digitar o nome pede o nome do devedor.</summary>
    public PessoaOpcao Devedor { get => _devedor; set { if (value is not null && SetProperty(ref _devedor, value)) OnPropertyChanged(nameof(PedeNomeDoDevedor)); } }
    /// <summary>
    /// The typed name is only asked for while the placeholder option is selected.
    /// </summary>
    public bool PedeNomeDoDevedor => _devedor.Id <= 0;
    private string _nomeDoDevedor = "";
    public string NomeDoDevedor { get => _nomeDoDevedor; set => SetProperty(ref _nomeDoDevedor, value ?? ""); }

    public IReadOnlyList<PessoaOpcao> Credores { get; }
    private PessoaOpcao? _credor;
    /// <summary>De quem é o cadastro onde o empréstimo concedido aparece. Quando a data e a conta
    /// estão na tela, escolher o credor escolhe a conta padrão — até a conta ser escolhida à mão.</summary>
    public PessoaOpcao? Credor
    {
        get => _credor;
        set
        {
            if (value is null || !SetProperty(ref _credor, value)) return;
            // Switching creditor moves the account to the new default only until the user picks an
            // account. After that the manual choice is kept.
            if (PedeDataEConta && !_contaEscolhidaAMao)
            {
                _conta = ContaPadrao();
                OnPropertyChanged(nameof(Conta));
            }
        }
    }

    private string _valor = "";
    public string Valor { get => _valor; set => SetProperty(ref _valor, value ?? ""); }

    public string Forma { get => _forma; set { if (value is not null && SetProperty(ref _forma, value)) OnPropertyChanged(nameof(EhEmParcelas)); } }
    private string _forma = "de uma vez";
    public bool EhEmParcelas => _forma == EmParcelas;
    private string _parcelas = "";
    public string Parcelas { get => _parcelas; set => SetProperty(ref _parcelas, value ?? ""); }
    private string _valorDaParcela = "";
    public string ValorDaParcela { get => _valorDaParcela; set => SetProperty(ref _valorDaParcela, value ?? ""); }
    private string _vencimento = "";
    public string Vencimento { get => _vencimento; set => SetProperty(ref _vencimento, value ?? ""); }
    private string _taxa = "";
    public string Taxa { get => _taxa; set => SetProperty(ref _taxa, value ?? ""); }

    /// <summary>A data do dinheiro emprestado e a conta de onde saiu: só pedidas quando a tela
    /// os traz.</summary>
    public bool PedeDataEConta { get; }

    private string _data = "";
    public string Data { get => _data; set => SetProperty(ref _data, value ?? ""); }

    public IReadOnlyList<PessoaOpcao> Contas { get; } = Array.Empty<PessoaOpcao>();
    private PessoaOpcao? _conta;
    /// <summary>
    /// Any non-null assignment counts as a manual choice, and from then on Credor no longer
    /// overrides it.
    /// </summary>
    public PessoaOpcao? Conta { get => _conta; set { if (value is not null && SetProperty(ref _conta, value)) _contaEscolhidaAMao = true; } }

    // === a conta padrão: a conta de origem, se está na lista; senão a primeira corrente do
    // credor. Só vale enquanto a conta não for escolhida à mão.
    private bool _contaEscolhidaAMao;
    private readonly long? _contaDeOrigem;

    private PessoaOpcao? ContaPadrao()
    {
        // The origin account wins whenever it is listed. Otherwise the default is the creditor's
        // current account with the lowest id, or null when none matches.
        var donoDoPadrao = _contaDeOrigem is { } origem && Contas.Any(c => c.Id == origem)
            ? origem
            : _correntes.Where(c => _credor is not null && c.pessoaId == _credor.Id)
                .Select(c => (long?)c.contaId).FirstOrDefault();
        // First cannot throw here: the origin id was checked against Contas, and the current
        // accounts come from the same query that filled Contas.
        return donoDoPadrao is { } d ? Contas.First(c => c.Id == d) : null;
    }

    /// <summary>Há trabalho feito: um devedor escolhido na lista, ou algum campo preenchido.</summary>
    public bool Digitado => _devedor.Id > 0
        ? true
        : new[] { _nomeDoDevedor, _valor, _parcelas, _valorDaParcela, _vencimento, _taxa }
            .Any(s => !string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// Returns null and fills pedido on success. Otherwise it returns the message and pedido stays
    /// null.
    /// </summary>
    public string? Ler(decimal valorDaLinha, out Pedido? pedido)
    {
        pedido = null;
        var devedor = _devedor.Id > 0 ? _devedor.Nome : _nomeDoDevedor.Trim();
        if (devedor.Length == 0)
            return "Diga a quem você emprestou: escolha a pessoa na lista ou digite o nome do devedor. Nada foi gravado.";
        // The line amount is the fallback, sign dropped. A typed amount replaces it and must be
        // positive.
        decimal valor = Math.Abs(valorDaLinha);
        if (!string.IsNullOrWhiteSpace(_valor))
        {
            var leVal = DinheiroDigitado.Ler(_valor, false);
            if (!leVal.EhOk || leVal.Valor <= 0m)
                return (leVal.Mensagem ?? $"O valor emprestado «{_valor}» não serve.") + " Nada foi gravado.";
            valor = leVal.Valor;
        }
        if (valor <= 0) return "Informe o valor emprestado (maior que zero). Nada foi gravado.";

        string? dataIso = null; long? contaId = null;
        if (PedeDataEConta)
        {
            dataIso = DataDoDominio.LerParaIso(_data);
            if (dataIso is null) return "Informe o dia em que o dinheiro foi emprestado (dd/mm/aaaa). Nada foi gravado.";
            // The account is optional at this point. It is only required below when a due date
            // exists.
            contaId = _conta?.Id;
        }

        string? inicioIso = null;
        if (!string.IsNullOrWhiteSpace(_vencimento))
        {
            inicioIso = DataDoDominio.LerParaIso(_vencimento);
            if (inicioIso is null) return $"O vencimento «{_vencimento}» não é uma data (dd/mm/aaaa). Nada foi gravado.";
        }
        int? parcelas = null; decimal? valorDaParcela = null;
        if (EhEmParcelas)
        {
            // NumberStyles.None rejects signs, separators and inner spaces after trimming, so "+3"
            // or "1.000" fail. The count must be 2 to 480.
            if (!int.TryParse(_parcelas.Trim(), NumberStyles.None, Inv, out var n) || n < 2 || n > 480)
                return "Em parcelas: informe quantas (de 2 a 480). Para receber de uma vez, escolha «de uma vez». Nada foi gravado.";
            // Instalments need a first due date, because InicioIso anchors the schedule.
            if (inicioIso is null) return "Em parcelas: informe o 1º vencimento (dd/mm/aaaa). Nada foi gravado.";
            parcelas = n;
            if (!string.IsNullOrWhiteSpace(_valorDaParcela))
            {
                var parc = DinheiroDigitado.Ler(_valorDaParcela, false);
                if (!parc.EhOk || parc.Valor <= 0m)
                    return (parc.Mensagem ?? $"O valor da parcela «{_valorDaParcela}» não serve.") + " Nada foi gravado.";
                valorDaParcela = parc.Valor;
            }
            else valorDaParcela = Math.Round(valor / n, 2, MidpointRounding.AwayFromZero);
        }
        else if (inicioIso is not null)
        {
            // A lump sum with a due date is stored as a single instalment of the full amount.
            // Without a due date, both stay null.
            parcelas = 1; valorDaParcela = valor; // de uma vez, com vencimento
        }
        // Com vencimento, a devolução vai para a Agenda e precisa de uma conta.
        if (PedeDataEConta && inicioIso is not null && contaId is null)
            return "Escolha a conta onde a devolução vai cair: sem ela, o recebimento não tem como ser baixado na Agenda. Nada foi gravado.";
        string? taxa = null;
        if (!string.IsNullOrWhiteSpace(_taxa))
        {
            if (!DinheiroDigitado.LerTaxa(_taxa.Trim()).EhOk)
                return $"A taxa «{_taxa}» não é legível (ex.: 1,50 para 1,50% ao mês). Nada foi gravado.";
            // The trimmed text is stored as typed, not the parsed rate. LerTaxa only checks that
            // it is readable.
            taxa = _taxa.Trim();
        }
        pedido = new Pedido(_credor?.Id, devedor, _devedor.Id > 0 ? _devedor.Id : null, valor,
            parcelas, valorDaParcela, inicioIso, taxa, dataIso, contaId);
        return null;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public sealed record PessoaOpcao(long Id, string Nome)
    {
        public override string ToString() => Nome;
    }

    /// <summary><paramref name="CredorId"/> é o cadastrado (quem emprestou); <paramref name="Devedor"/>
    /// é quem pegou, e <paramref name="DevedorPessoaId"/> o cadastrado, se a pessoa tem cadastro.</summary>
    public sealed record Pedido(long? CredorId, string Devedor, long? DevedorPessoaId, decimal Valor,
        int? Parcelas, decimal? ValorDaParcela, string? InicioIso, string? Taxa,
        string? DataIso, long? ContaId);
}
