using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Services;

/// <summary>
/// Como estava o patrimônio em um corte do histórico: o que se somou, o que não se pôde
/// somar, e com o quê.
/// </summary>
/// <param name="Parcelas">
/// Uma por natureza de patrimônio, na ordem em que aparecem no quadro. Os passivos entram
/// com o próprio valor e são somados como tais no total.
/// </param>
public sealed record Patrimonio(IReadOnlyList<ParcelaPatrimonio> Parcelas)
{
    /// <summary>Natureza dos investimentos no exterior.</summary>
    public const string NaturezaDoExterior = "Investimentos no exterior";

    /// <summary>Natureza dos créditos a receber.</summary>
    public const string NaturezaDosCreditos = "Créditos a receber";

    /// <summary>Parcela separada das pessoas jurídicas, fora do total.</summary>
    public ParcelaPatrimonio PjSeparada { get; set; }

    /// <summary>O que cada pessoa jurídica pesou no total, por identificador.</summary>
    public IReadOnlyDictionary<long, PjDaPessoa> PjPorPessoa { get; set; } = new Dictionary<long, PjDaPessoa>();

    /// <summary>Investimentos quebrados por classe.</summary>
    public IReadOnlyList<InvestimentoPorClasse> InvestimentosPorClasse { get; set; } = Array.Empty<InvestimentoPorClasse>();

    /// <summary>
    /// These labels name the classes used in InvestimentosPorClasse.
    /// </summary>
    public const string ClasseRendaFixa = "Renda fixa";
    public const string ClassePrevidencia = "Previdência";
    public const string ClasseFundos = "Fundos";
    public const string ClasseOutrasAplicacoes = "Outras aplicações";
    public const string ClasseAcoes = "Ações no Brasil";
    public const string ClasseFii = "FIIs";
    public const string ClasseEtf = "ETFs";
    public const string ClasseBdr = "BDRs";
    public const string ClasseOutrosNaBolsa = "Outros na bolsa";
    public const string ClasseExterior = "Exterior";
    public const string ClasseCripto = "Cripto";
    public const string ClasseEmprestimoNoExterior = "Empréstimos no exterior";

    /// <summary>A soma de todas as parcelas, ativos e passivos.</summary>
    public decimal Total => Parcelas.Sum(p => p.Valor);

    /// <summary>Quantos itens ficaram sem valor conhecido.</summary>
    public int SemValor => Parcelas.Sum(p => p.SemValor);

    public int DataImpossivel => Parcelas.Sum(p => p.DataImpossivel);

    public int Itens => Parcelas.Sum(p => p.Itens);

    /// <summary>Há ao menos um item sem valor conhecido.</summary>
    public bool Parcial => SemValor > 0;

    /// <summary>
    /// Os ativos positivos, sem passivos: a base dos pesos da carteira.
    /// </summary>
    public decimal AtivosQueSomam => Parcelas.Where(p => !p.EhPassivo && p.Valor > 0).Sum(p => p.Valor);

    /// <summary>
    /// Keeps the quadro order and lists the natureza of each parcel that holds at least one item
    /// without value.
    /// </summary>
    public IReadOnlyList<string> NaturezasIncompletas =>
        Parcelas.Where(p => p.SemValor > 0).Select(p => p.Natureza).ToList();

    /// <summary>
    /// O texto que diz o que o total deixou por somar, com a causa típica de cada natureza.
    /// </summary>
    public string DescricaoDoBuraco
    {
        get
        {
            // Returns an empty string, never a sentence, when every item has a known value.
            if (SemValor == 0) return "";
            // Causes follow the order of Parcelas, which is the order of the quadro.
            var causas = Parcelas.Where(p => p.SemValor > 0)
                .Select(p => $"{p.SemValor} em {p.Natureza} ({CausaTipicaDoBuraco(p.Natureza)})");
            // Uses the singular for one item. For example, three gaps give "3 itens sem valor
            // conhecido: 2 em Contas (...); 1 em Bens (...)".
            return (SemValor == 1 ? "1 item sem valor conhecido: " : $"{SemValor} itens sem valor conhecido: ")
                 + string.Join("; ", causas);
        }
    }

    /// <summary>
    /// This matches the exact natureza text, so renaming a natureza here or where parcels are built
    /// drops it to the generic cause. ClasseCripto also serves as a natureza key here, so its text
    /// is tied to both uses.
    /// </summary>
    public static string CausaTipicaDoBuraco(string natureza) => natureza switch
    {
        "Dívidas (financiamentos)" => "contrato sem taxa legível: informe a taxa do financiamento na tela do bem",
        ClasseCripto => "sem cotação do dia: atualize as cotações",
        "Renda variável" => "ativo sem cotação no mês, ou com vendas maiores que as compras registradas (falta a posição inicial): atualize as cotações ou confira em Investimentos › Carteira",
        "Bens" => "bem sem custo informado: lance a aquisição no extrato do bem",
        "Aplicações (fundos, renda fixa, previdência)" => "aplicação sem saldo informado: lance o saldo ou o rendimento",
        "Contas" => "conta sem saldo conhecido na data: lance o saldo informado",
        NaturezaDoExterior => "ativo sem cotação ou sem PTAX de venda na data, ou com vendas maiores que as compras registradas: atualize as cotações ou confira em Investimentos › Carteira consolidada",
        _ => "valor não conhecido na data",
    };

    /// <summary>Os ativos do quadro.</summary>
    public decimal Ativos => Parcelas.Where(p => !p.EhPassivo).Sum(p => p.Valor);

    /// <summary>Os passivos do quadro.</summary>
    public decimal Passivos => Parcelas.Where(p => p.EhPassivo).Sum(p => p.Valor);

    /// <summary>
    /// O total líquido: os passivos entram com o próprio valor e são somados como tais.
    /// </summary>
    public decimal Liquido => Total;

    /// <summary>
    /// Nenhuma parcela tem item na data.
    /// </summary>
    public bool Ausente => Parcelas.All(p => p.Itens == 0);

    /// <summary>
    /// O que aconteceu desde <paramref name="anterior"/>, e se a composição é a mesma.
    /// </summary>
    public DirecaoDoPatrimonio Desde(Patrimonio anterior) =>
        new(Liquido - anterior.Liquido, MesmaComposicao(anterior));

    /// <summary>
    /// Os dois quadros têm as mesmas naturezas, na mesma ordem, com os mesmos itens sem valor;
    /// só então a diferença entre os totais é comparável.
    /// </summary>
    public bool MesmaComposicao(Patrimonio outro)
    {
        // Zip stops at the shorter list, so without this count check a snapshot with extra parcels
        // at the end would pass as having the same composition.
        if (Parcelas.Count != outro.Parcelas.Count) return false;
        // Item counts matter only where a parcel has items without value. There, a different count
        // means the gap covers a different set of items. Fully valued parcels may gain or lose
        // items and the totals stay comparable.
        return Parcelas.Zip(outro.Parcelas).All(par =>
            par.First.Natureza == par.Second.Natureza
            && par.First.SemValor == par.Second.SemValor
            && (par.First.SemValor == 0 || par.First.Itens == par.Second.Itens));
    }

    /// <summary>
    /// O que aconteceu com a dívida desde <paramref name="anterior"/>, e se o número de dívidas
    /// sem valor é o mesmo.
    /// </summary>
    public DirecaoDoPatrimonio DividaDesde(Patrimonio anterior) =>
        new(Passivos - anterior.Passivos, BuracoDaDivida == anterior.BuracoDaDivida);

    /// <summary>
    /// Quantas dívidas não se pôde avaliar neste quadro.
    /// </summary>
    public int BuracoDaDivida => Parcelas.Where(p => p.EhPassivo).Sum(p => p.SemValor);
}
