
namespace BRABELIX.App.Services;

/// <summary>RF-024 — resultado líquido do mês de um mercado, em operações comuns e em day trade.</summary>
public sealed record ResultadoPorMercado(string Linha, decimal Comum, decimal DayTrade)
{
    /// <summary>
    /// Label stored in Linha for the spot stock market line; the text is the label itself, so code
    /// comparing Linha should use this constant rather than a copied literal.
    /// </summary>
    public const string AVistaAcoes = "Mercado à vista, ações";
    /// <summary>
    /// Label for the stock options line, kept apart from the spot line.
    /// </summary>
    public const string OpcoesAcoes = "Mercado opções, ações";
}

/// <summary>
/// RF-024 — apuração do mês para um CPF, feita em separado para cada titular.
/// </summary>
public sealed record ApuracaoRvDoCpf(
    long? PessoaId,
    string Nome,
    string CpfTxt,
    ApuracaoMes Apuracao,
    int OperacoesSemDono = 0)
{
    /// <summary>Apuração cujas operações não pertencem a ninguém em cadastro.</summary>
    public bool SemDono => PessoaId is null;
}
