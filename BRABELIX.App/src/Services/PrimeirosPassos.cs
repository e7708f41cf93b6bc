namespace BRABELIX.App.Services;

/// <summary>
/// Um passo do roteiro de primeiros passos: a rota da tela, o rótulo, o porquê e o que vem depois.
/// </summary>
/// <remarks>Cada passo pode oferecer um <b>caminho alternativo</b>.</remarks>
public sealed record PassoInicial(
    string Rota, string Rotulo, string PorQue, string ODepois,
    string? RotaAlternativa = null, string? RotuloAlternativo = null);

/// <summary>O roteiro de primeiros passos e a chave de não o mostrar sozinho.</summary>
public static class PrimeirosPassos
{
    /// <summary>
    /// Preferência que lembra quem pediu para não ver mais o roteiro sozinho.
    /// </summary>
    public const string ChaveNaoMostrar = "primeiros-passos.nao-mostrar";

    /// <summary>
    /// O roteiro, na ordem em que a base se monta: base de dados → declaração do ano passado → pessoas →
    /// contas → categorias → lançamentos → bolsa → cotações → espelho do IRPF.
    /// </summary>
    public static readonly IReadOnlyList<PassoInicial> Roteiro =
    [
        new("banco.abrir", "1 · A sua base de dados",
            "Tudo que você lançar mora num arquivo seu, neste computador. Crie o primeiro, ou abra um que você já tenha.",
            "É o passo que todos os outros esperam: sem base aberta, nenhuma das telas abaixo abre.",
            "banco.novo", "Criar nova base"),
        new("tela.import-dec", "2 · A declaração do ano passado",
            "Escolha o arquivo .DEC da sua última declaração do IRPF. O BRABELIX mostra o que achou (pessoas, contas, aplicações, ações e bens) e você marca o que entra.",
            "É o ponto de partida do ano: os saldos e os custos de 31/12 que a Receita já conhece. Se não tiver a declaração, siga para o próximo passo e cadastre à mão."),
        new("tela.pessoas", "3 · Quem declara",
            "Confira o titular e os dependentes que a declaração trouxe, ou cadastre: comece por você, depois cônjuge e dependentes, se houver.",
            "É o que permite separar o que é seu do que é de outra pessoa — e sem isso a declaração soma o patrimônio de todo mundo num CPF só."),

        new("tela.open-finance", "4 · As suas contas",
            "Conecte a sua instituição pelo Open Finance: escolha a instituição, autorize no site dela e diga, conta por conta, se ela entra como nova, se liga a uma conta que já está no BRABELIX ou se fica de fora.",
            "Todo lançamento pertence a uma conta. Conectada, a conta traz o histórico e as novidades sozinha. Se preferir, cadastre à mão, com o saldo do último extrato.",
            "tela.contas", "Criar à mão"),
        new("tela.categorias", "5 · Como você classifica",
            "As categorias já vêm prontas — confira se elas descrevem os seus gastos.",
            "É a categoria que faz o orçamento, o kakeibo e os relatórios dizerem algo sobre a SUA vida, e não sobre uma média."),
        new("tela.extrato", "6 · Os primeiros lançamentos",
            "Confira o que o Open Finance trouxe, lance entradas e saídas à mão, ou importe um extrato OFX do seu internet banking.",
            "A partir daqui o BRABELIX tem o que somar: saldo, fluxo do mês e a conferência com o extrato."),

        new("tela.import-nota", "7 · Os investimentos em bolsa",
            "Importe a nota de corretagem da sua corretora (padrão Sinacor, em PDF): as compras e vendas de ações e FIIs entram dela, o ativo é cadastrado se ainda não existir, e a carteira nasce com posição.",
            "É o que alimenta o preço médio e a apuração de ganho em bolsa — que o BRABELIX calcula, e você confere. Se preferir lançar à mão, «Operações» abre a qualquer momento: basta digitar o ticker, e a primeira compra já cria a posição. Fundos e renda fixa não entram por nota: eles se cadastram em «Aplicações (renda fixa e fundos)», com aporte, rendimento, resgate e o IR retido que a instituição informa."),
        new("tela.carteira", "8 · As cotações",
            "Atualize as cotações para a carteira mostrar quanto vale hoje.",
            "Sem cotação o BRABELIX mostra «—» em vez de inventar um preço: ele não chuta o seu patrimônio."),
        new("tela.espelho-dirpf", "9 · O espelho do IRPF",
            "Veja os valores por ficha, para TRANSCREVER no programa da Receita.",
            "Ele não transmite e não substitui o programa da Receita — é espelho, e mostra de onde cada número saiu."),
    ];
}
