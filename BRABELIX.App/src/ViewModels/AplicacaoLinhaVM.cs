/*
 * Builds one display row for a financial investment. It wraps the domain record with its balance,
 * income and withheld tax, plus up to four optional reference analyses: fund share position,
 * accumulated index rate, unit-priced bond position and the withholding-tax check. It turns them
 * into pt-BR strings and visibility flags for the view. Most text properties are recomputed on
 * every read from the constructor values. Only ResgateAberto, Selecionada and DataConfirmada raise
 * change notifications, so the other settable properties must hold their final values before the
 * view reads them. The static FraseDaInstituicao builds the institution-statement sentence without
 * needing an instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.App.Services;
using BRABELIX.App.Views;
using BRABELIX.Data.Domain;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using System.Globalization;

namespace BRABELIX.App.ViewModels;

public sealed class AplicacaoLinhaVM : ObservableObject
{
    /// <summary>
    /// Backing field for ResgateAberto; SetProperty raises PropertyChanged only when the value
    /// actually changes.
    /// </summary>
    private bool _resgateAberto;
    public bool ResgateAberto
    {
        get => _resgateAberto;
        set => SetProperty(ref _resgateAberto, value);
    }
    public string ContaTxt { get; set; } = "de ninguém — vincule a uma conta";

    public string InstituicaoTxt { get; set; } = "";

    public string TaxaTxt { get; set; } = "";

    /// <summary>
    /// Starts as NaoInformada, which makes EhOutraLiquidez true until a real liquidity is assigned.
    /// </summary>
    public BRABELIX.App.Services.SituacaoDeResgate Liquidez { get; set; } =
        new(BRABELIX.App.Services.Liquidez.NaoInformada, "não informada");

    public string ImpostoDoResgateTxt { get; set; } = "";

    public string Instituicao { get; set; } = "sem conta";

    public string Caixinha { get; set; } = "fora de caixinha";

    /// <summary>
    /// Each optional analysis left null makes its Tem* flag false and its text property return an
    /// empty string.
    /// </summary>
    public AplicacaoLinhaVM(AplicacaoFinanceira a, decimal saldo, decimal rendimento, decimal irRetido, PosicaoEmCotas? posicao = null, AcumuladoDaTaxa? indexado = null, PosicaoEmUnidades? tesouro = null, ConferenciaDaRendaFixa? conferencia = null)
    {
        A = a;
        Saldo = saldo;
        Rendimento = rendimento;
        IrRetido = irRetido;
        Posicao = posicao;
        Indexado = indexado;
        Tesouro = tesouro;
        Conferencia = conferencia;
    }

    // Conferência do ir retido pela tabela regressiva do art. 1º da Lei 11.033/2004 — a alíquota conforme o prazo da aplicação.
    public ConferenciaDaRendaFixa? Conferencia { get; }

    public bool TemConferencia => Conferencia is not null;

    /// <summary>
    /// The four situations that cannot be compared return a fixed sentence from the switch. Every
    /// other situation falls through to the per-slice breakdown, and only Difere is reported as a
    /// mismatch.
    /// </summary>
    public string ConferenciaTxt
    {
        get
        {
            if (Conferencia is not { } c) return "";
            switch (c.Situacao)
            {
                case Motores.SituacaoDaConferencia.SemRetencao:
                    {
                        return $"Pela {"tabela regressiva (Lei 11.033/2004, art. 1º)"}: {c.DiasAteHoje} dias desde a aplicação — num resgate hoje, " +
                            $"{fam(c.AliquotaHoje)} sobre o rendimento" +
                            // Decreto 6.306/2007 art. 32: o IOF cobre o rendimento nos 29 primeiros dias
                            // e incide primeiro — reduz a base do IR.
                            (c.DiasAteHoje < 30
                                ? ", depois do IOF regressivo de resgate antes de 30 dias (Decreto 6.306/2007, art. 32), que incide primeiro e reduz a base do imposto" : "")
                            + ". Nenhum IR retido lançado para conferir.";
                    }

                case Motores.SituacaoDaConferencia.AportesEmOutrasDatas:
                    return "Conferência pela tabela regressiva (Lei 11.033/2004, art. 1º)" +
                        " não feita: há aportes em datas diferentes da aplicação, e o prazo conta de cada aporte. O informe da instituição vence.";

                case Motores.SituacaoDaConferencia.RetencaoAntesDeTrintaDias:
                    return "Conferência pela tabela regressiva (Lei 11.033/2004, art. 1º)" +
                        " não feita: há IR retido antes de 30 dias da aplicação — nesse prazo há IOF, que reduz a base do imposto. O informe da instituição vence.";

                case Motores.SituacaoDaConferencia.RetencaoSemRendimento:
                    return "Conferência pela tabela regressiva (Lei 11.033/2004, art. 1º)" +
                        " não feita: há IR retido lançado sem rendimento lançado até a data. Lance o rendimento para conferir.";
            }
            // Each retention slice becomes rate, days and base joined by " + ", e.g. "22,5 % (100
            // dias) sobre 1.000,00 + 20 % (200 dias) sobre 500,00".
            var contas = string.Join(" + ", c.Retencoes.Select(r => $"{fam(r.Aliquota)} ({r.Dias} dias) sobre {r.Base.ToString("N2", Br)}"));
            // The difference is shown as an absolute value; a positive Diferenca reads "a mais",
            // and zero or negative reads "a menos".
            return c.Situacao == Motores.SituacaoDaConferencia.Difere
                ? $"IR retido difere da {"tabela regressiva (Lei 11.033/2004, art. 1º)"}: {contas} = {c.PelaTabela.ToString("N2", Br)}, " +
                  $"e o lançado é {c.Informado.ToString("N2", Br)} — " +
                  $"diferença de {Math.Abs(c.Diferenca).ToString("N2", Br)} {(c.Diferenca > 0 ? "a mais" : "a menos")}. O informe da instituição vence; confira os lançamentos."
                : $"IR retido confere com a {"tabela regressiva (Lei 11.033/2004, art. 1º)"}: {contas} = {c.PelaTabela.ToString("N2", Br)}.";
        }
    }

    public PosicaoEmUnidades? Tesouro { get; }
    public bool TemTesouro => Tesouro is not null;
    /// <summary>
    /// A Falta message takes priority; otherwise text appears only when a sell price exists for the
    /// date. The "último até" note is added when Recuou says an earlier date's price was used
    /// instead of the requested one.
    /// </summary>
    public string TesouroTxt => Tesouro is { } tz
        ? tz.Falta is { } f ? f
        : tz.PuVendaNaData is { } pv
            ? $"{tz.Unidades.ToString("N6", Br)} unidades · PU de venda {pv.Pu.ToString("N2", Br)} de {pv.DataUsada.ParaTela()}" +
                (pv.Recuou ? " (último até " + pv.DataPedida.ParaTela() + ")" : "") +
              " — referência; o informe da instituição vence."
            : ""
        : "";
    /// <summary>
    /// Market value is shown only when there is no missing-data message and a price exists; every
    /// other case shows a dash.
    /// </summary>
    public string TesouroMercadoFmt => Tesouro is { Falta: null, PuVendaNaData: not null } tz
        ? tz.ValorDeMercado.ToString("N2", Br) : "—";

    public AcumuladoDaTaxa? Indexado { get; }
    public bool TemIndexador => Indexado is not null;

    public string IndexadorTxt
    {
        get
        {
            if (Indexado is null) return "";
            if (Indexado.Falta is not null) return Indexado.Falta;
            // The principal grown by the indexer-adjusted factor, rounded to cents away from zero;
            // e.g. 1000 × 1.0523456 = 1052.3456 → 1052,35.
            var aportado = decimal.Round(A.ValorAplicado * Indexado.Fator, 2, MidpointRounding.AwayFromZero);
            // Percentual is a fraction, so 1.10 becomes 110 and is shown as "110 %".
            var pctIndexador = decimal.Round(Indexado.Percentual * 100m, 0);
            var txt = $"{Indexado.Serie} acumulado de {A.DataAplicacao.ParaTela()} a {Indexado.UltimaData.ParaTela()}: +{Indexado.VariacaoDoIndicePct.ToString("N2", Br)} % " +
                      $"({Indexado.Dias} dias com taxa) → o aporte valeria {aportado.ToString("N2", Br)} a {pctIndexador.ToString("N0", Br)} % do {Indexado.Serie}";
            // o índice em si, sem a conta da taxa: o rendimento vira % do índice
            if (Rendimento > 0 && Indexado.FatorDoIndice > 1m)
            {
                // Raw index gain on the principal, without the contracted percentage. With 1000
                // applied and FatorDoIndice 1.05 this is 50, and income of 55 then shows as 110,0
                // % of the index. The guards keep the divisor positive.
                var varIndice = A.ValorAplicado * (Indexado.FatorDoIndice - 1m);
                if (varIndice > 0)
                    txt += $" · o seu rendimento lançado ({Rendimento.ToString("N2", Br)}) = {decimal.Round(Rendimento / varIndice * 100m, 1).ToString("N1", Br)} % do {Indexado.Serie}";
            }
            return txt + " — referência; o informe da instituição vence.";
        }
    }

    public AplicacaoFinanceira A { get; }

    public PosicaoEmCotas? Posicao { get; }

    public bool TemPosicao => Posicao is not null;

    /// <summary>
    /// Controls whether the details area is shown. It is true when any analysis, institution text,
    /// tax treatment, redemption tax, withheld tax or date-confirmation notice has content.
    /// </summary>
    public bool TemDetalhes => TemPosicao || TemIndexador || TemTesouro || TemConferencia || TemInstituicao || !string.IsNullOrWhiteSpace(TratamentoFmt) || TemImpostoDoResgate || TemIrRetido || DataAConfirmar;

    public bool TemIrRetido => IrRetido != 0m;

    public bool TemInstituicao => InstituicaoTxt.Length > 0;

    public bool TemTaxa => TaxaTxt.Length > 0;

    public string VencimentoFmt => string.IsNullOrWhiteSpace(A.DataVencimento) ? "sem vencimento" : A.DataVencimento.ParaTela();

    public string LiquidezTxt => Liquidez.Texto;
    public bool EhDiaria => Liquidez.Tipo == BRABELIX.App.Services.Liquidez.Diaria;
    public bool EhNoVencimento => Liquidez.Tipo == BRABELIX.App.Services.Liquidez.NoVencimento;
    public bool EhCarencia => Liquidez.Tipo == BRABELIX.App.Services.Liquidez.Carencia;
    /// <summary>
    /// True for NaoInformada and for any liquidity kind other than the three named ones.
    /// </summary>
    public bool EhOutraLiquidez => !EhDiaria && !EhNoVencimento && !EhCarencia;

    /// <summary>
    /// When set, this replaces A.ValorAplicado both in AplicadoFmt and in the panel row.
    /// </summary>
    public decimal? Aplicado { get; init; }
    public string AplicadoFmt => (Aplicado ?? A.ValorAplicado).ToString("N2", Br);

    // IR retido lançado na aplicação
    public string IrRetidoLinhaFmt => IrRetido == 0m ? "" : "IR retido " + IrRetido.ToString("N2", Br);

    // estimativas: o que a instituição reteria num resgate hoje
    public decimal? IrPrevisto { get; set; }
    /// <summary>
    /// Both estimates stay null when unknown and are passed unchanged into Painel.
    /// </summary>
    public decimal? Resgatavel { get; set; }

    public bool TemImpostoDoResgate => ImpostoDoResgateTxt.Length > 0;

    // seleção da linha para o plano de resgate
    private bool _marcada;
    /// <summary>
    /// Backed by _marcada; it marks the row for the redemption plan and notifies the view on
    /// change.
    /// </summary>
    public bool Selecionada
    {
        get => _marcada;
        set => SetProperty(ref _marcada, value);
    }

    /// <summary>
    /// A new LinhaDoPainel snapshot is built on every read, so later changes to the row are not
    /// reflected in an earlier snapshot.
    /// </summary>
    public LinhaDoPainel Painel => new(A.Id,
        Aplicado ?? A.ValorAplicado, Saldo, IrPrevisto, Resgatavel, Liquidez);

    /// <summary>Frase do informe da instituição para a aplicação.
    /// Sem o bruto: string vazia.</summary>
    public static string FraseDaInstituicao(decimal? aplicado, decimal? bruto, decimal? ir, decimal? iof, string? posicaoEm)
    {
        // Without a gross value there is no sentence. A null IR is shown as 0,00, and IOF is left
        // out when it is null or zero.
        if (bruto is not { } br) return "";
        var partes = new List<string>();
        if (aplicado is { } ap) partes.Add("aplicado " + ap.ToString("N2", Br));
        partes.Add("bruto " + br.ToString("N2", Br));
        partes.Add("IR num resgate hoje " + (ir ?? 0m).ToString("N2", Br));
        if (iof is { } io && io != 0m) partes.Add("IOF e impostos financeiros " + io.ToString("N2", Br));
        // The net figure comes from CaixinhasDaConta.LiquidoDaPosicao, given the gross, IR and IOF
        // as received, including nulls.
        partes.Add("líquido " + CaixinhasDaConta.LiquidoDaPosicao(br, ir, iof).ToString("N2", Br));
        // Only the first ten characters are used as the date, so a longer timestamp is cut to its
        // date part; shorter strings add no date.
        var data = posicaoEm is { Length: >= 10 } s
            ? " (posição de " + s[..10].ParaTela() + ")" : "";
        return string.Join(" · ", partes) + data + ". O IR é o que a instituição reteria num resgate hoje; o saldo do BRABELIX segue o líquido.";
    }

    /// <summary>
    /// Like TesouroTxt: a missing-data message wins, then shares, the quote, an "última até" note
    /// when an earlier quote was used, and the quote's source.
    /// </summary>
    public string PosicaoTxt => Posicao is { } p
        ? p.Falta is { } falta ? falta
        : p.CotaNaData is { } cota
            ? $"{p.Cotas.ToString("N6", Br)} cotas · cota {cota.Cota.ToString("N6", Br)} de {cota.DataUsada.ParaTela()}" +
                (cota.Recuou ? " (última até " + cota.DataPedida.ParaTela() + ")" : "") + " · " + cota.Origem
            : ""
        : "";

    public string ValorDeMercadoFmt => Posicao is { Falta: null, CotaNaData: not null } p
        ? p.ValorDeMercado.ToString("N2", Br) : "—";

    public long Id => A.Id;

    public string Nome => A.Nome;

    public string ClasseTxt => RotuloDoSlug.De(A.Classe);

    public string TipoTxt => RotuloDoSlug.De(A.Tipo);

    public string DataAplicacao => A.DataAplicacao;

    public bool DataAConfirmar { get; set; }
    /// <summary>
    /// The sentence is produced only while DataAConfirmar is set, from the investment record.
    /// </summary>
    public string DataAConfirmarTxt => DataAConfirmar
        ? Services.DataDaAplicacaoDaDeclaracao.Frase(A) : "";
    private string? _dataConfirmada;
    /// <summary>
    /// Shows the record's investment date until a value is assigned; assigning null brings that
    /// fallback back.
    /// </summary>
    public string DataConfirmada
    {
        get => _dataConfirmada ?? A.DataAplicacao.ParaTela();
        set => SetProperty(ref _dataConfirmada, value);
    }

    public string SaldoFmt => Saldo.ToString("N2", Br);

    public string RendimentoFmt => Rendimento.ToString("N2", Br);

    public string IrRetidoFmt => IrRetido.ToString("N2", Br);

    public decimal Saldo { get; }

    public decimal Rendimento { get; }

    public decimal IrRetido { get; }

    public string? Produto { get; init; }

    public string? SugestaoIncentivada { get; set; }

    /// <summary>
    /// The branches are checked in order. An index-list suggestion applies only when no product has
    /// been chosen. Explicit product markers come next, then the generic exempt case for type
    /// "outro", and finally the type switch.
    /// </summary>
    public string TratamentoFmt
    {
        get
        {
            if (SugestaoIncentivada is not null && Produto is null)
                return $"a lista pública da ANBIMA marca {SugestaoIncentivada} como " +
                    "debênture incentivada (Lei 12.431) " +
                    "— se for esta, use «Debênture incentivada (Lei 12.431)»; sem a marca, segue tributada";
            if (Produto == "debenture_incentivada")
                return "debênture incentivada: isenta — pessoa física " +
                    "(Lei 12.431/2011, art. 2º), marcada por você; o rendimento vai em Rendimentos Isentos e Não Tributáveis";
            if (Produto == "isenta_0403_declarada")
                return "título isento, como a declaração importada o informou (código 04.03, " +
                    "Lei 11.033/2004, art. 3º): isento — pessoa física; o rendimento vai em Rendimentos Isentos e Não Tributáveis";
            if (RendaFixaIsenta.EhIsentaPf(A.Tipo, Produto) && A.Tipo == "outro")
                return Produto!.ToUpperInvariant() + ": isento — pessoa física " +
                    "(Lei 11.033/2004, art. 3º); o rendimento vai em Rendimentos Isentos e Não Tributáveis";
            // The PGBL arm must come before the general previdência arm, so any other previdência
            // plan of type "outro" reads as VGBL. Both add the pending-regime note only while
            // RegimeTributario is null.
            return A.Tipo switch
            {
                "lci" or "lca" => "isento na fonte — pessoa física (não há IR a recolher)",
                "fundo_aberto" => "fundo: come-cotas em maio e novembro + complemento no resgate",
                "outro" when A.Classe == "previdencia" && A.Plano == "pgbl" =>
                    "PGBL: no resgate, o imposto incide sobre o TOTAL resgatado (a dedução foi na contribuição)"
                    + (A.RegimeTributario is null
                        ? " · regime ainda não escolhido " +
                          "(a Lei 14.803/2024 permite adiar até o primeiro resgate; a tela de Previdência mostra os dois lado a lado)"
                        : ""),
                "outro" when A.Classe == "previdencia" =>
                    "VGBL: no resgate, o imposto incide só sobre o RENDIMENTO"
                    + (A.RegimeTributario is null
                        ? " · regime ainda não escolhido " +
                          "(a Lei 14.803/2024 permite adiar até o primeiro resgate; a tela de Previdência mostra os dois lado a lado)"
                        : ""),
                _ => "IR retido na fonte, definitivo (tabela regressiva pelo prazo) — a instituição retém e informa",
            };
        }
    }

    /// <summary>
    /// The pt-BR culture uses a comma for decimals and a dot for grouping, so N2 turns 1234.5 into
    /// "1.234,50". The same culture makes fam turn 0.225 into "22,5 %" and 0.15 into "15 %".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    // alíquota decimal → percentual curto para o rótulo
    internal static string fam(decimal aliquota) => (aliquota * 100m).ToString("0.#", Br) + " %";
}
