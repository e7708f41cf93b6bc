using System.Collections.Generic;
using System.Linq;

namespace BRABELIX.App.Services;

/// <summary>
/// Os códigos de Bens e direitos, do menu de códigos da Receita: grupo, código, nome, o documento que
/// comprova, se o item pode repetir e o que a declaração pede no campo Discriminação.<para>
/// Quem não acha o código por aqui faz a seleção manual contra o menu de códigos da Receita, aqui
/// <see cref="Todos"/>.</para></summary>
public static class CodigoDeBensDaAjuda
{
    private const string Imovel = "Data e forma de aquisição, informações sobre condôminos e usufruto, se for o caso";
    /// <summary>
    /// Used only by 02.04, 02.05, 02.06 and 02.99; the vehicle, aircraft and vessel codes carry
    /// their own text that also asks for make, model and year.
    /// </summary>
    private const string MovelComum = "Descrição do bem, data e forma de aquisição";
    /// <summary>
    /// Used by all four group 03 entries; the parenthesis tells the user to split different share
    /// types into separate items.
    /// </summary>
    private const string Participacao = "Quantidade e tipo, nome da pessoa jurídica (tipos diferentes em itens separados)";
    /// <summary>
    /// Used by every group 07 entry, including 07.99, the fund held abroad.
    /// </summary>
    private const string Fundo = "Instituição financeira administradora do fundo, quantidade de quotas e, se a conta for conjunta, nome e CPF do co-titular";
    /// <summary>
    /// Used by 05.01 and 05.02; 05.99 has its own text that points back to these items.
    /// </summary>
    private const string Credito = "Valor do crédito, prazo e condições estipuladas, nome do devedor";
    /// <summary>
    /// Used by 08.01, 08.10 and 08.99, where the asset type is implied by the code itself.
    /// </summary>
    private const string Cripto = "Quantidade, nome da empresa onde está custodiado ou o modelo de carteira digital usado, quando realizar custódia própria";
    /// <summary>
    /// Same as Cripto but also asks for the type; used by 08.02 and 08.03, whose codes cover many
    /// different coins.
    /// </summary>
    private const string CriptoComTipo = "Quantidade e tipo, nome da empresa onde está custodiado ou o modelo de carteira digital usado, quando realizar custódia própria (tipos diferentes em itens separados)";
    /// <summary>
    /// Used by 99.01 through 99.04.
    /// </summary>
    private const string Direito = "Descrição do direito, número do registro da concessão, se for o caso";

    /// <summary>
    /// A null input returns null before the dictionary is touched, because TryGetValue throws on a
    /// null key. Matching is ordinal and nothing is trimmed, so "03.02" is found but " 03.02" is
    /// not. An unknown code also gives null, which Nome turns into its fallback text and Onde
    /// treats as a code not kept in Brazil.
    /// </summary>
    public static CodigoDeBem? Do(string? grupoECodigo) =>
        grupoECodigo != null && PorGrupoECodigo.TryGetValue(grupoECodigo, out var c) ? c : null;

    public static IReadOnlyList<CodigoDeBem> DoGrupo(string grupo) =>
        Todos.Where(c => c.Grupo == grupo).ToList();

    /// <summary>
    /// Returns the header of the first matching group in Grupos, or null when none matches. For
    /// example, "07" gives "Fundos" and "09" gives null.
    /// </summary>
    public static string? NomeDoGrupo(string grupo) =>
        Grupos.FirstOrDefault(g => g.Grupo == grupo)?.Nome;

    /// <summary>O nome do código; se ele não está nesta lista, o código continua guardado e é lançado como veio.</summary>
    public static string Nome(string? grupoECodigo) =>
        Do(grupoECodigo)?.Nome ?? "o código que a declaração traz: confira o nome no programa da Receita";

    /// <summary>O código "AA.BB" em suas partes: o grupo, o código e o nome.</summary>
    public static (string Grupo, string Numero, string Nome)? Ler(string? grupoECodigo) =>
        grupoECodigo is { Length: 5 } s && s[2] == '.' ? (s[..2], s[3..], Nome(s)) : null;

    /// <summary>
    /// Onde este bem mora no sistema e qual tela leva o usuário até lá. Com um país informado que não seja o
    /// Brasil (105), os grupos 03, 04 e 07 vão para a tela do exterior e o grupo 06 para a de contas, salvo os
    /// códigos que ficam sempre no Brasil. Os grupos 01 e 02, e o 03.02 no Brasil, ficam em Bens; o 07 no Brasil
    /// fica nas Aplicações, com a Carteira como alternativa para o fundo negociado em bolsa; o 08 fica nos
    /// criptoativos; o que não tem lugar próprio fica pelo código.
    /// </summary>
    public static EncaminhamentoDoCodigo? Onde(string grupoECodigo, string? pais = null)
    {
        // True only when a country is given, it is not empty, its trimmed value is not "105", and
        // the code is not flagged SempreNoBrasil. A null or empty country keeps everything in
        // Brazil, and "105 " also counts as Brazil after trimming. An unknown code makes Do return
        // null, and `null != true` holds, so with a foreign country an unknown code still counts
        // as abroad.
        bool MoraFora = pais != null && pais.Length > 0 && pais.Trim() != "105"
            && Do(grupoECodigo)?.SempreNoBrasil != true;
        // The group is the first two characters. An input shorter than two characters gets "",
        // which passes none of the group tests and ends at the PorCodigo default. The parameter is
        // not nullable, and a null would throw here on .Length.
        var grupo = grupoECodigo.Length >= 2 ? grupoECodigo.Substring(0, 2) : "";
        // This check must come before the tests for items abroad: groups 01 and 02 go to Bens
        // whatever the country. 03.02 goes to Bens only when it is in Brazil; abroad it skips this
        // branch and reaches the exterior screen on the next line.
        if (grupo is "01" or "02" || (grupoECodigo == "03.02" && !MoraFora))
            return new EncaminhamentoDoCodigo(OndeMoraOCodigo.Bens, null, null, null, null, null);
        // The `or` patterns bind to `is`, so this reads MoraFora && (grupo is "03" or "04" or
        // "07"). For example, "04.02" with country "249" goes to tela.exterior, while the same
        // code with no country reaches the switch and lands on tela.aplicacoes.
        if (MoraFora && grupo is "03" or "04" or "07")
            return NaTela("tela.exterior");
        // Because this runs before the switch, every group 06 code abroad goes to contas,
        // including codes such as 06.02 that the switch does not list.
        if (MoraFora && grupo == "06")
            return NaTela("tela.contas"); //  o 06 inteiro é do depósito em país estrangeiro
        // The switch is reached in Brazil, and also abroad for groups 05, 08 and 99, because no
        // earlier test covers them. Arms are tried in order, so exact codes win over the group
        // guards below them. 07.99 goes to the exterior screen even in Brazil, where other group
        // 07 codes go to aplicacoes. 03.01 stays PorCodigo with no main route and only the
        // Carteira as the alternative. Codes listed nowhere, such as 03.03 or 05.02, fall to the
        // default with every route null.
        return grupoECodigo switch
        {
            "03.01" => new EncaminhamentoDoCodigo(OndeMoraOCodigo.PorCodigo, null, null, "tela.carteira", CaminhoNoMenu("tela.carteira"),
                "As ações negociadas na bolsa ficam na Carteira, com o código de negociação; aqui, as que não são negociadas em bolsa."),
            "04.01" or "06.01" or "06.11" or "06.10" or "06.99" => NaTela("tela.contas"),
            "04.99" or "04.02" or "04.03" or "04.05" => NaTela("tela.aplicacoes"),
            "04.04" => NaTela("tela.carteira"),
            "05.01" => NaTela("tela.emprestimos-concedidos"),
            "07.99" => NaTela("tela.exterior"),
            "99.06" => NaTela("tela.previdencia"),
            _ when grupo == "07" => NaTela("tela.aplicacoes", "tela.carteira",
                "O fundo negociado em bolsa, com o código de negociação (FII, Fiagro, ETF), fica na Carteira."),
            _ when grupo == "08" => NaTela("tela.cripto-lista"),
            _ => new EncaminhamentoDoCodigo(OndeMoraOCodigo.PorCodigo, null, null, null, null, null),
        };
    }

    /// <summary>
    /// Asks MenuPrincipal for the path of the route. When it returns null, tela.exterior gets a
    /// fixed path and any other route comes back unchanged, so the caller always gets a non-null
    /// string, at worst the raw route.
    /// </summary>
    public static string CaminhoNoMenu(string rota) => MenuPrincipal.CaminhoDe(rota)
                                                               ?? (rota == "tela.exterior" ? "IRPF › Bens e renda no exterior" : rota);

    /// <summary>
    /// Builds an OutraTela result. The alternative's menu path is computed only when an alternative
    /// is given, so the two alternative fields are either both set or both null. For example,
    /// NaTela("tela.aplicacoes", "tela.carteira", frase) fills all five strings, while
    /// NaTela("tela.contas") leaves the last three null.
    /// </summary>
    internal static EncaminhamentoDoCodigo NaTela(string rota, string? alternativa = null, string? frase = null) =>
        new(OndeMoraOCodigo.OutraTela, rota, CaminhoNoMenu(rota),
            alternativa, alternativa == null ? null : CaminhoNoMenu(alternativa), frase);

    /// <summary>Cada pasta do menu de códigos, cabeçalho do bloco na tabela do arquivo.</summary>
    public static readonly IReadOnlyList<GrupoDeBens> Grupos = new[]
    {
        new GrupoDeBens("01", "Bens imóveis", CodigoApropriado.BensDireitosGrupo01),
        new GrupoDeBens("02", "Bens móveis", CodigoApropriado.BensDireitosGrupo01),
        new GrupoDeBens("03", "Participações societárias", CodigoApropriado.BensDireitosGrupo01),
        new GrupoDeBens("04", "Aplicações e investimentos", CodigoApropriado.BensDireitosGrupo01),
        new GrupoDeBens("05", "Créditos", CodigoApropriado.BensDireitosGrupo02),
        new GrupoDeBens("06", "Depósitos à vista e Numerário", CodigoApropriado.BensDireitosGrupo02),
        new GrupoDeBens("07", "Fundos", CodigoApropriado.BensDireitosGrupo03),
        new GrupoDeBens("08", "Criptoativos", CodigoApropriado.BensDireitosGrupo03),
        new GrupoDeBens("99", "Outros Bens e Direitos", CodigoApropriado.BensDireitosGrupo04),
    };

    /// <summary>
    /// Entries are listed by group and then by code, and DoGrupo returns them in this order. Each
    /// group-and-code pair must appear once, because the dictionary built below throws on a
    /// duplicate. Only 06.02 passes an extra trailing argument after its Discriminação text.
    /// </summary>
    public static readonly IReadOnlyList<CodigoDeBem> Todos = new[]
    {
        // 01 - Bens imóveis
        new CodigoDeBem("01", "01", "Prédio residencial", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "02", "Prédio comercial", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "03", "Galpão", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "11", "Apartamento", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "12", "Casa", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "13", "Terreno", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "14", "Imóvel rural", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "15", "Sala ou conjunto", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "16", "Construção", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "17", "Benfeitorias até 1988", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "18", "Loja", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "19", "Garagem Avulsa", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        new CodigoDeBem("01", "99", "Outros bens imóveis", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, Imovel),
        // 02 - Bens móveis
        new CodigoDeBem("02", "01", "Veículo automotor terrestre: caminhão, automóvel, moto etc.", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, "Marca, modelo, ano de fabricação, placa, data e forma de aquisição"),
        new CodigoDeBem("02", "02", "Aeronave", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, "Marca, modelo, ano de fabricação, data e forma de aquisição"),
        new CodigoDeBem("02", "03", "Embarcação", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, "Marca, modelo, ano de fabricação, data e forma de aquisição"),
        new CodigoDeBem("02", "04", "Bem relacionado com o exercício de atividade autônoma", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, MovelComum),
        new CodigoDeBem("02", "05", "Quadro, objeto de arte, de coleção, antiguidade etc.", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, MovelComum),
        new CodigoDeBem("02", "06", "Joia", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, MovelComum),
        new CodigoDeBem("02", "99", "Outros bens móveis", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Nenhum, false, MovelComum),
        // 03 - Participações societárias
        new CodigoDeBem("03", "01", "Ações (inclusive as listadas em bolsa)", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Cnpj, true, Participacao),
        new CodigoDeBem("03", "02", "Quotas ou quinhões de capital", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Cnpj, true, Participacao),
        new CodigoDeBem("03", "03", "Holding Patrimonial - ações ou quotas adquiridas por integralização de bens (já declarados) ao capital", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Cnpj, true, Participacao),
        new CodigoDeBem("03", "99", "Outras participações societárias", CodigoApropriado.BensDireitosGrupo01, DocumentoDoCodigo.Cnpj, true, Participacao),
        // 04 - Aplicações e investimentos
        new CodigoDeBem("04", "01", "Depósito em conta poupança", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.Cnpj, true, "Instituição financeira e, se a conta for conjunta, nome e CPF do co-titular"),
        new CodigoDeBem("04", "02", "Títulos públicos e privados sujeitos a tributação (Tesouro Direto, CDB, RDB e outros)", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.Cnpj, true, "Instituição financeira, número da conta, se for o caso, e, se for conjunta, nome e CPF do co-titular"),
        new CodigoDeBem("04", "03", "Títulos isentos de tributação (LCI, LCA, LCD, CRI, CRA, LIG, Debêntures de Infraestrutura e outros)", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.Cnpj, true, "Instituição financeira, número da conta, se for o caso, e, se for conjunta, nome e CPF do co-titular"),
        new CodigoDeBem("04", "04", "Ativos negociados em bolsa no Brasil (BDRs, opções e outros - exceto ações e fundos)", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.Cnpj, false, "Os ativos; nas opções, a quantidade e a série das opções e a data de vencimento"),
        new CodigoDeBem("04", "05", "Ouro, ativo financeiro", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.Cnpj, false, "Instituição financeira ou custodiante e quantidade de gramas"),
        new CodigoDeBem("04", "99", "Outras aplicações e investimentos", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.Cnpj, true, "A aplicação, como nos itens anteriores, e o CNPJ da emissora, se for o caso"),
        // 05 - Créditos
        new CodigoDeBem("05", "01", "Empréstimos concedidos", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.CpfOuCnpj, false, Credito),
        new CodigoDeBem("05", "02", "Crédito decorrente de alienação", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.CpfOuCnpj, false, Credito),
        new CodigoDeBem("05", "99", "Outros créditos", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.CpfOuCnpj, false, "O direito, como nos itens anteriores"),
        // 06 - Depósitos à vista e Numerário
        new CodigoDeBem("06", "01", "Depósito em conta-corrente ou conta pagamento", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.Cnpj, true, "Tipo e quantidade de moeda, instituição financeira, agência e número da conta"),
        new CodigoDeBem("06", "02", "Conta gráfica mantida em agente operador de loterias de apostas de quota fixa - Lei 14.790/2023", CodigoApropriado.BensDireitosGrupo02, DocumentoDoCodigo.Cnpj, false, "O número da conta no agente operador", true),
        new CodigoDeBem("06", "10", "Dinheiro em espécie – moeda nacional", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, false, "Tipo e quantidade de moeda"),
        new CodigoDeBem("06", "11", "Dinheiro em espécie – moeda estrangeira", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, false, "Tipo e quantidade de moeda"),
        new CodigoDeBem("06", "99", "Outros depósitos à vista", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, "Tipo e quantidade de moeda, instituição financeira, agência e número da conta, se for o caso"),
        // 07 - Fundos
        new CodigoDeBem("07", "01", "Fundos de Investimentos sujeitos à tributação periódica (come-cotas) - Lei 14.754/2023", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "02", "Fundos de Investimento nas Cadeias Produtivas Agroindustriais (Fiagro) - Lei 8.668/1993", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "03", "Fundos de Investimento Imobiliário (FII) - Lei 8.668/1993", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "04", "Fundos de Investimento em Ações (Lei 14.754/2023) e Fundos Mútuos de Privatização - FGTS (Lei 8.036/1990)", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "06", "FIP - Entidade de investimento, FIDC - Entidade de investimento sem tributação periódica (come-cotas), ETF - Entidade de investimento - Lei 14.754/2023", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "07", "Fundos de Investimento em Participações em Infraestrutura (FIP-IE) e Fundos de Investimento em Participação na Produção Econômica Intensiva em Pesquisa, Desenvolvimento e Inovação (FIP-PD&I) - Lei 11.478/2007", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "08", "Fundos de Índice de Renda Fixa (ETFs) - Lei 13.043/2014, art. 2º", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "10", "Fundos de Infraestrutura, FIDC e outros Fundos de Investimento (alíquota 0%) - Lei 12.431/2011 arts. 2º e 3º", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "12", "Fundos de Investimentos em Empresas Emergente - FIEE Lei 11.312/2006, art 2º", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "13", "Fundo multimercado Lei 14.754/2023, art. 25 combinado com o art. 40", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        new CodigoDeBem("07", "99", "Fundos de Investimento no Exterior - Lei 14.754/2023, arts. 2º a 14", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, true, Fundo),
        // 08 - Criptoativos
        new CodigoDeBem("08", "01", "Criptoativo Bitcoin (BTC)", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, false, Cripto),
        new CodigoDeBem("08", "02", "Outras criptomoedas, conhecidas como altcoins, por exemplo, Ether (ETH), Ripple (XRP), Bitcoin Cash (BCH) e Litecoin (LTC)", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, false, CriptoComTipo),
        new CodigoDeBem("08", "03", "Criptoativos conhecidos como stablecoins, por exemplo, Tether (USDT), USD Coin (USDC), Brazilian Digital Token (BRZ), Binance USD (BUSD), DAI, True USD (TUSD), Gemini USD (GUSD), Paxos USD (PAX), Paxos Gold (PAXG), etc", CodigoApropriado.BensDireitosGrupo03, DocumentoDoCodigo.Cnpj, false, CriptoComTipo),
        new CodigoDeBem("08", "10", "Criptoativos conhecidos como NFTS (Non-Fungible Tokens)", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Cnpj, false, Cripto),
        new CodigoDeBem("08", "99", "Outros criptoativos", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Nenhum, false, Cripto),
        // 99 - Outros Bens e Direitos
        new CodigoDeBem("99", "01", "Licença e concessão especiais", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Nenhum, false, Direito),
        new CodigoDeBem("99", "02", "Título de clube e assemelhado", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Nenhum, false, Direito),
        new CodigoDeBem("99", "03", "Direito de autor, de inventor e patente", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Nenhum, false, Direito),
        new CodigoDeBem("99", "04", "Direito de lavra e assemelhado", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Nenhum, false, Direito),
        new CodigoDeBem("99", "05", "Consórcio não contemplado", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Cnpj, true, "Nome da administradora do consórcio, tipo de bem objeto do contrato, quantidade de parcelas pagas e a pagar"),
        new CodigoDeBem("99", "06", "VGBL - Vida Gerador de Benefício Livre", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Cnpj, true, "Nome da instituição financeira, número da conta, dados da apólice"),
        new CodigoDeBem("99", "07", "Juros Sobre Capital Próprio Creditado, mas não Pago", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Cnpj, true, "Nome da pessoa jurídica (tipos diferentes em itens separados)"),
        new CodigoDeBem("99", "08", "Leasing com opção de compra a ser exercida no final do contrato", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Cnpj, false, "O leasing com opção de compra, informando o fim do contrato"),
        new CodigoDeBem("99", "99", "Outros bens e direitos", CodigoApropriado.BensDireitosGrupo04, DocumentoDoCodigo.Cnpj, false, "Os bens, rendimentos ou detalhes que não cabem nos campos próprios; também serve para dizer que os bens comuns estão na declaração do outro cônjuge"),
    };

    private static readonly Dictionary<string, CodigoDeBem> PorGrupoECodigo =
        Todos.ToDictionary(c => c.GrupoECodigo, System.StringComparer.Ordinal);
}
