namespace BRABELIX.Vocabulario;

/// <summary>Quem fornece o dado e o texto de atribuição obrigatório — para a tela "Sobre os dados"
/// e, quando a fonte volta pelo espelho, para "o dado vem de:".</summary>
public static class AtribuicaoDasFontes
{
    /// <summary>
    /// The provider string compared by EhTwelve; a quote that came back through the mirror is
    /// matched against this to show the Twelve Data attribution.
    /// </summary>
    public const string ProvedorTwelve = "TwelveData";

    /// <summary>Texto de atribuição OBRIGATÓRIO do Twelve Data no plano gratuito.</summary>
    public const string TwelveTexto = "Data provided by Twelve Data";
    public const string TwelveUrl = "https://twelvedata.com/";

    /// <summary>
    /// Surrounding spaces and letter case are ignored; a null provider yields false, never an
    /// exception.
    /// </summary>
    public static bool EhTwelve(string provedor) =>
        string.Equals(provedor?.Trim(), ProvedorTwelve, StringComparison.OrdinalIgnoreCase);

    /// <summary>As fontes dos dados que o programa usa, cada uma com o seu texto de atribuição.</summary>
    public static IReadOnlyList<Fonte> DoPrograma { get; } =
    [
        new("Banco Central do Brasil", "PTAX de compra e de venda, CDI, SELIC, IPCA e INCC (Olinda e SGS). A PTAX é a única cotação que entra em cálculo fiscal.",
            "Fonte: Banco Central do Brasil — dados abertos sob a licença ODbL."),
        new("IBGE", "Os grupos do IPCA (variação e peso), que alimentam a sua inflação pessoal.",
            "Fonte: IBGE — Sistema Nacional de Índices de Preços ao Consumidor."),
        new("CVM", "O cadastro das companhias abertas e dos fundos, a cota diária dos fundos e os proventos anunciados pelas companhias (avisos e valores).",
            "Fonte: CVM — Portal de Dados Abertos, sob a licença ODbL."),
        new("Tesouro Nacional", "Preços e taxas dos títulos do Tesouro Direto.",
            "Fonte: Tesouro Transparente — dados abertos sob a licença ODbL."),
        new("B3", "O fechamento dos papéis negociados no Brasil (arquivo de cotações históricas).",
            "Fonte: B3 — Séries Históricas de cotações."),
        new("Twelve Data", "O fechamento dos papéis negociados nos Estados Unidos e dos criptoativos — para exibição e valoração gerencial, nunca para apuração de imposto — e o tipo de cada código da B3 (ação, FII, ETF…), só para classificar.",
            TwelveTexto, TwelveUrl),
        new("ANBIMA", "Só a marca de debênture incentivada (Lei 12.431) de cada código, para sugerir a classificação — a pessoa confirma.",
            "Fonte: ANBIMA — debentures.com.br (Sistema Nacional de Debêntures)."),
        new("Pluggy", "As contas, cartões e transações das instituições que você conecta pelo Open Finance — só quando você conecta, e só para o seu arquivo; passam pelo servidor da BRABELIX, que não os guarda.",
            "Conexão bancária pela Pluggy — Pluggy Brasil Instituição de Pagamento, participante direta do Open Finance."),
    ];

    /// <param name="Atribuicao">O texto de atribuição da fonte — o que a licença OBRIGA a
    /// aparecer junto do dado.</param>
    public sealed record Fonte(string Instituicao, string OQueTraz, string Atribuicao, string? Url = null)
    {
        /// <summary>
        /// Only a URL with visible characters counts; a blank string is treated like no link at
        /// all.
        /// </summary>
        public bool TemLink => !string.IsNullOrWhiteSpace(Url);
    }
}
