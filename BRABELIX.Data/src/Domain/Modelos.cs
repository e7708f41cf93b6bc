namespace BRABELIX.Data.Domain;

/// <summary>O para quê da meta — o que o BRABELIX sabe de cada objetivo.</summary>
public static class ObjetivoDaMeta
{
    /// <summary>
    /// Stored keys compared by exact string match in the switches below, so they must stay
    /// lowercase and unchanged.
    /// </summary>
    public const string Reserva = "reserva";
    public const string Imovel = "imovel";
    public const string Veiculo = "veiculo";
    public const string Viagem = "viagem";
    public const string Educacao = "educacao";
    public const string Aposentadoria = "aposentadoria";
    public const string Outro = "outro";

    /// <summary>
    /// Rotulo falls back to the raw key for values not listed here.
    /// </summary>
    public static readonly IReadOnlyList<string> Todos =
        [Reserva, Imovel, Veiculo, Viagem, Educacao, Aposentadoria, Outro];

    /// <summary>O rótulo que o usuário lê no quadro.</summary>
    public static string Rotulo(string objetivo) => objetivo switch
    {
        Reserva => "Reserva de emergência",
        Imovel => "Imóvel",
        Veiculo => "Veículo",
        Viagem => "Viagem",
        Educacao => "Educação",
        Aposentadoria => "Aposentadoria",
        Outro => "Outro",
        _ => objetivo,
    };
}

/// <summary>
/// O tipo da meta (M051): a etiqueta reserva uma fatia do patrimônio; a medida só acompanha.
/// </summary>
public static class TipoDaMeta
{
    public const string Etiqueta = "etiqueta";
    public const string Medida = "medida";

    public static readonly IReadOnlyList<string> Todos = [Etiqueta, Medida];
}

/// <summary>Como uma aplicação se aloca numa meta: por percentual da aplicação ou por valor.</summary>
public static class ModoAlocar
{
    public const string Percentual = "percentual";
    public const string Valor = "valor";
}

/// <summary>
/// O índice que corrige o valor alvo da meta.
/// </summary>
public static class IndiceDeCorrecao
{
    /// <summary>
    /// These strings are the stored keys. Rotulo maps them to labels, and a null or unknown key
    /// reads as undecided.
    /// </summary>
    public const string Ipca = "ipca";
    public const string InccM = "incc_m";
    public const string InccDi = "incc_di";
    public const string Incc10 = "incc_10";
    /// <summary>A inflação do bolso do usuário: pesos dele · preços oficiais.</summary>
    public const string Pessoal = "pessoal";
    /// <summary>O alvo fica em reais nominais — não se corrige.</summary>
    public const string Nenhum = "nenhum";

    public static readonly IReadOnlyList<string> Todos =
        [Ipca, InccM, InccDi, Incc10, Pessoal, Nenhum];

    /// <summary>Os índices que o BRABELIX sabe baixar.</summary>
    public static readonly IReadOnlyList<string> Coletaveis = [Ipca, InccM, InccDi, Incc10];

    /// <summary>É um dos três INCC.</summary>
    public static bool EhIncc(string? indice) => indice is InccM or InccDi or Incc10;

    /// <summary>O rótulo que o usuário lê no quadro.</summary>
    public static string Rotulo(string? indice) => indice switch
    {
        Ipca => "IPCA (inflação de consumo)",
        InccM => "INCC-M (construção — o de mercado, o mais usado em contrato)",
        InccDi => "INCC-DI (construção — disponibilidade interna)",
        Incc10 => "INCC-10 (construção — prévia, do dia 11 ao 10)",
        Pessoal => "sua inflação pessoal (seus pesos × os preços oficiais)",
        Nenhum => "sem correção — o alvo é nominal",
        _ => "ainda não decidido",
    };
}

/// <summary>
/// De onde o BRABELIX busca cada série — os códigos vêm do Vocabulário (SeriesDoRobo).
/// </summary>
public static class FonteDaSerie
{
    /// <summary>A tabela do IPCA por grupo no SIDRA do IBGE.</summary>
    public const int SidraIpcaPorGrupo = 7060;
    /// <summary>A variável do SIDRA da variação mensal (%).</summary>
    public const int SidraVariacaoMensal = 63;
    /// <summary>A variável do SIDRA do peso mensal (%).</summary>
    public const int SidraPesoMensal = 66;
    /// <summary>A classificação do SIDRA dos grupos e itens.</summary>
    public const int SidraClassificacaoGrupo = 315;
    /// <summary>O código SGS do Banco Central da série do robô — null quando o índice não vem do SGS.</summary>
    public static int? CodigoSgs(string indice) => BRABELIX.Vocabulario.SeriesDoRobo.CodigoSgs(indice);

    /// <summary>
    /// Por que o robô NÃO busca este índice — null quando ele busca. O INCC-10 não está no SGS
    /// e a fonte dele é a FGV/IBRE.
    /// </summary>
    public static string? PorQueNaoTemCodigo(string indice) =>
        indice == IndiceDeCorrecao.Incc10
            ? "o INCC-10 não é publicado no SGS do Banco Central (varredura de 330 códigos em 12/08/2026) e o BRABELIX não o busca (a fonte é a FGV/IBRE) — informe a variação de cada mês em Planejamento › Metas, no quadro «INCC-10 informado por você»"
            : null;

    /// <summary>O código SIDRA do grupo do IPCA — null quando não há.</summary>
    public static int? CodigoSidra(string grupo) => BRABELIX.Vocabulario.SeriesDoRobo.CodigoSidra(grupo);
}

/// <summary>
/// Os grupos do IPCA para o usuário.
/// </summary>
public static class GrupoDoIpca
{
    /// <summary>Os nove grupos de bens e serviços da cesta.</summary>
    public const string Alimentacao = "alimentacao_e_bebidas";
    public const string Habitacao = "habitacao";
    public const string ArtigosDeResidencia = "artigos_de_residencia";
    public const string Vestuario = "vestuario";
    public const string Transportes = "transportes";
    public const string Saude = "saude_e_cuidados_pessoais";
    public const string DespesasPessoais = "despesas_pessoais";
    public const string Educacao = "educacao";
    public const string Comunicacao = "comunicacao";
    /// <summary>O que fica fora da cesta do IPCA.</summary>
    public const string ForaDaCesta = "fora_da_cesta";

    public static readonly IReadOnlyList<string> Todos =
    [
        Alimentacao, Habitacao, ArtigosDeResidencia, Vestuario, Transportes,
        Saude, DespesasPessoais, Educacao, Comunicacao,
    ];

    /// <summary>O rótulo do grupo.</summary>
    public static string Rotulo(string grupo) => grupo switch
    {
        Alimentacao => "Alimentação e bebidas",
        Habitacao => "Habitação",
        ArtigosDeResidencia => "Artigos de residência",
        Vestuario => "Vestuário",
        Transportes => "Transportes",
        Saude => "Saúde e cuidados pessoais",
        DespesasPessoais => "Despesas pessoais",
        Educacao => "Educação",
        Comunicacao => "Comunicação",
        ForaDaCesta => "fora da cesta do IPCA",
        _ => grupo,
    };
}

/// <summary>
/// Sugere o que preencher no passo "O que é" pelo OBJETIVO escolhido — o usuário confirma ou muda.
/// </summary>
public static class SugestaoDoObjetivo
{
    /// <summary>null quando o BRABELIX não arrisca palpite.</summary>
    public static string? Horizonte(string objetivo, string? dataAlvoIso, string? hojeIso) => objetivo switch
    {
        ObjetivoDaMeta.Reserva => HorizonteDaMeta.Curto,
        ObjetivoDaMeta.Aposentadoria => HorizonteDaMeta.Longo,
        ObjetivoDaMeta.Imovel => Entre(HorizonteDaMeta.Medio, HorizonteDaMeta.Longo, dataAlvoIso, hojeIso),
        ObjetivoDaMeta.Veiculo or ObjetivoDaMeta.Viagem or ObjetivoDaMeta.Educacao =>
            Entre(HorizonteDaMeta.Curto, HorizonteDaMeta.Medio, dataAlvoIso, hojeIso),
        _ => null,
    };

    /// <summary>
    /// Only Outro gets no index. Imovel gets INCC-M, and every other value gets IPCA, including
    /// unknown strings.
    /// </summary>
    public static string? Indice(string objetivo) =>
        objetivo is ObjetivoDaMeta.Outro
            ? null
            : objetivo is ObjetivoDaMeta.Imovel ? IndiceDeCorrecao.InccM : IndiceDeCorrecao.Ipca;

    /// <summary>
    /// menor must not come after maior in the curto &lt; medio &lt; longo order. Otherwise Clamp
    /// throws.
    /// </summary>
    private static string Entre(string menor, string maior, string? dataAlvoIso, string? hojeIso)
    {
        // escolhido pelo PRAZO da meta dentro da faixa do objetivo; sem prazo, o menor da faixa
        // na ordem curto < medio < longo
        static int Ordem(string h) => h == HorizonteDaMeta.Curto ? 0 : h == HorizonteDaMeta.Medio ? 1 : 2;
        var porPrazo = HorizonteDaMeta.SugerirPorPrazo(dataAlvoIso, hojeIso);
        // With no date, or when SugerirPorPrazo gives null, the lowest horizon of the range is
        // chosen.
        if (porPrazo is null) return menor;
        // Clamps the deadline-based order into the goal's range. For Imovel (medio..longo), a
        // short deadline gives 0, which becomes 1 (medio); for Veiculo (curto..medio), a long
        // deadline gives 2, which becomes 1 (medio).
        var faixa = Math.Clamp(Ordem(porPrazo), Ordem(menor), Ordem(maior));
        // Maps the order back to a horizon key. Ordem treats any key other than curto or medio as
        // 2, so a range can only end on the three known horizons.
        return faixa == 1 ? HorizonteDaMeta.Medio : faixa == 0 ? HorizonteDaMeta.Curto : HorizonteDaMeta.Longo;
    }

    /// <summary>A consequência dita — o horizonte sugerido e o índice que corrige a meta.</summary>
    public static string Consequencia(string objetivo, string? dataAlvoIso, string? hojeIso)
    {
        // Horizonte returns null for Outro and for any value not in the switch.
        var h = Horizonte(objetivo, dataAlvoIso, hojeIso);
        var i = Indice(objetivo);
        // An unknown objetivo still gets IPCA from Indice, but Horizonte returns null for it.
        // Either null gives the generic message, so no half suggestion is shown.
        return h is null || i is null
            ? "Sem tipo definido o BRABELIX não sugere horizonte nem índice — escolha os dois."
            : HorizonteDaMeta.Consequencia(h) + " · corrigida por " + IndiceDeCorrecao.Rotulo(i);
    }
}

/// <summary>
/// Uma série de opção: código, ativo-objeto, tipo (call ou put), strike e vencimento.
/// </summary>
public sealed record OpcaoSerie(long Id, string Codigo, string Objeto, string Tipo,
    decimal? Strike, string Vencimento, string CriadoEm, string? VencimentoSugerido = null)
{
    /// <summary>
    /// Tipo is stored as given by Nova, without trimming or case folding.
    /// </summary>
    public const string Call = "call";
    public const string Put = "put";

    /// <summary>
    /// Only the exact "call" counts as a call. Any other Tipo, including wrong case, reads as a put
    /// in Natureza.
    /// </summary>
    public bool EhCall => Tipo == Call;
    /// <summary>A frase que o usuário lê — "opção de compra de X" / "opção de venda de X".</summary>
    public string Natureza => (EhCall ? "opção de compra" : "opção de venda") + " de " + Objeto;

    /// <summary>Uma série para o cadastro — código e objeto aparado e maiúsculo.</summary>
    public static OpcaoSerie Nova(string codigo, string objeto, string tipo, decimal? strike,
        string vencimento, string? sugerido = null) =>
        new(0, codigo.Trim().ToUpperInvariant(), objeto.Trim().ToUpperInvariant(), tipo, strike, vencimento, "", sugerido);
}

/// <summary>
/// Um movimento de opção — compra, venda ou exercício. Custos são as taxas da operação; o IRRF
/// trafega separado. ContaId: a conta onde o prêmio mexeu, quando há.
/// </summary>
public sealed record OpcaoOperacao(long Id, long SerieId, long? ContaId, string Tipo, string Data,
    decimal Quantidade, decimal Premio, decimal Custos, decimal Irrf, long? OrigemId, long? OperacaoAcaoId,
    decimal AjustePremio, string CriadoEm)
{
    public const string Compra = "compra";
    public const string Venda = "venda";
    public const string Exercicio = "exercicio";

    /// <summary>
    /// A new operation always starts with Id 0, AjustePremio zero and an empty CriadoEm. Unlike
    /// OpcaoSerie.Nova, nothing here is trimmed or upper-cased, so tipo must already match Compra,
    /// Venda or Exercicio.
    /// </summary>
    public static OpcaoOperacao Nova(long serieId, string tipo, string data, decimal quantidade,
        decimal premio, decimal custos = 0m, long? contaId = null, long? origemId = null, decimal irrf = 0m,
        long? operacaoAcaoId = null) =>
        new(0, serieId, contaId, tipo, data, quantidade, premio, custos, irrf, origemId, operacaoAcaoId, 0m, "");
}
