namespace BRABELIX.Import.B3;

/// <summary>
/// O que a importação B3 gravou — as contagens e os avisos para a tela.
/// </summary>
public sealed class ResultadoB3
{
    /// <summary>
    /// Counts are filled in while writing and start at zero.
    /// </summary>
    public int Operacoes { get; set; }
    public int Proventos { get; set; }
    public int AtivosCriados { get; set; }
    /// <summary>
    /// Null until an origin record is written.
    /// </summary>
    public long? OrigemId { get; set; }

    /// <summary>As criptomoedas inseridas de Compra/Venda.</summary>
    public int Cripto { get; set; }

    /// <summary>
    /// As cripto da Movimentação B3 que ficaram sem conta de custódia.
    /// </summary>
    public int CriptoSemCustodia { get; set; }

    /// <summary>Os eventos das aplicações gravados.</summary>
    public int EventosDeAplicacao { get; set; }

    /// <summary>As aplicações NOVAS criadas na gravação (o papel não estava no cadastro).</summary>
    public int AplicacoesCriadas { get; set; }

    /// <summary>
    /// Os fechamentos que trouxeram rendimento.
    /// </summary>
    public int RendimentosNoFechamento { get; set; }

    /// <summary>
    /// As previdências que viraram aplicação.
    /// </summary>
    public List<string> PrevidenciasCriadas { get; } = new();
    /// <summary>
    /// Counts previdências that were not turned into an application because no registration was
    /// found.
    /// </summary>
    public int PrevidenciasSemCadastro { get; set; }

    /// <summary>
    /// Os resgates sem regime tributário conhecido.
    /// </summary>
    public int ResgatesSemRegime { get; set; }

    /// <summary>
    /// A data da primeira operação de renda variável.
    /// </summary>
    public string? PrimeiraDataRv { get; set; }

    /// <summary>Posições informadas (quantidade do arquivo).</summary>
    public int PosicoesInformadas { get; set; }

    /// <summary>Posições sem cadastro no catálogo.</summary>
    public int PosicoesSemCadastro { get; set; }

    /// <summary>Os aluguéis gravados.</summary>
    public int Alugueis { get; set; }

    /// <summary>
    /// Os aluguéis sem conta na carteira.
    /// </summary>
    public int AlugueisSemConta { get; set; }

    /// <summary>As recusas acumuladas na gravação dos aluguéis.</summary>
    public List<string> RecusasDoAluguel { get; } = new();

    /// <summary>
    /// As contas por instituição, para o aviso na tela.
    /// </summary>
    public List<string> ContasPorInstituicao { get; } = new();

    /// <summary>
    /// O que o BRABELIX presumiu para vincular o lançamento. Vão aqui para a tela mostrar.
    /// </summary>
    public List<string> ClassesPresumidas { get; } = new();

    /// <summary>A data da primeira operação de cripto.</summary>
    public string? PrimeiraDataCripto { get; set; }

    /// <summary>
    /// As corretagens ligadas aos aluguéis.
    /// </summary>
    public int CorretagensDoAluguel { get; set; }

    /// <summary>As corretagens da B3 aguardando o extrato da corretora.</summary>
    public int CorretagensAguardandoOExtrato { get; set; }

    /// <summary>
    /// Number of B3 custody entries written.
    /// </summary>
    public int CustodiasB3 { get; set; }
}
