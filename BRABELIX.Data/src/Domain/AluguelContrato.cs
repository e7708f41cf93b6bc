namespace BRABELIX.Data.Domain;

/// <summary>
/// Contrato de aluguel de ações (tabela aluguel_contrato, M162): o lado (doador ou tomador), o
/// período, a taxa paga pelo tomador, a remuneração bruta e o IR na fonte do doador e os custos.
/// DataFim fica nula enquanto o empréstimo segue.
/// </summary>
public sealed record AluguelContrato(
    long Id,
    long AtivoId,
    long? ContaId,
    string Lado,
    decimal Quantidade,
    string DataInicio,
    string? DataFim,
    decimal Taxa,
    decimal RemuneracaoBruta,
    decimal IrFonte,
    decimal Custos,
    long? OrigemId,
    string CriadoEm)
{
    public const string Doador = "doador";
    public const string Tomador = "tomador";

    public static readonly IReadOnlyList<string> Lados = new[] { Doador, Tomador };

    public static string NomeDoLado(string lado) => lado switch
    {
        Doador => "Doador",
        Tomador => "Tomador",
        _ => lado,
    };

    /// <summary>O que o doador recebe: a remuneração bruta menos o IR retido.</summary>
    public decimal Liquido => RemuneracaoBruta - IrFonte;

    /// <summary>Contrato novo, sem banco.</summary>
    public static AluguelContrato Novo(long ativoId, long? contaId, string lado, decimal quantidade,
        string dataInicio, string? dataFim, decimal taxa, decimal remuneracaoBruta, decimal irFonte,
        decimal custos) =>
        new(0, ativoId, contaId, lado, quantidade, dataInicio, dataFim, taxa, remuneracaoBruta,
            irFonte, custos, null, "");
}
