using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>Apuração do ganho de capital nas vendas de bens — IRPF guiado (PRD § 5.7).
/// POR BEM: a ficha oficial calcula um bem de cada vez, e o módulo antes
/// somava todos os vendidos no mês e emitia UM DARF — o responsável pagaria tributo
/// alheio. O relógio segue na <b>competência</b> do ganho (PRD § 5.12): a saída do bem
/// e o DARF de ganho de capital vencem em D+30 (Lei 13.259/2016); o mês é o do
/// recebimento, e, gravado, a apuração guarda ano e mês.</summary>
public sealed class ApuracaoGcapViewModel : ViewModelBase
{
    private readonly ApuracaoGcapService _svc;
    private readonly ApuracaoRepository _apuracoes;
    private readonly GeradorDeDarf _gerador;
    private readonly SqliteConnection _conn;
    private int _ano;
    private decimal? _reinvestidoApurado;
    public string MotivoApurar { get; private set; } = "";

    public System.Collections.ObjectModel.ObservableCollection<BemVendidoVM> Vendidos { get; } = new();

    /// <summary>De onde vêm as três respostas do bem escolhido: da apuração gravada dele
    /// («as respostas DESTE bem» — bem 03) ou da só escolhida na lista de antes.</summary>
    public string OrigemDasRespostasTxt { get; private set; } = "";

    /// <summary>O valor reinvestido da gravada, formatado — mostra ao reabrir e regravar sem perder.</summary>
    public string ValorReinvestidoTxt { get; set; } = "";

    // Bens vendidos no ano com motivo_saida fora de venda/doação mercado —
    // fora da apuração absoluta de ganho de capital (IN SRF 599/2005).
    public IReadOnlyList<Bem> ForaDoGcap { get; private set; } = Array.Empty<Bem>();

    private string _resultadoGravar = "";

    public ApuracaoGcapViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _conn = conn;
        _ano = HojeDaTela.De(hojeIso).Year;
        _svc = new ApuracaoGcapService(conn);
        _apuracoes = new ApuracaoRepository(conn);
        _gerador = new GeradorDeDarf(conn);
        ApurarCommand = new RelayCommand(() =>
        {
            // With no chosen asset, the message explains why: an empty year, a year with only
            // exits outside capital gains, or just the need to pick from the list.
            if (Selecionado is null)
            {
                // This reason depends on the list and on the exits outside capital gains, both of
                // which come from the last Recarregar.
                MotivoApurar = Vendidos.Count == 0
                    ? (ForaDoGcap.Count > 0
                        ? ForaDoGcapTxt + $"Nenhum bem vendido em {Ano} para apurar."
                        : $"Não há bem com saída registrada em {Ano} para apurar.")
                    : "Escolha um bem na lista abaixo para apurar.";
                OnPropertyChanged(nameof(MotivoApurar)); return;
            }
            System.Decimal? reinvestido = null;
            // Only the reinvestment exemption (Remida) needs a value. It must be typed, readable
            // and non-negative, or the calculation is refused with the reason shown.
            if (Isencao == M03Isencao.reinvest_180d)
            {
                var lido = DinheiroDigitado.Ler(ValorReinvestidoTxt ?? "");
                if (string.IsNullOrWhiteSpace(ValorReinvestidoTxt) || !lido.EhOk || lido.Valor < 0)
                {
                    MotivoApurar = "Informe quanto do valor da venda foi reinvestido na compra do outro imóvel residencial (em até 180 dias): a isenção vale só sobre a parte reinvestida (Lei 11.196/2005, art. 39; IN SRF 599/2005).";
                    OnPropertyChanged(nameof(MotivoApurar)); return;
                }
                reinvestido = lido.Valor;
            }

            // The old reason is cleared before Apurar, because Apurar only writes its own "no
            // sale" reason when MotivoApurar is empty.
            MotivoApurar = "";
            OnPropertyChanged(nameof(MotivoApurar));
            Apurar(Selecionado.Id, Isencao, reinvestido);
        });
        Recarregar();
    }

    public ApuracaoGcapBem? Atual { get; private set; }

    public int Ano
    {
        get => _ano;
        set { if (SetProperty(ref _ano, value)) Recarregar(); }
    }

    /// <summary>Entrada pelo relator de Imóveis (§ 5.12): "Apurar o ganho da venda" de
    /// uma alienação calcula o <b>bem de verdade</b> — vinda só com o cenário não dá
    /// para saber qual bem é, e chutar "o único" foi o defeito 4.7.
    /// Guardas de leitura, fora de transação. O pedido sai de
    /// <see cref="RotaComCompetencia"/> uniforme em todas as telas.</summary>
    public ApuracaoGcapViewModel AbrirSobre(ItemSelecionado sobre)
    {
        var pedido = RotaComCompetencia.LerPedido(sobre);
        if (pedido is null) return this;
        // The year is set first: its setter reloads Vendidos, so the asset id below is looked up
        // in the right year's list.
        Ano = pedido.Ano;
        // Only a "bem=<digits>" token picks the asset, with no sign, spaces or separators allowed.
        // An id not in this year's list keeps the current choice, and when several tokens are
        // present the last one that matches wins.
        foreach (var token in (sobre.Pedido ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
            if (token.StartsWith("bem=", StringComparison.Ordinal)
                && long.TryParse(token[4..], NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                Selecionado = Vendidos.FirstOrDefault(v => v.Id == id) ?? Selecionado;
        return this;
    }

    public BemVendidoVM? Selecionado
    {
        get => _selecionado;
        set { if (SetProperty(ref _selecionado, value)) { OnPropertyChanged(nameof(SubtituloTxt)); CarregarRespostasDoBem(); } }
    }
    private BemVendidoVM? _selecionado;

    /// <summary>As respostas SEPARADAS do cálculo. Ligar/desligar
    /// uma pergunta recalcula o <b>ENUM S05</b> na hora e NOTIFICA tudo o que o visível
    /// depende (avisos, rótulo, origem) — sem recalcular <see cref="Atual"/> (o
    /// relatório continua pedindo «Apurar»).</summary>
    public RespostasIsencaoGcap Respostas
    {
        get => _respostas;
        // A null assignment becomes the unanswered set, so _respostas is never null and every
        // "with" copy below stays valid.
        set { if (SetProperty(ref _respostas, value ?? RespostasIsencaoGcap.NaoRespondidas)) NotificarPerguntas(); }
    }
    private RespostasIsencaoGcap _respostas = RespostasIsencaoGcap.NaoRespondidas;

    /// <summary>O cenário DERIVADO das respostas (S05) — não guardado à parte.</summary>
    public M03Isencao Isencao
    {
        // Isencao is not stored. It is derived from the three answers on every read, so setting
        // Isencao rewrites the answers instead.
        get => PerguntasDaIsencaoGcap.Isencao(_respostas);
        set => Respostas = PerguntasDaIsencaoGcap.RespostasDe(value);
    }

    /// <summary>Há um valor a preencher quando a isenção é a do reinvestimento.</summary>
    public bool PedeReinvestido => Isencao == M03Isencao.reinvest_180d;

    private M03TipoBem TipoDoSelecionado => Selecionado is null ? M03TipoBem.imovel : PerguntasDaIsencaoGcap.TipoDoBem(Selecionado.B);

    /// <summary>Há um bem escolhido para perguntar sobre a isenção (bem 88-C): com a lista vazia, as três perguntas e os cartões somem — o painel vazio ao lado já diz «nenhuma venda».</summary>
    public bool TemBemEscolhido => Selecionado is not null;

    public string PerguntaUnicoImovelTxt => "Era o seu único imóvel e foi vendido por até R$ 440 mil, sem outra venda de imóvel nos últimos 5 anos?";
    // O texto sai da base pela natureza do bem; sem bem escolhido, vale a pergunta genérica.
    public string PerguntaPequenoValorTxt => Selecionado is null
        ? "As vendas de bens da mesma natureza no mês somam até R$ 35 mil?"
        : _svc.PerguntaPequenoValorDo(Selecionado.B);
    public string PerguntaReinvestiuTxt => "Comprou outro imóvel residencial em até 180 dias com o dinheiro da venda?";

    public bool MostraUnicoImovel => TemBemEscolhido && PerguntasDaIsencaoGcap.MostraUnicoImovel(TipoDoSelecionado, _respostas, true);
    public bool MostraPequenoValor => TemBemEscolhido && PerguntasDaIsencaoGcap.MostraPequenoValor(TipoDoSelecionado, _respostas, true);
    public bool MostraReinvestiu => TemBemEscolhido && PerguntasDaIsencaoGcap.MostraReinvestiu(TipoDoSelecionado, _respostas, true);

    /// <summary>
    /// Each radio pair writes only when it turns on. The "false" a radio sends as it turns off is
    /// ignored, so switching Sim to Não does not clear the answer in between.
    /// </summary>
    public bool UnicoImovelSim { get => _respostas.UnicoImovel == true; set { if (value) Respostas = _respostas with { UnicoImovel = true }; } }
    public bool UnicoImovelNao { get => _respostas.UnicoImovel == false; set { if (value) Respostas = _respostas with { UnicoImovel = false }; } }
    public bool PequenoValorSim { get => _respostas.PequenoValor == true; set { if (value) Respostas = _respostas with { PequenoValor = true }; } }
    public bool PequenoValorNao { get => _respostas.PequenoValor == false; set { if (value) Respostas = _respostas with { PequenoValor = false }; } }
    public bool ReinvestiuSim { get => _respostas.Reinvestiu == true; set { if (value) Respostas = _respostas with { Reinvestiu = true }; } }
    public bool ReinvestiuNao { get => _respostas.Reinvestiu == false; set { if (value) Respostas = _respostas with { Reinvestiu = false }; } }

    /// <summary>A SUGESTÃO calculada pelo BRABELIX a partir dos fatos lidos. SUGESTÃO para
    /// o relator CONFERIR, nunca decisão. As duas vêm PRONTAS do motor
    /// (<see cref="SugestaoIsencaoGcap"/>) — sem formatação local nem leitura de regra.</summary>
    public SugestaoIsencaoGcap? SugestaoUnicoImovel { get; private set; }
    public SugestaoIsencaoGcap? SugestaoPequenoValor { get; private set; }

    public string SugestaoUnicoImovelTxt => SugestaoUnicoImovel?.Texto ?? "";
    public string SugestaoPequenoValorTxt => SugestaoPequenoValor?.Texto ?? "";
    public bool TemSugestaoUnicoImovel => MostraUnicoImovel && SugestaoUnicoImovelTxt.Length > 0;
    public bool TemSugestaoPequenoValor => MostraPequenoValor && SugestaoPequenoValorTxt.Length > 0;

    public bool TemOrigemDasRespostas => OrigemDasRespostasTxt.Length > 0;

    private void NotificarPerguntas()
    {
        foreach (var p in new[]
        {
            nameof(Isencao), nameof(PedeReinvestido), nameof(TemBemEscolhido), nameof(MostraUnicoImovel), nameof(MostraPequenoValor),
            nameof(MostraReinvestiu), nameof(UnicoImovelSim), nameof(UnicoImovelNao), nameof(PequenoValorSim), nameof(PequenoValorNao),
            nameof(ReinvestiuSim), nameof(ReinvestiuNao), nameof(SugestaoUnicoImovelTxt), nameof(SugestaoPequenoValorTxt),
            nameof(TemSugestaoUnicoImovel), nameof(TemSugestaoPequenoValor), nameof(OrigemDasRespostasTxt), nameof(TemOrigemDasRespostas),
            nameof(PerguntaPequenoValorTxt), // troca de tipo_bem muda o piso PERGUNTADO (88-C)
        }) OnPropertyChanged(p);
    }

    /// <summary>O BEM vem com as respostas da SUA gravada (grava-se bem a bem desde a
    /// ponte — mem. 2026-05-29: «as respostas DESTE bem»). Sem gravada casada, as
    /// respostas começam vazias. O VALOR reinvestido volta à caixa ao reabrir e
    /// regravar, e as sugestões do motor são lidas para o bem.</summary>
    private void CarregarRespostasDoBem()
    {
        var novas = RespostasIsencaoGcap.NaoRespondidas;
        OrigemDasRespostasTxt = "";
        SugestaoUnicoImovel = null;
        SugestaoPequenoValor = null;
        if (Selecionado is { } sel)
        {
            // A database that fails here leaves the asset with unanswered questions and no
            // suggestions, instead of breaking the selection. The answers, origin text and value
            // filled in before the failure are still applied below.
            try
            {
                if (GravadaDoBem(sel.B) is { } g && PerguntasDaIsencaoGcap.RespostasDoJson(g.ComputadoJson) is { } lidas)
                {
                    var (respostas, valor, completas) = lidas;
                    novas = respostas;
                    // The reinvested value is written back only when the saved calculation has
                    // one. Otherwise the box keeps whatever was typed for the previous asset.
                    if (valor is decimal v) ValorReinvestidoTxt = v.ToString("N2", Br);
                    OrigemDasRespostasTxt = completas
                        ? $"As respostas abaixo são as da apuração gravada em {g.CompetenciaMes:D2}/{g.CompetenciaAno}. Para mudar, responda de novo, apure e use «Regravar a apuração»."
                        : $"A apuração gravada em {g.CompetenciaMes:D2}/{g.CompetenciaAno} guardou só a isenção escolhida na lista de antes: as respostas abaixo são as que dão essa isenção.";
                }
                SugestaoUnicoImovel = _svc.SugestaoUnicoImovel(sel.B);
                SugestaoPequenoValor = _svc.SugestaoPequenoValor(sel.B);
            }
            catch (SqliteException) { }
        }
        OnPropertyChanged(nameof(ValorReinvestidoTxt));
        // This writes the field directly instead of using the Respostas setter. It raises
        // Respostas and the question properties even when the new record equals the old one,
        // because the origin text and suggestions above change with the asset.
        _respostas = novas;
        OnPropertyChanged(nameof(Respostas));
        NotificarPerguntas();
    }

    public RelayCommand ApurarCommand { get; }

    /// <summary>Recarrega, preservando o bem escolhido. Também é a QUEDA provocada pela
    /// tela-mãe quando os dados de vendas mudam por baixo (PRD § 5.8) — igual ao DIRPF.</summary>
    public void Recarregar()
    {
        // The chosen asset's id is saved before Clear, because clearing the list does not clear
        // _selecionado and the old VM object will not be in the rebuilt list. Re-selecting by id
        // keeps the choice across a reload; if the asset has left the year, Selecionado becomes
        // null.
        var idSel = _selecionado?.Id;
        Vendidos.Clear();
        foreach (var b in _svc.VendidosNo(Ano)) Vendidos.Add(new BemVendidoVM(b));

        // With nothing chosen before and exactly one sale in the year, that sale is chosen
        // automatically. With zero or several sales, the user has to pick.
        if (idSel is long id)
            Selecionado = Vendidos.FirstOrDefault(v => v.Id == id);
        else if (Vendidos.Count == 1)
            Selecionado = Vendidos[0];

        // This is read after the selection is restored, so ForaDoGcapTxt and MensagemVazio show
        // the year just loaded.
        ForaDoGcap = _svc.SaidasForaDoGcapNo(Ano);
        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(MensagemVazio));
    }

    /// <summary>Gancho de teste/automação: calcula o <b>bem</b>.</summary>
    public void Apurar(long bemId, M03Isencao isencao, decimal? valorReinvestido = null)
    {
        // The reinvested value is kept only for a Remida calculation. AvisoIsencao reads it, so
        // another exemption never shows a stale partial-reinvestment warning.
        _reinvestidoApurado = isencao == M03Isencao.reinvest_180d ? valorReinvestido : null;
        Atual = _svc.Apurar(bemId, isencao, valorReinvestido);
        // A null result with MotivoApurar empty means the asset has no sale, or market-value
        // donation, with an exit date and value. When the command has already set a reason, that
        // reason is kept.
        if (Atual is null && MotivoApurar.Length == 0)
        {
            MotivoApurar = "Este bem não tem venda (ou doação a valor de mercado) com data e valor de saída: registre a saída em Investimentos › Bens.";
            OnPropertyChanged(nameof(MotivoApurar));
        }
        foreach (var p in new[] { nameof(VendaFmt), nameof(CustoFmt),
            nameof(GanhoBrutoFmt), nameof(GanhoReduzidoFmt),
            nameof(ImpostoFmt), nameof(SituacaoTxt), nameof(SituacaoRecolher), nameof(SituacaoIsento),
            nameof(PilulaTxt), nameof(VencimentoTxt), nameof(SubtituloTxt), nameof(TemApuracao), nameof(PoliticaTxt), nameof(AvisoIsencao), nameof(AvisoDaGravada), nameof(TemAvisoDaGravada) })
            OnPropertyChanged(p);
    }

    public bool TemApuracao => Atual is not null;

    // Sem imposto a pagar não há DARF — mas o GERAR DARF ficava
    // visível e FALHAVA no clique («Não há imposto a pagar»). O botão some nesse
    // caso e o porquê aparece na tela — a venda ainda pode ser gravada
    // (a apuração é POR BEM, base de Bens e Direitos em qualquer ano).
    public bool TemImpostoAPagar => Atual is { Imposto: > 0 };

    /// <summary>Why there is no DARF to generate — empty when there is an imposto to pay.</summary>
    public string MotivoSemDarf => Atual is { Imposto: <= 0 }
        ? "Sem imposto a pagar nesta venda: não há DARF a preparar. «Gravar apuração» guarda o resultado."
        : "";

    public bool TemMotivoSemDarf => MotivoSemDarf.Length > 0;

    /// <summary>Há apuração gravada deste bem: habilita o regravar — tolerante a banco
    /// velho sem a coluna.</summary>
    public bool TemGravadaNoMes
    {
        get
        {
            // An older database without the asset column, or any SQLite failure, counts as no
            // saved calculation, so re-saving is simply disabled.
            try { return GravadaNoMes(); }
            catch (SqliteException) { return false; }
        }
    }

    /// <summary>
    /// This override runs for every notification, including each name in NotificarPerguntas and in
    /// Apurar, so every raised property also fires five extra notifications. TemGravadaNoMes may
    /// query the database each time.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Every other property change also re-raises these five derived flags, because they read
        // the database or Atual and have no setter of their own. The exclusion list stops the
        // recursion: raising one of the five must not raise the five again.
        if (e.PropertyName is not (nameof(TemApuracao) or nameof(TemGravadaNoMes) or nameof(TemImpostoAPagar)
            or nameof(MotivoSemDarf) or nameof(TemMotivoSemDarf)))
            foreach (var p in new[] { nameof(TemApuracao), nameof(TemGravadaNoMes), nameof(TemImpostoAPagar),
                nameof(MotivoSemDarf), nameof(TemMotivoSemDarf) }) OnPropertyChanged(new PropertyChangedEventArgs(p));
    }

    private bool GravadaNoMes() => GravadaDoBem() is not null;

    public bool Vazio => Vendidos.Count == 0;

    /// <summary>O aviso do PRD § 5.7: bens com saída no ano FORA do ganho de
    /// capital — a isenção de "≤35 mil no mês" aqui, p.ex., esconde venda
    /// tributável. Texto pronto para a 2ª linha do banner (vazio = sem aviso).</summary>
    public string ForaDoGcapTxt => ForaDoGcap.Count == 0
        ? "" : $"{ForaDoGcap.Count} bem(ns) com saída em {Ano} FORA do ganho de capital — " +
               string.Join("; ", ForaDoGcap.Select(b => $"«{b.Descricao}» ({b.Situacao}, saída {b.DataSaida})")) +
               ". Baixa e doação sem valor de mercado não são alienação apurável. ";

    // § 5.7: "Sem vendas" não basta quando o motivo é outro: só bem alienado (venda ou
    // doação a valor de mercado) entra na lista, e o texto vazio diz o porquê.
    public string MensagemVazio => ForaDoGcapTxt + (ForaDoGcap.Count > 0
        ? $"Nenhum bem VENDIDO (ou doado a valor de mercado) em {Ano}."
        : $"Nenhum bem com saída registrada em {Ano}. O ganho de capital só existe quando há alienação — " +
          "registre a venda do bem (data e valor de saída) para apurar.");

    // Formatação local: o cenário grava VALORES (pt-BR 1.234,56) — não passam
    // pelo normalizador de cotas, que tem outro uso e caso de borda diferente.
    private static readonly CultureInfo Br = new("pt-BR");

    public string VendaFmt => Atual is null ? "—" : Atual.ValorVenda.ToString("N2", Br);
    public string CustoFmt => Atual is null ? "—" : Atual.CustoDeclaravel.ToString("N2", Br);
    public string GanhoBrutoFmt => Atual is null ? "—" : Atual.GanhoBruto.ToString("N2", Br);
    public string GanhoReduzidoFmt => Atual is null ? "—" : Atual.GanhoReduzido.ToString("N2", Br);
    public string ImpostoFmt => Atual is null ? "—" : Atual.Imposto.ToString("N2", Br);
    public string SituacaoTxt => Atual is null ? "" : Atual.Isento ? "isento" : "tributável";

    // As regras VIVEM em FichaDeApuracao.cs: cartão e lista compartilham —
    // «DARF: R$ 0,00» e sem «Recolher DARF» para quem não deve.
    private bool DevidoNoMes => Atual is { Imposto: > 0 } a && !FichaDeApuracao.AbaixoDoMinimo(a.Imposto);

    public bool SituacaoRecolher =>
        DevidoNoMes && FichaDeApuracao.Pago(DarfDoRecorte()) is null;

    public bool SituacaoIsento => Atual is { Isento: true };

    public string PilulaTxt => Atual is null ? "" : !DevidoNoMes
        ? (SituacaoIsento ? "Isento" : FichaDeApuracao.AbaixoDoMinimo(Atual.Imposto) ? "Abaixo de R$ 10: soma ao próximo DARF" : "Sem imposto")
        : FichaDeApuracao.Pago(DarfDoRecorte(), Atual.Imposto) ?? "DARF a recolher";

    public string VencimentoTxt
    {
        get
        {
            var darf = DevidoNoMes ? DarfDoRecorte() : null;
            // A paid or partly paid DARF shows the payment. Otherwise the due date comes from the
            // exit month, and an exit date shorter than ten characters, or unreadable, shows none.
            if (DevidoNoMes && darf?.Status is "pago" or "pago_parcial")
                return FichaDeApuracao.PagoEm(darf, Atual!.Imposto);
            // Destino DO BEM: D+30/pagamento tardio leem a venda.
            if (!DevidoNoMes || Atual!.Bem.DataSaida is not { Length: >= 10 } ds
                || !DateTime.TryParse(ds, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var saida)) return "";
            return FichaDeApuracao.Vencimento(saida.Year, saida.Month);
        }
    }

    public string SubtituloTxt => Selecionado is null
        ? $"Ano {Ano}: escolha o bem vendido e clique em «Apurar o ano»."
        : Selecionado.Rotulo;

    public string PoliticaTxt => Atual is null ? "" :
        (Atual.RegraDoFinanciado == BemComponenteRepository.RegraDoFinanciado.SemGarantia
            ? "custo pelo valor de aquisição (IN SRF 84/2001, art. 5º): o bem foi comprado com um financiamento que não o tem em garantia, e as parcelas pagas não somam ao custo; ITBI ou escritura e benfeitorias entram"
            : Atual.RegraDoFinanciado.HasValue
            ? "custo pelo que foi pago até a venda, com o bem em garantia do financiamento (IN SRF 84/2001, art. 17): o custo de aquisição, a entrada e as parcelas pagas, com juros, seguro e tarifas, mais ITBI ou escritura e benfeitorias; a multa por atraso não entra"
            : "custo pelo que foi pago na aquisição (entrada, amortização, juros, seguro e tarifas do financiamento, ITBI ou escritura, benfeitorias); a multa por atraso não entra"
        ) + (Atual.Politica == PoliticaCusto.Conservador ? " · a escolha «conservador» que este bem guarda não muda mais nada: o número é o mesmo" : ""); // POL-E14/NOTA-09: o narrador antigo dizia que o conservador zera o imposto — ele nunca moveu o número (o imposto neste ganho vive do tipo de isenção, não da política); vale o que este bem calculou.

    public string AvisoIsencao
    {
        get
        {
            // Without a calculation there is nothing to warn about; the partial-reinvestment
            // warning below needs a positive sale value, because the percentage divides by
            // ValorVenda.
            if (Atual is null) return "";
            // Only a partial reinvestment, strictly below the sale value, gets this text. For
            // example, 300.000,00 reinvested of a 500.000,00 sale shows 60,0% and says only that
            // share of the gain is exempt; a full reinvestment falls through to the plain
            // exemption text.
            if (_reinvestidoApurado is decimal parcela && parcela < Atual.ValorVenda && Atual.ValorVenda > 0)
                return $"Sugestão do BRABELIX: você reinvestiu {parcela.ToString("N2", Br)} de {Atual.ValorVenda.ToString("N2", Br)} " +
                       $"({(parcela / Atual.ValorVenda).ToString("P1", Br)} da venda), e a isenção alcança só essa parte do ganho (Lei 11.196/2005, art. 39; IN SRF 599/2005) — " +
                       $"o ganho tributável abaixo é a parte não reinvestida. Você confirma ao gravar a apuração; para desfazer depois, mude as respostas " +
                       $"e use «Regravar a apuração» ou «Apagar apuração gravada». O BRABELIX não verifica os requisitos (imóvel residencial, prazo de 180 dias).";
            return Atual.Isento
                ? "Isenção aplicada por sua escolha — o BRABELIX não verifica os requisitos (imóvel único, prazo de 5 anos, reinvestimento em 180 dias): esses fatos não estão na base."
                : "Nenhuma isenção aplicada: nenhuma resposta acima foi «sim». Se uma isenção vale para esta venda, responda «sim» na pergunta dela e apure de novo; o BRABELIX não tem como saber esses fatos.";
        }
    }

    /// <summary>O resultado da última ação de gravar/preparar — mostrado na área de gravar.
    /// Fica VISÍVEL nesta tela (a ação é daqui).</summary>
    public string ResultadoGravar { get => _resultadoGravar; set => SetProperty(ref _resultadoGravar, value); }
    public bool TemResultadoGravar => ResultadoGravar.Length > 0;

    /// <summary>A competência do ganho da venda escolhida: o ano e o mês em que o bem SAIU — o DARF de ganho de capital vence em D+30 (PRD § 5.12). Sem data de saída não há competência a usar.</summary>
    private (int ano, int mes, string iso) CompetenciaDaVenda()
    {
        // This throws when nothing is calculated, and DateTime.Parse throws when the exit date is
        // missing or unreadable. Every save, re-save, delete and DARF path runs through here, so
        // each fails at this point under the same conditions.
        var saida = DateTime.Parse((Atual ?? throw new InvalidOperationException("Nada apurado — escolha o bem e apure.")).Bem.DataSaida,
            CultureInfo.InvariantCulture);
        // Example: an exit on 2024-03-15 gives (2024, 3, "2024-03").
        return (saida.Year, saida.Month, $"{saida.Year:D4}-{saida.Month:D2}");
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand GravarCommand => _cmdGravarCommand ??= new(() =>
        {
            try { ResultadoGravar = FraseDaGravada(Gravar()); }
            catch (Exception ex) { ResultadoGravar = "Não deu para gravar: " + ex.Message; }
            OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar));
        });
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdGravarCommand;

    /// <summary>DARF de ganho de capital gerado POR BEM, na competência da saída. O botão some sem imposto a pagar.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand GerarDarfCommand => _cmdGerarDarfCommand ??= ComandoDeUmClique.Criar(() =>
        {
            // A blocked action shows its reason in the result area and does nothing else.
            if (Barrado(out var msg)) { ResultadoGravar = msg; OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar)); return; }
            try
            {
                var darf = GerarDarf();
                ResultadoGravar = FraseDoDarf(darf);
                // Pay is offered only after a DARF has actually been prepared. A failure leaves
                // the previous DARF in place.
                DarfParaPagar = darf; // oferece o pagar só com o DARF na mão (§ 5.6)
            }
            catch (Exception ex) { ResultadoGravar = "Não deu para preparar o DARF: " + ex.Message; }
            OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar));
        });
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdGerarDarfCommand;

    /// <summary>O navegador do host para ir a Impostos › DARFs com o elo da competência (o rótulo calava o ACESSO DIRETO). Nulo nos testes e em telas avulsas.</summary>
    public Func<string, string?>? Navegar { get; set; }

    /// <summary>O DARF preparado pelo clique que o lote abaixo consome.</summary>
    public Darf? DarfParaPagar
    {
        get => _darfParaPagar;
        private set { if (SetProperty(ref _darfParaPagar, value)) OnPropertyChanged(nameof(TemDarfParaPagar)); }
    }
    private Darf? _darfParaPagar;

    /// <summary>Painel do lote: o pagar exige o DARF preparado na telinha.</summary>
    public bool TemDarfParaPagar => DarfParaPagar is not null;

    public CommunityToolkit.Mvvm.Input.RelayCommand GravarEPrepararDarfCommand => _cmdGravarEPrepararDarf ??= ComandoDeUmClique.Criar(() =>
        {
            if (Barrado(out var msg)) { ResultadoGravar = msg; OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar)); return; }
            // When a saved calculation already exists, the flow takes that into account instead of
            // saving again silently. DarfDoRecorte lets it find an existing DARF.
            var d = GravarEPrepararDarf.Executar(
                TemGravadaNoMes, // regravar explícito, não idempotência silenciosa
                () => FraseDaGravada(Gravar()),
                () => GerarDarf(),
                darf => FraseDoDarf(darf),
                DarfDoRecorte);
            ResultadoGravar = d.Texto;
            OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar));
            DarfParaPagar = d.Darf; // nulo sem imposto: o pagar fica oferecido, instrui na notice
        });
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdGravarEPrepararDarf;

    /// <summary>Lote já preenchido com este DARF (§ 5.6/§ 5.9): abre a tela na aba «Pagar e conciliar» pronta. O navegador do host bifurca no Enter, no clique e no «Abrir em nova janela» — um pedido que troca o assunto da que ESTÁ aberta bifurca; o estouro paga na VM já pronta, §5.5 #1.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand PagarEsteDarfCommand => _cmdPagarEsteDarf ??= new(() =>
        {
            // There is nothing to pay until a DARF has been prepared on this screen.
            if (DarfParaPagar is not { } d) return;
            // O pedido TRAZ a competência do DARF. O honesto é o CONJUNTO: tela aberta, assunto amarrado, estouro pago na VM já pronta — o elo caía invisível nesse caminho.
            var aviso = Navegar is null ? "Esta tela não tem navegador." : Navegar(RotaComCompetencia.DoDarf(d));
            if (aviso is not null) { ResultadoGravar = "A tela de DARFs não abriu: " + aviso; OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar)); }
        });
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdPagarEsteDarf;

    private string FraseDoDarf(Darf d) => $"DARF {d.Codigo} de «{Atual?.Bem.Descricao}» ({DarfLinhaVM.MesAno(d.Competencia)}) preparado: {d.Valor.ToString("N2", Br)} (vencimento {DateTime.Parse(d.Vencimento):dd/MM/yyyy}). " +
        "Confira em IRPF › DARFs.";

    private string FraseDaGravada(Apuracao a) => $"Apuração de «{Atual?.Bem.Descricao}» ({a.CompetenciaMes:D2}/{a.CompetenciaAno}) GRAVADA — por bem, como manda a ficha.";

    /// <summary>O DARF da PRÓPRIA venda (§ 5.12/Lei 13.259/2016).
    /// <b>Um DARF por BEM</b>: a chave é o bem — uma venda de R$ 3.000
    /// que o mês somou a uma de R$ 40.000 levava o imposto da outra na guia; e
    /// duas vendas imunes por não passarem de R$ 35.000 somadas emitiam DARF de R$ 0,00.
    /// Recibo da gravada: o DARF nasce no CONTRIBUINTE da gravada e é achado pelo bem e
    /// pela competência da venda. Sem gravada: o titular do bem. Nulo sem apuração.</summary>
    private Darf? DarfDoRecorte()
    {
        if (Atual is not { } venda) return null;
        // There is one DARF per asset, found by taxpayer and asset in the exit month. Two sales in
        // one month never share a slip.
        var (ano, mes, _) = CompetenciaDaVenda();
        return _gerador.DoRecorte(M13Codigo.gcap_4600, ano, mes, PessoaDaVenda(venda.Bem), venda.Bem.Id);
    }

    /// <summary>A apuração GRAVADA deste bem — o elo era o MÊS da venda, e duas vendas no
    /// mesmo mês viravam uma só gravação; o bem entra no casamento.</summary>
    private Apuracao? GravadaDoBem()
    {
        if (Atual is null) return null;
        return GravadaDoBem(Atual.Bem);
    }

    /// <summary>Casamento de leitura do clique: o asset pode ter mudado de saída/operação (ainda não gravado) e a gravada velha não casa por <c>bem_id</c>+<c>CompetenciaMes</c> (os dois escolhidos no save); o anterior varria só o ano da saída e pulava a gravada velha do mês anterior. Agora casa por <c>bem_id</c> em 3 anos.</summary>
    private Apuracao? GravadaDoBem(Bem bem)
    {
        // The lookup needs a year-first exit date, at least four digits long. Without one there is
        // no saved calculation to match, even if rows exist for this asset.
        if (bem.DataSaida is not { Length: >= 4 } ds || !int.TryParse(ds[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var anoBase)) return null;
        // Three years are searched, the exit year first and then the one before and after, because
        // the saved calculation may predate a change to the exit date. The first gcap row with
        // this asset's id wins.
        return new[] { anoBase, anoBase - 1, anoBase + 1 }.SelectMany(y => _apuracoes.DoAno(y)).FirstOrDefault(x => x.Motor == "gcap" && x.BemId == bem.Id);
    }

    /// <summary>
    /// Once a calculation is saved, its taxpayer owns the DARF, even if the asset's owner changed
    /// later. Unsaved calculations use the asset's current owner.
    /// </summary>
    private long? PessoaDaVenda(Bem bem) => GravadaDoBem() is { } gravada ? gravada.PessoaId : bem.PessoaId;
    /// <summary>Venda, custo e imposto da GRAVADA (JSON congelado) — nulo se ilegível.</summary>
    private static (decimal venda, decimal custo, decimal imposto)? RetratoLido(string computadoJson)
    {
        try
        {
            // The saved JSON must hold "venda", "custo_declaravel" and "imposto" as numbers. A
            // missing key, wrong type or bad JSON gives null, which hides the changed-data warning
            // instead of failing.
            using var doc = System.Text.Json.JsonDocument.Parse(computadoJson);
            var v = doc.RootElement;
            return (v.GetProperty("venda").GetDecimal(), v.GetProperty("custo_declaravel").GetDecimal(), v.GetProperty("imposto").GetDecimal());
        }
        catch (Exception) { return null; }
    }

    /// <summary>O que difere entre a gravada e o cálculo de agora (a apuração por bem piora a
    /// seco: «Gravar» caía no existe-e-não-faz-nada e o relatório ficava MENTINDO).
    /// A coluna é <c>ganho_capital.computado_json</c> — não <c>bem.computado_json</c>
    /// (nº 9.9M do cenário).</summary>
    public string AvisoDaGravada
    {
        get
        {
            if (Atual is null || GravadaDoBem() is not { } g) return "";
            var (ano, mes, _) = CompetenciaDaVenda();
            // A change of month is checked before the values. A calculation saved for another
            // month cannot be re-saved, only deleted and saved again.
            if (g.CompetenciaAno != ano || g.CompetenciaMes != mes)
                return $"A apuração GRAVADA deste bem é de {g.CompetenciaMes:D2}/{g.CompetenciaAno} e a venda agora está em {mes:D2}/{ano} — a data mudou depois da gravação. Use «Apagar apuração gravada» e grave de novo.";
            // This is true only when the saved calculation has no taxpayer and the asset now has
            // an owner.
            if ((g.PessoaId ?? Atual.Bem.PessoaId) is not null && g.PessoaId is null)
                return "A apuração gravada deste bem está sem contribuinte e o bem agora tem titular — «Regravar a apuração» passa a apuração e o DARF para o dono do bem.";
            if (RetratoLido(g.ComputadoJson) is not { } retrato) return "";
            var (gv, gc, gi) = retrato;
            // The values are compared exactly. Any change to sale, cost or tax, even one cent,
            // shows the warning.
            if (gi == Atual.Imposto && gv == Atual.ValorVenda && gc == Atual.CustoDeclaravel) return "";
            return "Os dados deste bem mudaram depois da gravação. " +
                   $"Gravada: venda {gv.ToString("N2", Br)}, custo {gc.ToString("N2", Br)}, imposto {gi.ToString("N2", Br)}. " +
                   $"Agora: venda {Atual.ValorVenda.ToString("N2", Br)}, custo {Atual.CustoDeclaravel.ToString("N2", Br)}, imposto {Atual.Imposto.ToString("N2", Br)}. " +
                   "«Regravar a apuração» atualiza o retrato e o DARF não pago.";
        }
    }

    public bool TemAvisoDaGravada => AvisoDaGravada.Length > 0;

    /// <summary>Ação explícita (nunca idempotência silenciosa): recalcula a MESMA competência gravada com os dados de agora, recalcula o DARF não pago do mês e avisa o que aconteceu (bem 03). DARF pago fica intocado — regra do GeradorDeDarf.</summary>
    public string Regravar()
    {
        ExigirEscrita();
        var venda = Atual ?? throw new InvalidOperationException("Nada apurado — escolha o bem e apure.");
        var g = GravadaDoBem() ?? throw new InvalidOperationException("A venda de «" + venda.Bem.Descricao + "» ainda não tem apuração gravada — grave primeiro.");
        var (ano, mes, _) = CompetenciaDaVenda();
        // Re-saving keeps the saved month. When the exit month has moved, the user is told to
        // delete and save again, so no calculation is moved to another month silently.
        if (g.CompetenciaAno != ano || g.CompetenciaMes != mes)
            throw new InvalidOperationException($"A gravada é de {g.CompetenciaMes:D2}/{g.CompetenciaAno} e a venda agora está em {mes:D2}/{ano} — apague a gravada e grave de novo.");
        var atribuicao = "";
        // A calculation saved without a taxpayer is handed to the current owner, together with its
        // DARF. It is then reloaded, so the recompute and sync below use the new PessoaId.
        if (g.PessoaId is null && venda.Bem.PessoaId is { } donoAgora)
        {
            // A gravada legada nasceu sem contribuinte (o bem perdeu o titular na
            // migração): «Regravar» é o caminho de volta sem reabrir o cenário.
            _apuracoes.DefinirPessoa(g.Id, donoAgora);
            atribuicao = _gerador.PassarAoDono(M13Codigo.gcap_4600, ano, mes, donoAgora, venda.Bem.Id);
            g = _apuracoes.Obter(g.Id) ?? g;
            var donoNome = _conn.ExecuteScalar<string>("SELECT nome FROM pessoa WHERE id=@id", new { id = donoAgora }) ?? "o dono do bem";
            atribuicao = " A apuração estava sem contribuinte e passou a ser de " + donoNome + "." + atribuicao;
        }
        // The previous tax is read before the recompute overwrites the JSON. It goes to
        // Sincronizar and into the message; it is null when the old JSON is unreadable.
        var imposto_antes = RetratoLido(g.ComputadoJson) is { } a ? a.imposto : (decimal?)null;
        // O recálculo congela o MESMO destino (bem + valores das respostas de hoje).
        _apuracoes.Recompute(g.Id, ApuracaoGcapService.ComputadoJson(venda, RespostasDaApurada()));
        var darf = _gerador.Sincronizar(M13Codigo.gcap_4600, ano, mes, venda.Imposto, g.PessoaId, venda.Bem.Id, imposto_antes);
        return $"Apuração de «{venda.Bem.Descricao}» ({mes:D2}/{ano}) REGRAVADA: imposto de {imposto_antes?.ToString("N2", Br) ?? "—"} para " +
               $"{venda.Imposto.ToString("N2", Br)}." + atribuicao + darf;
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand RegravarCommand => _cmdRegravarCommand ??= new(() =>
        {
            try { ResultadoGravar = Regravar(); }
            catch (Exception ex) { ResultadoGravar = "Não deu para regravar: " + ex.Message; }
            OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar));
            OnPropertyChanged(nameof(AvisoDaGravada)); OnPropertyChanged(nameof(TemAvisoDaGravada));
        });
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdRegravarCommand;

    /// <summary>Ação explícita: apaga o CACHE da apuração do mês (devolve a «grave de novo» de bem 108) — NÃO é desfazer o fato: o bem continua vendido/doado no cadastro. Recusa apuração DECLARADA (o retrato que foi à Receita não some).</summary>
    public string ApagarGravada()
    {
        ExigirEscrita();
        var venda = Atual ?? throw new InvalidOperationException("Nada apurado — escolha o bem e apure antes de apagar a gravada.");
        var (ano, mes, _) = CompetenciaDaVenda();
        // Only rows of this exact month and asset are deleted. Rows of other assets in the same
        // month, and legacy rows without an asset, stay.
        var gravadas = _apuracoes.DoAno(ano).Where(x => x.Motor == "gcap" && x.CompetenciaMes == mes && x.BemId == venda.Bem.Id).ToList();
        if (gravadas.Count == 0) return $"A venda de «{venda.Bem.Descricao}» ({mes:D2}/{ano}) não tem apuração GRAVADA — nada a apagar.";
        // If any matching row is declared, nothing is deleted, not even the undeclared ones.
        if (gravadas.Any(x => x.DeclaradoJson is not null)) return $"A apuração de «{venda.Bem.Descricao}» ({mes:D2}/{ano}) está DECLARADA — o retrato que foi à Receita não se apaga por aqui. Nada foi apagado.";
        // The owner is read before the rows are deleted, so the DARF removal below can still find
        // that taxpayer's DARF.
        var donoCompetencia = gravadas[0].PessoaId;
        foreach (var g in gravadas) _apuracoes.Excluir(g.Id);
        // O DARF do mês é tratado pelo GeradorDeDarf, que devolve o que fez.
        return $"Apuração de «{venda.Bem.Descricao}» ({mes:D2}/{ano}) apagada — dá para gravar de novo com o número de agora." +
               _gerador.Apagar(M13Codigo.gcap_4600, ano, mes, donoCompetencia, venda.Bem.Id);
    }

    public CommunityToolkit.Mvvm.Input.RelayCommand ApagarGravadaCommand => _cmdApagarGravadaCommand ??= new(() =>
        {
            try { ResultadoGravar = ApagarGravada(); }
            catch (Exception ex) { ResultadoGravar = "Não foi possível apagar: " + ex.Message; }
            OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar));
        });
    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdApagarGravadaCommand;

    /// <summary>Grava ESTE bem no ganho_capital da competência da venda (ano + mês) — a competência segue a venda. **POR BEM**: uma gravada do MESMO bem bloqueia; uma do mês de OUTRO bem não impede a gravação. Uma linha do desenho ANTIGO (por mês, sem bem) no mesmo mês bloqueia.</summary>
    public Apuracao Gravar()
    {
        ExigirEscrita();
        var venda = Atual ?? throw new InvalidOperationException("Nada apurado — escolha o bem e apure.");
        var (ano, mes, _) = CompetenciaDaVenda();
        // Only gcap rows of the sale's month are considered. Gravar does not look at other months,
        // so a row of this asset under an old exit month does not block a new save.
        var doMes = _apuracoes.DoAno(ano).Where(x => x.Motor == "gcap" && x.CompetenciaMes == mes).ToList();
        if (doMes.Any(x => x.BemId == venda.Bem.Id))
            throw new InvalidOperationException($"A venda de «{venda.Bem.Descricao}» já está GRAVADA ({mes:D2}/{ano}) — nada foi duplicado.");
        // Linha legada do desenho por MÊS (sem bem) no mesmo mês faz gravar recuar —
        // gravar por bem em cima dela daria o retrato em dobro. Uma decisão humana separa.
        if (doMes.Any(x => x.BemId is null))
            throw new InvalidOperationException($"Há uma apuração de ganho de capital de {mes:D2}/{ano} gravada pelo desenho ANTIGO (por mês, " +
                "sem o bem) — gravar por bem em cima dela seria o retrato em dobro. Ela veio de uma versão anterior do BRABELIX; confira antes de seguir.");
        // A new calculation is stamped with the asset's current owner, not PessoaDaVenda, since no
        // saved calculation of this asset exists in this month.
        return _apuracoes.Criar("gcap", ano, mes, ApuracaoGcapService.ComputadoJson(venda, RespostasDaApurada()),
            declaracaoId: null, bemId: venda.Bem.Id, pessoaId: venda.Bem.PessoaId); // o DESTINO do bem
    }

    /// <summary>As respostas que o cálculo usou. A cartela manda; se as respostas
    /// divergirem do cálculo (o relator mudou a resposta depois de apurar), grava-se
    /// o que o cálculo decidiu — senão o retrato mentiria.</summary>
    private RespostasIsencaoGcap RespostasDaApurada()
    {
        var calculadaPelaCartela = Atual?.Cenario.Isencao ?? M03Isencao.nenhuma;
        // When the answers were changed after calculating, the saved answers are rebuilt from the
        // exemption the calculation actually used, so the stored answers and the stored numbers
        // match.
        return PerguntasDaIsencaoGcap.Isencao(_respostas) == calculadaPelaCartela
            ? _respostas
            : PerguntasDaIsencaoGcap.RespostasDe(calculadaPelaCartela);
    }

    /// <summary>O DARF de ganho de capital de ESTE bem, na competência da venda. **POR BEM**: uma pessoa com duas vendas no mês tem DOIS DARFs — a unicidade (ano,mes,pessoa,bem) do GeradorDeDarf os separa, e preparar de novo reconcilia o do bem em vez de criar um segundo.</summary>
    public Darf GerarDarf()
    {
        ExigirEscrita();
        var venda = Atual ?? throw new InvalidOperationException("Nada apurado — escolha o bem e apure.");
        var (ano, mes, _) = CompetenciaDaVenda();
        // Base e imposto = os do cálculo; o contribuinte é o da venda.
        return _gerador.Gerar(M13Codigo.gcap_4600, ano, mes, venda.Imposto, PessoaDaVenda(venda.Bem), venda.Imposto, 0m,
            venda.Bem.Id); // o DARF de um clique amarra no bem
    }
}
