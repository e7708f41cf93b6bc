namespace BRABELIX.App.Services;

/// <summary>
/// O que a instituição manifestou no fim da conexão, traduzido para o leigo ficar sabendo por que um produto não veio — sem código de erro na mão dele. Extraído da tela para o teste alcançar; agrupa por produto (os avisos vêm todos numerados: ACCT_001, ACCT_003…) e troca o código pelo nome na língua do app. EXPIRED não entra — a tela de Conexão já mostra o vencimento.
/// </summary>
public static class AvisosDaInstituicao
{
    /// <summary>
    /// O aviso concreto que dá a mão: voltar para atualizar — o limite zera no dia 1 do mês seguinte. <paramref name="hoje"/> é o agora da máquina, só para o texto não prometer a data errada conduzindo o leitor a erro.
    /// </summary>
    public static DateTime VoltaDoLimite(DateTime hoje) => new DateTime(hoje.Year, hoje.Month, 1).AddMonths(1);

    /// <summary>
    /// O nome do produto pelo prefixo do código (<c>ACCT_001</c> → <c>contas</c>; prefixo fora da lista → dados).
    /// </summary>
    private static string ProdutoDe(string codigo) => Produto.TryGetValue(codigo.Split('_')[0], out string? nome) ? nome : "dados";

    /// <summary>
    /// All classifiers upper-case with the invariant culture, so codes match regardless of the case
    /// the institution sends.
    /// </summary>
    public static bool EhPendenteDeAutorizacao(string codigo) => codigo.ToUpperInvariant() is "ACCT_002" or "CC_002" or "LOAN_002" or "INV_002";

    private static bool EhPermissaoAusente(string codigo) => codigo.ToUpperInvariant() is "ACCT_001" or "ACCT_005" or "LOAN_001" or "CC_001" or "ID_001" or "CC_005" or "CC_006" or "ID_002" or "TXN_001" or "TXN_004" or "INV_001";

    private static bool EhIndisponivel(string codigo) => codigo.ToUpperInvariant() is "ACCT_003" or "ACCT_004" or "LOAN_003" or "LOAN_004" or "CC_003" or "CC_004" or "ID_004" or "INV_003" or "INV_005";

    /// <summary>
    /// A instituição não renovou agora e entregou a leitura anterior — vale, mas já tem uns dias.
    /// </summary>
    private static bool EhDadoAnterior(string codigo) => codigo.ToUpperInvariant() is "LOAN_005" or "LOAN_006";

    private static bool EhInformativo(string codigo) => codigo.ToUpperInvariant() is "CC_007" or "ACCT_006";

    /// <summary>
    /// A atualização anterior respondeu, mas entregou menos do que a instituição mandou — o que chega pode estar faltando. O aviso vem inteiro no estado do motor: <c>TYPE_INCOMPLETO</c>.
    /// </summary>
    public static bool EhIncompleto(string codigo) => codigo.EndsWith("_INCOMPLETO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kept separate because TemLimiteDoMes is public and must agree exactly with the limit branch
    /// inside Resumo.
    /// </summary>
    private static bool EhLimiteDoMes(string codigo) => codigo.ToUpperInvariant() is "TXN_003" or "TXN_006" or "INV_004" or "ID_003";

    /// <summary>
    /// Havendo aviso de limite do mês no fim da conexão — o freio jamais marca a credencial como iniciada, e sem
    /// emenda o comando voltaria a tentar na falha seguinte: a vitrine ensinaria o leigo a apagar para zerar.
    /// Sem codigo algum: falso.
    /// </summary>
    public static bool TemLimiteDoMes(IReadOnlyList<string>? codigos)
        => codigos is not null && codigos.Any(c => !string.IsNullOrWhiteSpace(c) && EhLimiteDoMes(c));

    private static bool EhExtratoPulado(string codigo) => codigo.ToUpperInvariant() is "TXN_002" or "TXN_005";

    /// <summary>
    /// A síntese por produto: <c>null</c> quando não há nada a dizer. <paramref name="pendentesDeAutorizacao"/> conta os produtos pedidos e nunca autorizados — sem detalhe a instituição manda o aviso <c>ACCT_002</c> sem dizer de qual: nesse caso conta pelo número.
    /// </summary>
    public static string? Resumo(IReadOnlyList<string>? codigos, int? pendentesDeAutorizacao, IReadOnlyDictionary<string, int>? indisponiveisPorTipo = null)
    {
        // Blank and whitespace codes are dropped first, so none of them reaches ProdutoDe or the
        // unexplained-code lists below.
        List<string> limpos = (codigos ?? []).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        List<string> partes = new();

        // Counts per resource type are listed highest first, ties broken by ordinal key, so the
        // sentence is stable across calls, e.g. LOAN 3, ACCOUNT 3, FUND 1 gives contas (3),
        // empréstimos (3), fundos de investimento (1).
        if (indisponiveisPorTipo is { Count: > 0 } tipos)
        {
            partes.Add("a instituição não entrega por este canal: " + string.Join(", ", tipos.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal).Select(x => $"{NomeDoRecurso(x.Key)} ({x.Value})")) + " — é a instituição que não compartilha esses dados pelo Open Finance, não é falta do BRABELIX; lance-os à mão se quiser vê-los aqui");
        }

        List<string> pendentes = limpos.Where(EhPendenteDeAutorizacao).Select(ProdutoDe).Distinct().ToList();
        // The count passed in takes precedence in the text; product names from codes are shown
        // only when no positive count was given.
        if ((pendentesDeAutorizacao is > 0) || pendentes.Count > 0)
        {
            partes.Add("aguardando a autorização na instituição" + (pendentesDeAutorizacao is > 0 ? $" ({pendentesDeAutorizacao} item(ns))" : pendentes.Count > 0 ? " (" + string.Join(", ", pendentes) + ")" : "") + ": conta de EMPRESA que exige mais de um aprovador na instituição não é suportada pelo BRABELIX (premissa do produto): desconecte esta conexão e conecte uma conta com um representante só");
        }

        List<string> semPermissao = limpos.Where(EhPermissaoAusente).Select(ProdutoDe).Distinct().ToList();
        if (semPermissao.Count > 0)
        {
            partes.Add("a autorização na instituição não incluiu " + string.Join(", ", semPermissao) + " — para trazer, desconecte e conecte de novo marcando esses dados");
        }

        List<string> indisponiveis = limpos.Where(EhIndisponivel).Select(ProdutoDe).Distinct().ToList();
        if (indisponiveis.Count > 0)
        {
            partes.Add("a instituição diz que " + string.Join(", ", indisponiveis) + " não está disponível pelo Open Finance agora");
        }

        List<string> incompletos = limpos.Where(EhIncompleto).Select(ProdutoDe).Distinct().ToList();
        if (incompletos.Count > 0)
        {
            partes.Add("a última atualização da instituição terminou sem entregar tudo de " + string.Join(", ", incompletos) + ": o que aparece aqui pode estar faltando (os totais desses dados ainda não conferem com a instituição); o BRABELIX tenta de novo a cada atualização — algumas instituições limitam quantas consultas aceitam por vez (o Nubank, nos investimentos: confirmado pela Pluggy em 20/10), e a coleta se completa em várias atualizações");
        }

        if (limpos.Any(EhDadoAnterior))
        {
            partes.Add("a instituição não atualizou as parcelas ou os pagamentos dos empréstimos nesta leitura — valem os da leitura anterior");
        }

        if (limpos.Any(EhExtratoPulado))
        {
            partes.Add("o extrato desta conexão não foi lido porque a instituição não entregou as contas nesta leitura — clique em «Atualizar agora» mais tarde");
        }

        if (limpos.Any(c => c.Equals("CC_007", StringComparison.OrdinalIgnoreCase)))
        {
            partes.Add("a instituição não informa o limite do cartão — confira o limite na tela do cartão");
        }

        if (limpos.Any(c => c.Equals("ACCT_006", StringComparison.OrdinalIgnoreCase)))
        {
            partes.Add("a instituição tem mais de 260 contas nesta conexão e só entrega 260");
        }

        if (limpos.Any(EhLimiteDoMes))
        {
            partes.Add("a instituição atingiu o limite de consultas do Open Finance — os dados chegam na próxima atualização");
        }

        // Whatever no classifier claimed falls here; each branch above must have its predicate
        // listed in this filter or its codes would be reported twice.
        List<string> vistos = limpos.Where(c => !(EhPendenteDeAutorizacao(c) || EhPermissaoAusente(c) || EhIndisponivel(c) || EhLimiteDoMes(c) || EhIncompleto(c) || EhDadoAnterior(c) || EhExtratoPulado(c) || EhInformativo(c))).Select(c => c.ToUpperInvariant()).Distinct().ToList();
        // A code without an underscore cannot be tied to a product, so it gets the separate
        // sentence that names no product.
        List<string> semProduto = vistos.Where(c => !c.Contains('_')).ToList();
        List<string> comProduto = vistos.Where(c => c.Contains('_')).ToList();
        if (comProduto.Count > 0)
        {
            partes.Add($"a instituição mandou o aviso {string.Join(", ", comProduto)} sobre {string.Join(", ", comProduto.Select(ProdutoDe).Distinct())}, que a tabela do Open Finance não explica — se os dados não vierem, clique em «Atualizar agora» e, se continuar, fale com o suporte");
        }

        if (semProduto.Count > 0)
        {
            partes.Add($"a instituição mandou o aviso {string.Join(", ", semProduto)} sem dizer de qual produto — se algum dado não vier, clique em «Atualizar agora» e, se continuar, fale com o suporte");
        }

        // Null rather than an empty string means nothing to say; parts keep the fixed order of the
        // branches above, joined by a middle dot.
        return partes.Count == 0 ? null : string.Join(" · ", partes);
    }

    /// <summary>
    /// O nome do tipo de recurso do Open Finance na língua do app; desconhecido sai em minúsculas. Público por ser nome de produto numa frase de explicação — o texto não dá a sigla crua.
    /// </summary>
    public static string NomeDoRecurso(string tipo)
        => tipo.ToUpperInvariant() switch
        {
            "ACCOUNT" => "contas",
            "CREDIT_CARD_ACCOUNT" => "cartões de crédito",
            "LOAN" or "LOANS" => "empréstimos",
            "FINANCING" or "FINANCINGS" => "financiamentos",
            "UNARRANGED_ACCOUNT_OVERDRAFT" => "cheque especial",
            "INVOICE_FINANCING" or "INVOICE_FINANCINGS" => "antecipação de recebíveis",
            "BANK_FIXED_INCOME" => "renda fixa bancária (CDB, LCI, LCA)",
            "CREDIT_FIXED_INCOME" => "renda fixa de crédito (debêntures, CRI, CRA)",
            "VARIABLE_INCOME" => "renda variável (ações e fundos imobiliários)",
            "TREASURE_TITLE" => "títulos do Tesouro",
            "FUND" or "FUNDS" => "fundos de investimento",
            "EXCHANGES" or "EXCHANGE" => "câmbio",
            "OUTRO" => "outros dados",
            var maiusculo => maiusculo.ToLowerInvariant().Replace('_', ' ')
        };

    /// <summary>
    /// Lookup ignores case, so both "acct_001" and "ACCT_001" map to contas; any unknown prefix
    /// falls back to "dados" in ProdutoDe.
    /// </summary>
    private static readonly Dictionary<string, string> Produto = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ACCT"] = "contas",
        ["CC"] = "cartões",
        ["TXN"] = "transações",
        ["LOAN"] = "empréstimos",
        ["INV"] = "investimentos",
        ["ID"] = "dados cadastrais"
    };
}
