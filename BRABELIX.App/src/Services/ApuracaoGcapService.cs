using System.Globalization;
using System.Linq;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
using Dapper;

namespace BRABELIX.App.Services;

/// <summary>
/// Onde o que o motor calcula vira conta do usuário (TD-003): percorre os fatos,
/// reúne o custo, o cenário de entrada — o mesmo para o bem e para o requerimento
/// de ações — aplica o motor e devolve o resultado já emoldurado no contrato.
///
/// A sugestão da isenção do GCAP é derivada dos fatos do cadastro (o único imóvel;
/// o valor de R$ 440 mil; o pequeno valor no mês). É sugerida, e fica a cargo do
/// usuário confirmar.
/// </summary>
public sealed record ApuracaoGcapBem(Bem Bem, decimal ValorVenda, decimal CustoDeclaravel,
                              decimal GanhoBruto, PoliticaCusto Politica, CenarioGcap Cenario,
                              ResultadoGcap Resultado, BemComponenteRepository.RegraDoFinanciado? RegraDoFinanciado = null)
{
    /// <summary>
    /// These pass through the motor's result, so the record shows only what the motor computed.
    /// </summary>
    public decimal Imposto => Resultado.Imposto;
    public bool Isento => Resultado.Isento;
    public decimal GanhoReduzido => Resultado.GanhoReduzido;
}

public sealed class ApuracaoGcapService
{
    private readonly SqliteConnection _conn;
    private readonly BemRepository _bens;
    private readonly BemComponenteRepository _componentes;

    public ApuracaoGcapService(SqliteConnection conn)
    {
        _conn = conn; _bens = new BemRepository(conn);
        _componentes = new BemComponenteRepository(conn);
    }

    private readonly GcapMotor _motor = new();

    /// <summary>O que entra no ganho de capital: o bem vendido e o bem doado a
    /// valor de mercado — cada um pelo fato do cadastro, e nenhum pelo texto
    /// livre da Descrição.</summary>
    private bool EntraNoGcap(Bem b) => b.Situacao == "vendido" ||
        (b.Situacao == "doado" && new DoacaoRepository(_conn)
            .BensDoadosAMercado().Contains(b.Id));
    // (item 07 do protocolo do Redator, família G) — o que entra no ganho de
    // capital é vender ou doar a MERCADO, e é o fato que o declara. Doar a
    // filho etc. é baixa GRATUITA — o imposto é o da doação, nunca este.

    /// <summary>Todos os que se venderam no ano do bem, para o usuário ir onde quer.</summary>
    public IReadOnlyList<Bem> VendidosNo(int ano) =>
        _bens.Listar().Where(b => EntraNoGcap(b) && b.DataSaida is not null &&
                                  b.DataSaida.StartsWith($"{ano:D4}", StringComparison.Ordinal)).ToList();

    /// <summary>Saídas do ano que NÃO entram no ganho de capital — para o aviso:
    /// um valor em «Valor saída» não diz sozinho que foi venda, e o ativo não
    /// aparecer no demonstrativo precisa ser explicado. (Doação a filho entra
    /// aqui — não é ganho de capital.)</summary>
    public IReadOnlyList<Bem> SaidasForaDoGcapNo(int ano) =>
        _bens.Listar().Where(b => !EntraNoGcap(b) && b.DataSaida is not null &&
                                  b.DataSaida.StartsWith($"{ano:D4}", StringComparison.Ordinal)).ToList();

    /// <summary>As saídas da competência (AAAA-MM) — a regra do pequeno valor é por mês.</summary>
    public IReadOnlyList<Bem> VendidosNaCompetencia(string compIso) =>
        _bens.Listar().Where(b => EntraNoGcap(b) && b.DataSaida is not null &&
                                  b.DataSaida.StartsWith(compIso, StringComparison.Ordinal)).ToList();

    /// <summary>A apuração gravada como está — fatos da apuração, não da configuração:
    /// a política do bem tem a coluna própria.</summary>
    public static string ComputadoJson(ApuracaoGcapBem a, RespostasIsencaoGcap? respostas = null) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            bemId = a.Bem.Id, descricao = a.Bem.Descricao, saida = a.Bem.DataSaida,
            valorSaida = a.ValorVenda, custoDeclaravel = a.CustoDeclaravel,
            ganho = a.GanhoBruto, ganhoReduzido = a.GanhoReduzido,
            imposto = a.Imposto, isento = a.Isento, isencao = a.Cenario.Isencao.ToString(),
            // Sem as respostas das perguntas da isenção, o demonstrativo grava null.
            respostas = respostas is null ? null : new { unicoImovel = respostas.UnicoImovel,
                pequenoValor = respostas.PequenoValor, reinvestiu = respostas.Reinvestiu },
            reinvestido = a.Cenario.ValorReinvestido,
        });

    /// <summary>A sugestão do pequeno valor: a soma das saídas da mesma natureza
    /// no mês da venda, com a do próprio bem, contra o limite deste bem. Sem a
    /// competência da saída (AAAA-MM), não há sugestão.</summary>
    public SugestaoIsencaoGcap SugestaoPequenoValor(Bem bem)
    {
        var saida = bem.DataSaida;
        // The monthly rule needs at least yyyy-MM (7 characters). A shorter or missing date gives
        // no suggestion.
        if (saida is null || saida.Length < 7) return null;
        return SugestaoPequenoValorPelaNatureza(bem, saida);
    }

    /// <summary>A sugestão da isenção de imóvel único: o imóvel vendido é o único
    /// do vendedor na data da venda, nenhum outro imóvel foi vendido nos 5 anos
    /// anteriores e o valor de venda não supera R$ 440 mil. Fica a cargo do
    /// usuário confirmar — a sugestão é dos fatos do cadastro.</summary>
    public SugestaoIsencaoGcap SugestaoUnicoImovel(Bem bem)
    {
        // At least the full yyyy-MM-dd is needed, because the date is parsed and compared by day.
        if (PerguntasDaIsencaoGcap.TipoDoBem(bem) != M03TipoBem.imovel || bem.DataSaida is not { Length: >= 10 }) return null;
        const decimal limite = 440000m;
        var saida = DateOnly.Parse(bem.DataSaida[..10], CultureInfo.InvariantCulture);
        // For example, a sale on 2024-03-15 gives a window start of 2019-03-15.
        var cincoAnos = saida.AddYears(-5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var outros = _bens.Listar().Where(b => b.Id != bem.Id && b.GrupoDirpf == "imovel" && b.PessoaId == bem.PessoaId).ToList();
        // Ordinal comparison works because the dates are ISO yyyy-MM-dd text. Another property
        // counts when it was acquired on or before the sale day and had not left by that day,
        // because its exit must be strictly later.
        var porTransicao = outros.Where(b => string.CompareOrdinal(b.DataAquisicao, bem.DataSaida[..10]) <= 0 &&
            (b.DataSaida is null || string.CompareOrdinal(b.DataSaida, bem.DataSaida[..10]) > 0)).ToList();
        // Only "vendido" sales inside the closed range from five years before the sale up to the
        // sale day count. Donations do not block the suggestion.
        var vendidos = outros.Where(b => b.DataSaida is { Length: >= 10 } && b.Situacao == "vendido" &&
            string.CompareOrdinal(b.DataSaida, cincoAnos) >= 0 && string.CompareOrdinal(b.DataSaida, bem.DataSaida[..10]) <= 0).ToList();
        // A missing sale value is treated as 0, so it always falls within the R$ 440 mil check.
        var valor = bem.ValorSaida ?? 0m;
        var aplica = porTransicao.Count == 0 && vendidos.Count == 0 && valor <= limite;
        var marcas = new List<string>
        {
            porTransicao.Count == 0 ? "você não tem outro imóvel na data da venda"
                : "você tem outro imóvel na data da venda (" + string.Join(", ", porTransicao.Select(b => "«" + b.Descricao + "»")) + ")",
            vendidos.Count == 0 ? "não vendeu outro imóvel nos 5 anos anteriores"
                : "vendeu outro imóvel nos 5 anos anteriores (" + string.Join(", ", vendidos.Select(b => "«" + b.Descricao + "» em " + DataDoDominio.ParaTela(b.DataSaida))) + ")",
            $"a venda foi de {F(valor)}, {(valor <= limite ? "até" : "acima de")} R$ 440 mil",
        };
        return new SugestaoIsencaoGcap(aplica, "Sugestão do BRABELIX — confirme: «" +
            (aplica ? "sim" : "não") + "». Pelos Bens, " + string.Join("; ", marcas) + ".");
    }

    private static string F(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    public const decimal LimiteDasAcoesDeBalcao = 20000m;

    /// <summary>O código da Tabela da Receita do bem e a classificação do cadastro
    /// por código; sem as tabelas no banco, nenhum dos dois.</summary>
    private (string Codigo, string Vocabulario) CodigoDoBem(long bemId)
    {
        try
        {
            // The LEFT JOIN keeps the code when the bem has no bem_por_codigo row, leaving the
            // classification null. A missing bem yields the default tuple of nulls.
            return _conn.QuerySingleOrDefault<(string, string)>(
                "SELECT b.grupo_codigo, i.classificacao FROM bem b LEFT JOIN bem_por_codigo i ON i.id = b.por_codigo_id WHERE b.id=@bemId",
                new { bemId });
        }
        catch (SqliteException)
        {
            // Without the tables, both values are null. NaturezaDoBem then falls back to the
            // cadastro group, and EhAcaoDeBalcao is false, so the R$ 35 mil limit applies.
            return (null, null);
        }
    }

    /// <summary>A natureza do bem para a regra do pequeno valor — o CÓDIGO da
    /// Tabela da Receita manda (choice §247: a regra de pessoa física é por
    /// natureza do bem); os códigos do grupo 01 são todos imóvel. Bem sem
    /// código opera pelo grupo do cadastro.</summary>
    public (string Chave, string Texto) NaturezaDoBem(Bem bem)
    {
        var codigo = CodigoDoBem(bem.Id).Codigo;
        // Codes are five characters, such as "03.01". Any code outside group 01 is its own
        // natureza, so only bens with the very same code are summed together.
        if (codigo is { Length: 5 } c && !c.StartsWith("01.", StringComparison.Ordinal))
            return (c, "código " + c + " da Tabela da Receita");
        // Every group 01 code collapses to the key "01", so urban property and bare land sold in
        // the same month are summed as one natureza.
        if (codigo is { Length: 5 })
            return ("01", "imóvel (grupo 01: «imóvel urbano e terra nua» são da mesma natureza, IN SRF 599/2005, art. 1º, § 2º)");
        // An uncoded "imovel" also maps to "01", so it sums with coded group 01 property. Other
        // uncoded bens get a "grupo:" key, which never equals a five-character code.
        return (bem.GrupoDirpf is "imovel" ? "01" : "grupo:" + bem.GrupoDirpf,
                "grupo «" + bem.GrupoDirpf switch { "imovel" => "imóvel", "movel" => "móvel",
                "participacao" => "participação societária", null => "sem grupo", var g => g } + "» do cadastro");
    }

    /// <summary>Ação do mercado de balcão no pequeno valor (choice §252): o código
    /// 03.01 com a marca «balcao» — a classificação do bem_por_codigo no cadastro.</summary>
    public bool EhAcaoDeBalcao(Bem bem)
    {
        var (codigo, vocabulario) = CodigoDoBem(bem.Id);
        // Both conditions are required. A 03.01 code without the "balcao" classification gets the
        // R$ 35 mil limit.
        return codigo == "03.01" && vocabulario == MarcaDeBalcao;
    }

    /// <summary>A marca do mercado de balcão na classificação do cadastro.</summary>
    public const string MarcaDeBalcao = "balcao";

    /// <summary>O limite do pequeno valor para ESTE bem — R$ 20 mil para ação
    /// de balcão (choice §252), R$ 35 mil para os demais bens da mesma natureza.</summary>
    public decimal LimitePequenoValorDo(Bem bem) => EhAcaoDeBalcao(bem) ? LimiteDasAcoesDeBalcao : PerguntasDaIsencaoGcap.LimitePequenoValorNoMes;

    /// <summary>A pergunta do pequeno valor com o limite DESTE bem.</summary>
    public string PerguntaPequenoValorDo(Bem bem) => EhAcaoDeBalcao(bem)
        ? "As vendas de ações negociadas no mercado de balcão no mês somam até R$ 20 mil?"
        : "As vendas de bens da mesma natureza no mês somam até R$ 35 mil?";

    /// <summary>A sugestão do pequeno valor pela natureza do bem: as saídas que
    /// entram no ganho de capital na mesma competência (mês) e com a mesma
    /// natureza somam-se, com a do próprio bem, e a soma é posta contra o
    /// limite deste bem.</summary>
    private SugestaoIsencaoGcap SugestaoPequenoValorPelaNatureza(Bem bem, string saida)
    {
        var (chave, texto) = NaturezaDoBem(bem);
        // The competência is the yyyy-MM prefix. It is matched by StartsWith against the other
        // sales' dates.
        var competencia = saida[..7];
        var mesmaNatureza = VendidosNaCompetencia(competencia)
            .Where(b => NaturezaDoBem(b).Chave == chave).ToList();
        // The bem itself is added when the month's list lacks it, for example when it does not
        // enter the ganho de capital. When it is already listed, adding it again would count its
        // value twice.
        if (mesmaNatureza.All(b => b.Id != bem.Id)) mesmaNatureza.Add(bem);
        var soma = mesmaNatureza.Sum(b => b.ValorSaida ?? 0m);
        var limite = LimitePequenoValorDo(bem); // ação de balcão, choice §252
        var aplica = soma <= limite;
        // The label is picked by comparing against the balcão limit. This matches only because
        // LimitePequenoValorDo returns exactly 20000 for balcão shares.
        var cifra = limite == LimiteDasAcoesDeBalcao ? "R$ 20 mil (ações negociadas no mercado de balcão)" : "R$ 35 mil";
        return new SugestaoIsencaoGcap(aplica,
            $"Sugestão do BRABELIX — confirme: «{(aplica ? "sim" : "não")}». As saídas da mesma natureza ({texto}) " +
            $"em {saida[5..7]}/{saida[..4]} somam {F(soma)} ({Plural.De(mesmaNatureza.Count, "venda", "vendas")} nos Bens), " +
            $"{(aplica ? "até" : "acima de")} {cifra}. A mesma natureza é a dos bens com as " +
            "mesmas características (IN SRF 599/2005, art. 1º, § 2º).");
    }

    /// <summary>A apuração do ganho de um bem vendido, a partir dos fatos do
    /// cadastro — o custo declarável, a venda e a isenção escolhida.</summary>
    public ApuracaoGcapBem? Apurar(long bemId, M03Isencao isencao = M03Isencao.nenhuma,
                                   decimal? valorReinvestido = null)
    {
        var b = _bens.Obter(bemId);
        // No apuração is made for bens outside the ganho de capital or without a sale value or
        // date, so the caller must handle null.
        if (b is null || !EntraNoGcap(b) || b.ValorSaida is null || b.DataSaida is null) return null;
        // Como apurou o grupo — política fixada (Art. 29, LC 224/2025) ou a
        // mais antiga disponível (Art. 31, Lei 14.754/2022); choice §57/§460.
        var politica = PoliticaCustoX.Parse(_conn.QuerySingleOrDefault<string>(
            "SELECT politica_custo FROM bem WHERE id=@id", new { id = bemId }));
        // The cost depends on the sale date and the política read above, so the same bem can yield
        // a different cost under another política.
        var (custo, regra) = _componentes.CustoNoGanhoDeCapital(bemId, b.DataSaida, politica);
        var valorVenda = b.ValorSaida.Value;
        // For example, a sale of 500.000,00 against a cost of 320.000,00 gives 180.000,00. A
        // negative result passes to the motor as is.
        var ganho = valorVenda - custo;
        var cenario = new CenarioGcap(
            PerguntasDaIsencaoGcap.TipoDoBem(b), DateOnly.Parse(b.DataAquisicao), ganho,
            isencao, M03Pagamento.a_vista, M03Origem.compra,
            DateOnly.Parse(b.DataSaida),
            $"gcap-bem-{bemId}",
            valorVenda,
            isencao == M03Isencao.reinvest_180d ? valorReinvestido : null);
        return new ApuracaoGcapBem(b, valorVenda, custo, ganho, politica,
                          cenario, _motor.Apurar(cenario), regra);
    }
}

/// <summary>As respostas do usuário às perguntas da isenção do GCAP; null é
/// pergunta ainda não respondida.</summary>
public sealed record RespostasIsencaoGcap(bool? UnicoImovel = null, bool? PequenoValor = null, bool? Reinvestiu = null)
{
    /// <summary>
    /// This single shared instance has every answer null. Being a record with init-only properties,
    /// it cannot be changed after creation.
    /// </summary>
    public static readonly RespostasIsencaoGcap NaoRespondidas = new();
}
