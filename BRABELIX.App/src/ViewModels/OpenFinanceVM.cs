/*
 * View-model types for an Open Finance screen: a month in the account history, a dividend or
 * income row, a portfolio operation row, and an investment reported by an institution that the
 * user sends to a destination in the app. InvestimentoEncontradoVM asks its montar function for
 * the options, suggestion, cash accounts and details for a given currency code. Remontar calls it
 * at construction and again whenever a new currency is picked; it resets the destination and cash
 * picks and then notifies every dependent property. Reler swaps in the reread line and investment
 * but keeps the user's choices. ProventoLinhaVM reports check toggles through a callback, and
 * ComMarca restores a mark without the callback.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.App.Services;
using static BRABELIX.App.Services.CarteiraDoOpenFinance;
using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma das datas do que ainda está no Open Finance, com o nome de quem as informou.</summary>
public sealed record MesDoHistorico(string Mes, string Origem, int Lancamentos)
{
    /// <summary>
    /// A month with zero entries counts as missing, and Texto then shows the missing-data message
    /// without the origin.
    /// </summary>
    public bool Falta => Lancamentos == 0;

    public string Texto => Falta
        ? Mes + " · falta: nada desta conta neste mês"
        : $"{Mes} · {Origem} ({Plural.De(Lancamentos, "lançamento", "lançamentos")})";
}

public sealed class ProventoLinhaVM
{
    private bool _marcada;

    /// <summary>
    /// The row wraps the domain record; Id and Data are read straight from it, so they always match
    /// the Provento.
    /// </summary>
    public ProventoLinhaVM(Provento p) => Provento = p;

    public Provento Provento { get; }
    public long Id => Provento.Id;
    public string Data => Provento.Data;
    public string Ticker { get; init; } = "";
    public string DataFmt => DataDoDominio.ParaTela(Provento.Data);
    public string ValorBrutoFmt => Provento.ValorBruto.ToString("N2", BrPv);
    public string IrrfFmt => Provento.IrrfInformado.ToString("N2", BrPv);

    /// <summary>
    /// Known type codes get display labels; any other code is shown as stored.
    /// </summary>
    public string NaturezaFmt => Provento.Tipo switch
    {
        "dividendo" => "Dividendo",
        "jcp" => "JCP",
        "rendimento" => "Rendimento",
        _ => Provento.Tipo,
    };

    /// <summary>
    /// A classification the user saved takes precedence; null or any unrecognised value falls
    /// through to the computed suggestion.
    /// </summary>
    public string TratamentoFmt => Provento.Classificacao switch
    {
        "isento" => "isento — Rendimentos Isentos e Não Tributáveis (classificado por você, conforme o informe)",
        "exclusiva" => "Tributação Exclusiva/Definitiva (classificado por você, conforme o informe)",
        "tributavel" => "Rendimentos Tributáveis (classificado por você, conforme o informe)",
        _ => Sugestao,
    };

    private string Sugestao
    {
        get
        {
            var (tipo, data) = (Provento.Tipo, Provento.Data);
            switch (tipo)
            {
                // The ordinal string comparison orders dates correctly only when Data is written
                // year-month-day with fixed widths; dividends before the cutoff get the plain
                // exempt text, later ones the text that mentions withholding.
                case "dividendo" when string.CompareOrdinal(data, "2026-01-01") < 0:
                    return "sugestão: isento — Rendimentos Isentos e Não Tributáveis. Confira o informe e classifique em «Editar».";
                case "dividendo":
                    return "sugestão: isento — Rendimentos Isentos e Não Tributáveis; desde 2026, acima de R$ 50 mil no mês da mesma empresa há retenção de 10% (Lei 15.270/2025). Confira o informe e classifique em «Editar».";
                case "jcp":
                    // The JCP rate is looked up for the payment date; with pt-BR and "0.#", a rate
                    // of 0.175 becomes "17,5" and 0.15 becomes "15". With no rate for that date,
                    // the generic text is used.
                    if (AliquotasDaLei.Na(AliquotasDaLei.IrrfJcp, data) is { } a)
                        return $"tributado — {(a.Aliquota * 100).ToString("0.#", BrPv)}% retido na fonte, Tributação Exclusiva ({a.Norma})";
                    return "tributado — retido na fonte, Tributação Exclusiva";
                case "rendimento":
                    return "rendimento — conferir a natureza no informe";
                default: return "natureza desconhecida: " + tipo;
            }
        }
    }

    /// <summary>
    /// An explicit "exclusiva" or "tributavel" counts as taxed; with no classification, only JCP
    /// does, so an unclassified dividend or "rendimento" is not taxed.
    /// </summary>
    public bool Tributado
        => Provento.Classificacao is "exclusiva" or "tributavel"
        || (Provento.Classificacao is null && Provento.Tipo == "jcp");

    public bool PedindoExclusao { get; init; }

    public bool MaisAcoesAbertas { get; init; }

    /// <summary>
    /// Row actions show only while the menu is open and no deletion is pending.
    /// </summary>
    public bool MostraAcoes => MaisAcoesAbertas && !PedindoExclusao;

    public bool Marcada
    {
        get => _marcada;
        // Every set calls AoMarcar with the row Id, even when the value is unchanged; ComMarca
        // exists to rebuild a row's mark without that call.
        set { _marcada = value; AoMarcar?.Invoke(Id, value); }
    }

    public Action<long, bool>? AoMarcar { get; init; }

    /// <summary>Repõe a marca sem avisar <see cref="AoMarcar"/>.</summary>
    public ProventoLinhaVM ComMarca(bool marcada)
    {
        _marcada = marcada;
        return this;
    }

    /// <summary>
    /// The ticker prefix appears only when a ticker was given.
    /// </summary>
    public string NomeAcessivel
        => $"{(Ticker.Length > 0 ? Ticker + " · " : "")}{NaturezaFmt} de {DataFmt}: bruto {ValorBrutoFmt}, IRRF {IrrfFmt}";

    /// <summary>
    /// pt-BR "N2" uses dot thousands and comma decimals, e.g. 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo BrPv = new("pt-BR");
}

/// <summary>Uma operação da carteira, formatada para a grade.</summary>
public sealed record OperacaoLinhaVM(Operacao O)
{
    /// <summary>
    /// TryParse uses the current culture; when parsing fails, the stored text is shown unchanged.
    /// </summary>
    public string DataFmt => DateTime.TryParse(O.Data, out var data)
        ? data.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        : O.Data;

    public string Tipo => O.Tipo;
    public string QuantidadeFmt => O.Quantidade.ToString("N0", Br);
    public string PrecoFmt => O.PrecoUnitario.ToString("N2", Br);
    public string CustosFmt => O.Custos.ToString("N2", Br);
    /// <summary>
    /// Any OrigemId marks the operation as imported; without one it is manual.
    /// </summary>
    public string Origem => O.OrigemId is not null ? "importada" : "manual";

    private static readonly CultureInfo Br = new("pt-BR");
}

/// <summary>Uma aplicação informada pelo banco, pronta para destino e moeda.</summary>
public sealed class InvestimentoEncontradoVM : ObservableObject
{
    private string _caixinha = "";
    /// <summary>
    /// Given an ISO currency code, returns everything the row shows for that currency: options,
    /// suggested destination and its reason, question, cash options and details.
    /// </summary>
    private readonly Func<string, MontagemDoInvestimento> _montar;

    private DestinoDoInvestimento? _escolha;
    /// <summary>
    /// Kept apart from _escolha so NotaDaEscolha can tell whether the user still has the suggested
    /// destination.
    /// </summary>
    private DestinoDoInvestimento? _sugerida;
    private DestinoDoInvestimento? _dinheiro;
    private DestinoDoInvestimento? _venda;
    private string? _secao;
    private string? _moeda;
    private string? _local;

    /// <summary>
    /// Suffix appended to both forms of ContaDoRegistroTxt.
    /// </summary>
    private const string Posicao = ", como posição informada pela instituição: o saldo de hoje, sem histórico; não entra em apuração.";

    public InvestimentoEncontradoVM(LinhaDoPainelVM linha, InvestimentoOfVM investimento,
        Func<string, MontagemDoInvestimento> montar, IReadOnlyList<string> caixinhas, string? moeda)
    {
        _moeda = moeda;
        _montar = montar;
        Linha = linha;
        Investimento = investimento;
        Caixinhas = caixinhas;
        // PedeMoeda is fixed here. Remontar still builds with BRL so the lists are filled, but the
        // destination stays empty until a currency is chosen.
        PedeMoeda = moeda is null;
        Remontar(moeda ?? "BRL");
    }

    public LinhaDoPainelVM Linha { get; private set; }
    public InvestimentoOfVM Investimento { get; private set; }

    /// <summary>Troca a linha e o investimento pelos relidos, mantendo a escolha já feita; só avisa
    /// o que mudou.</summary>
    internal void Reler(LinhaDoPainelVM linha, InvestimentoOfVM inv)
    {
        Linha = linha;
        Investimento = inv;
        // Only properties that read Linha or Investimento are notified; options, choice and
        // currency stay as they were.
        foreach (var a in new[] { nameof(Nome), nameof(DetalheNaTabela), nameof(MoedaDaLinha), nameof(MoedaPorExtenso), nameof(SaldoNaInstituicao), nameof(NotaDoSaldo) })
            OnPropertyChanged(a);
    }

    private void Remontar(string moeda)
    {
        var m = _montar(moeda);
        Opcoes = m.Opcoes;
        _sugerida = m.Sugerida;
        PorQueSugerida = m.PorQue;
        Pergunta = m.Pergunta;
        ContaDoRegistro = m.ContaDoRegistro;
        Detalhe = m.Detalhe;
        OpcoesDoDinheiro = m.Dinheiro ?? [];
        _dinheiro = m.DinheiroSugerido;
        // The cash account and the sale destination both restart from the same suggestion, so
        // earlier picks for them are lost on each currency change.
        _venda = m.DinheiroSugerido;
        // While the currency question is open the destination stays null, which keeps TemPergunta
        // and NotaDaEscolha on the currency prompt.
        _escolha = PedeMoeda && _moeda is null ? null : m.Sugerida;
        NoExterior = m.NoExterior;
        // An abroad assembly presets the location to exterior when the screen asks for it; nothing
        // here sets it back to brasil.
        if (m.NoExterior && PedeLocal)
            LocalDito = "exterior";
        // The fields above were assigned directly, without SetProperty, so each dependent property
        // is raised by hand.
        OnPropertyChanged(nameof(Opcoes));
        OnPropertyChanged(nameof(Escolha));
        OnPropertyChanged(nameof(VaiRegistrar));
        OnPropertyChanged(nameof(NotaDaEscolha));
        OnPropertyChanged(nameof(DeQuemTxt));
        OnPropertyChanged(nameof(DetalheNaTabela));
        OnPropertyChanged(nameof(ContaDoRegistroTxt));
        OnPropertyChanged(nameof(OpcoesDoDinheiro));
        OnPropertyChanged(nameof(DinheiroEscolhido));
        OnPropertyChanged(nameof(DestinoDaVenda));
        OnPropertyChanged(nameof(MoedaDaLinha));
        OnPropertyChanged(nameof(MoedaPorExtenso));
        OnPropertyChanged(nameof(SaldoNaInstituicao));
        OnPropertyChanged(nameof(TemPergunta));
        OnPropertyChanged(nameof(MostraDinheiro));
    }

    public IReadOnlyList<DestinoDoInvestimento> Opcoes { get; private set; } = [];
    public IReadOnlyList<DestinoDoInvestimento> OpcoesDoDinheiro { get; private set; } = [];

    public string Chave => Linha.Chave;
    public IReadOnlyList<string> Caixinhas { get; }

    /// <summary>Onde esta aplicação nasce no app, quando a montagem soube dizer.</summary>
    public string? ContaDoRegistro { get; private set; }
    private string? Detalhe { get; set; }

    /// <summary>
    /// O destino escolhido, ou <c>null</c>. Enquanto a moeda não for respondida, a aplicação
    /// começa sem destino.
    /// </summary>
    public DestinoDoInvestimento? Escolha
    {
        get => _escolha;
        set
        {
            // Destino desabilitado não é aceito: a tela volta à escolha anterior.
            if (value is not null && !value.Habilitada) { OnPropertyChanged(nameof(Escolha)); return; }
            if (SetProperty(ref _escolha, value))
            {
                OnPropertyChanged(nameof(VaiRegistrar));
                OnPropertyChanged(nameof(NotaDaEscolha));
                OnPropertyChanged(nameof(DeQuemTxt));
                OnPropertyChanged(nameof(TemPergunta));
                OnPropertyChanged(nameof(MostraDinheiro));
            }
        }
    }

    /// <summary>Por que esse destino foi o de partida, em uma frase. Pode não existir.</summary>
    public string? PorQueSugerida { get; private set; }

    /// <summary>A pergunta que o dado do banco não responde sozinho, ou nenhuma.</summary>
    public string? Pergunta { get; private set; }
    /// <summary>
    /// True while no destination is picked and there is a question, or while the currency is still
    /// unanswered.
    /// </summary>
    public bool TemPergunta
        => (_escolha is null && Pergunta is { Length: > 0 }) || (PedeMoeda && _moeda is null);

    /// <summary>A seção da tabela em que a aplicação aparece, quando há uma.</summary>
    public string? SecaoNaTabela
    {
        get => _secao;
        internal set { if (SetProperty(ref _secao, value)) OnPropertyChanged(nameof(TemSecaoNaTabela)); }
    }
    public bool TemSecaoNaTabela => _secao is not null;
    public string Nome => Investimento.NomeOuTipo;

    /// <summary>O detalhe da montagem, ou a natureza e o vencimento que o banco informou.</summary>
    public string DetalheNaTabela
    {
        get
        {
            if (Detalhe is { Length: > 0 } d) return d;
            var tipo = Investimento.TipoLegivel;
            // Capitalises only the first character, using pt-BR casing rules; an empty type falls
            // back to "Investimento".
            var natureza = tipo.Length > 0 ? char.ToUpper(tipo[0], Br) + tipo[1..] : "Investimento";
            var vence = Investimento.Vencimento;
            // Assumes yyyy-MM-dd at the start of the string and reorders the pieces to dd/MM/yyyy;
            // shorter strings give no due-date part.
            var prazo = vence is { Length: >= 10 } ? $" · vence {vence.Substring(8, 2)}/{vence.Substring(5, 2)}/{vence.Substring(0, 4)}" : "";
            return natureza + prazo;
        }
    }

    public bool PedeMoeda { get; }

    /// <summary>
    /// Every label ends with the ISO code in parentheses; MoedaEscolhida depends on that to convert
    /// in both directions.
    /// </summary>
    public static IReadOnlyList<string> MoedasPossiveis { get; } = ["Real (BRL)", "Dólar americano (USD)", "Euro (EUR)"];
    public static IReadOnlyList<string> LocaisPossiveis { get; } = ["No Brasil", "No exterior"];

    public string? MoedaEscolhida
    {
        // "Dólar americano (USD)" → "USD".
        get => _moeda is null
            ? null
            : MoedasPossiveis.FirstOrDefault(m => m.EndsWith("(" + _moeda + ")", StringComparison.Ordinal));
        set
        {
            // Takes the three characters before the closing parenthesis: "Euro (EUR)" gives "EUR".
            // The length check keeps the slice in range.
            var moeda = value is { Length: > 5 } v && v.EndsWith(')')
                ? v[^4..^1]
                : null;
            // Unparseable or unchanged values are ignored, so Remontar runs only on a real change.
            if (moeda is null || moeda == _moeda)
                return;
            _moeda = moeda;
            OnPropertyChanged(nameof(MoedaEscolhida));
            // _moeda is set before rebuilding, so this time Remontar fills Escolha with the
            // suggestion.
            Remontar(moeda);
        }
    }

    /// <summary>
    /// A moeda da aplicação em código ISO, ou <c>null</c> quando a pergunta ainda está de pé.
    /// </summary>
    public string? MoedaDaAplicacao => _moeda;

    /// <summary>
    /// A moeda do valor da linha, já na notação ISO de três letras.
    /// </summary>
    public string MoedaDaLinha => _moeda is not null
        ? OpenFinanceViewModel.MoedaNormal(_moeda) : "?";

    /// <summary>A mesma moeda, por extenso, no rótulo do valor.</summary>
    public string MoedaPorExtenso => _moeda is not null
        ? OpenFinanceViewModel.NomeDaMoeda(_moeda) : "a instituição não disse";

    /// <summary>
    /// Saldo na instituição, já expresso na moeda da aplicação.
    /// </summary>
    public string SaldoNaInstituicao
    {
        get
        {
            if (Investimento.Saldo is not { } saldo) return "não informado";
            // With a known currency the helper formats the balance in it; otherwise it is a plain
            // pt-BR number.
            return _moeda is not null
                ? OpenFinanceViewModel.ValorNaMoeda(saldo, _moeda)
                : saldo.ToString("N2", Br);
        }
    }

    /// <summary>A data a que o saldo se refere, em linguagem do que a instituição enviou.</summary>
    public string NotaDoSaldo
    {
        get
        {
            var data = Investimento.Data;
            // Same year-month-day slicing as DetalheNaTabela; dates shorter than ten characters
            // give an empty note.
            return data is { Length: >= 10 }
                ? $"posição de {data.Substring(8, 2)}/{data.Substring(5, 2)}/{data.Substring(0, 4)}"
                : "";
        }
    }

    public bool PedeLocal { get; init; }

    public string? LocalDito
    {
        get => _local;
        set { if (SetProperty(ref _local, value)) OnPropertyChanged(nameof(LocalEscolhido)); }
    }

    /// <summary>
    /// O rótulo do local como aparece na tela; o valor guardado é <see cref="LocalDito"/>.
    /// </summary>
    public string? LocalEscolhido
    {
        get => _local switch { "brasil" => LocaisPossiveis[0], "exterior" => LocaisPossiveis[1], _ => null };
        // An unrecognised label leaves the stored location unchanged.
        set => LocalDito = value == LocaisPossiveis[0] ? "brasil"
            : value == LocaisPossiveis[1] ? "exterior" : _local;
    }

    public string? NotaDoLocal { get; init; }
    public bool TemNotaDoLocal => NotaDoLocal is { Length: > 0 };

    public bool EhRendaVariavel => Investimento.EhRendaVariavel;
    public bool NoExterior { get; private set; }

    /// <summary>
    /// Se a tela pede as compras da aplicação, que a instituição não mandou.
    /// </summary>
    private bool _pedeCompras;
    public bool PedeCompras
    {
        get => _pedeCompras;
        set { if (SetProperty(ref _pedeCompras, value)) OnPropertyChanged(nameof(NotaDasCompras)); }
    }

    public string NotaDasCompras
        => "Fora da apuração do exterior até informar as compras: a instituição não mandou a data e o valor aplicados.";

    private string _dataDaCompra = "";
    private string _valorDaCompra = "";
    private string _quantidadeDaCompra = "";

    public string DataDaCompra { get => _dataDaCompra; set => SetProperty(ref _dataDaCompra, value ?? ""); }
    public string ValorDaCompra { get => _valorDaCompra; set => SetProperty(ref _valorDaCompra, value ?? ""); }
    public string QuantidadeDaCompra { get => _quantidadeDaCompra; set => SetProperty(ref _quantidadeDaCompra, value ?? ""); }

    /// <summary>
    /// As compras escritas: vazio quando nenhuma foi escrita (não entra, sem erro); a lista de uma
    /// quando as três estão certas; e <c>null</c> quando foi escrito e não diz os fatos certos.
    /// </summary>
    public IReadOnlyList<CompraInformada>? ComprasInformadas()
    {
        // Three blank fields mean nothing was entered, which is not an error.
        if (_dataDaCompra.Trim().Length == 0 && _valorDaCompra.Trim().Length == 0
            && _quantidadeDaCompra.Trim().Length == 0)
            return [];
        var data = DataDoDominio.LerParaIso(_dataDaCompra);
        // The value and quantity are parsed as pt-BR, e.g. "1.234,56" becomes 1234.56. A bad date,
        // a parse failure, or a zero or negative value or quantity returns null.
        if (data is null
            || !decimal.TryParse(_valorDaCompra.Trim(), NumberStyles.Number, Br, out var valor) || valor <= 0
            || !decimal.TryParse(_quantidadeDaCompra.Trim(), NumberStyles.Number, Br, out var quantidade) || quantidade <= 0)
            return null;
        return [new CompraInformada(data, valor, quantidade)];
    }

    public bool MostraDinheiro
        => (EhRendaVariavel || NoExterior) && Escolha is { NaoTrazer: false };
    public DestinoDoInvestimento? DinheiroEscolhido
    {
        get => _dinheiro;
        set => SetProperty(ref _dinheiro, value);
    }

    public DestinoDoInvestimento? DestinoDaVenda
    {
        get => _venda;
        set => SetProperty(ref _venda, value);
    }

    private bool _oculta;
    public bool Oculta
    {
        get => _oculta;
        set { if (SetProperty(ref _oculta, value)) OnPropertyChanged(nameof(Visivel)); }
    }

    /// <summary>
    /// Inverse of Oculta; it is raised from Oculta's setter.
    /// </summary>
    public bool Visivel => _oculta is false;

    /// <summary>
    /// Se a escolha registra uma aplicação nova.
    /// </summary>
    public bool VaiRegistrar => _escolha?.Registrar is true;
    public string? Caixinha
    {
        get => _caixinha;
        set => SetProperty(ref _caixinha, value ?? "");
    }

    public string ContaDoRegistroTxt
    {
        get
        {
            if (ContaDoRegistro is { Length: > 0 } destino) return $"Nasce em «{destino}»" + Posicao;
            // BRL or an unanswered currency adds no currency suffix.
            var em = _moeda is null or "BRL" ? "" : " em " + _moeda;
            return "Nasce na conta de aplicações do titular desta instituição" + em + Posicao;
        }
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins: currency question, missing choice,
    /// kept suggestion, then the destination flags. A destination with both Registrar and NaoTrazer
    /// therefore shows the Registrar text.
    /// </summary>
    public string NotaDaEscolha
    {
        get
        {
            if (PedeMoeda && _moeda is null)
                return "A instituição não disse a moeda desta aplicação: escolha a moeda primeiro.";
            if (_escolha is null)
                return Pergunta ?? "";
            if (PorQueSugerida is { Length: > 0 } e && _escolha == _sugerida)
                return "Sugerida: " + e;
            if (_escolha.Registrar)
                return "Uma aplicação nova é registrada; nada é gravado antes do botão";
            if (_escolha.NaoTrazer)
                return "Fica de fora. Dá para trazer depois, por esta mesma tela.";
            if (EhRendaVariavel)
                return "A posição fica nesta conta; as compras e as vendas entram como operação, "
                     + "com o dinheiro nas contas escolhidas abaixo";
            if (_escolha.NoExterior)
                return "Uma aplicação do exterior nasce com as compras, as vendas e os rendimentos da instituição, "
                     + "cada um com a PTAX do dia (IRPF › Bens e renda no exterior)";
            if (_escolha.ExteriorId is not null)
                return "As compras, as vendas e os rendimentos entram nesta aplicação do exterior; "
                     + "o que já foi digitado nela não entra de novo";
            if (_escolha.DaDeclaracao)
                return "A posição da aplicação da declaração passa a somar este título, sem aplicação nova";
            if (_escolha.AplicacaoId is not null)
                return "A posição desta aplicação passa a ser a da instituição, sem aplicação nova";
            return _escolha.Nota ?? "";
        }
    }

    /// <summary>
    /// Diz quando a aplicação fica de fora do app.
    /// </summary>
    public string DeQuemTxt
        => _escolha is { NaoTrazer: true } ? "não entra no BRABELIX" : "";

    /// <summary>Linha da grade: nome e destino.</summary>
    public string NomeAcessivel
        => Nome + ": " + (_escolha?.Rotulo ?? "sem destino");

    /// <summary>
    /// Controls that show the item as plain text display its name.
    /// </summary>
    public override string ToString() => Nome;

    private static readonly CultureInfo Br = new("pt-BR");
}
