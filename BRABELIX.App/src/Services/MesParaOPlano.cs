namespace BRABELIX.App.Services;

/// <summary>
/// Um mês do plano: os valores do mês vindos do motor, a situação do DARF desse mês na base e,
/// se houver, o pagamento feito fora do BRABELIX.
/// </summary>
public sealed record MesParaOPlano(
    int     Ano,
    int     Mes,            // 1-12
    decimal DarfDoMes,
    decimal Imposto = 0m,
    decimal Irrf    = 0m,
    // A situação deste mês na base. Todos nulos = o mês não está gravado.
    long?     DarfId = null,            // o Id do DARF deste mês na base
    string?   StatusDoDarf = null,
    decimal?  ValorDoDarf = null,
    long?     SomadoEmGravado = null,
    DateOnly? DiaPagoRegistrado = null,
    decimal?  ValorPagoRegistrado = null,
    PagoForaDoBrabelix? PagoFora = null,
    bool      DoDarfGerado = false,     // o DARF do mês foi gerado
    string? Codigo = "6015",        // o código da receita
    string? NomeDoTributo = null,   // o nome do tributo
    DateOnly? VencimentoGravado = null) // a data de vencimento do DARF gerado na base
{
    /// <summary>O mês na forma MM/AAAA.</summary>
    public string Competencia => $"{Mes:D2}/{Ano}";

    /// <summary>A competência "<c>AAAA-MM</c>".</summary>
    public string CompetenciaIso => $"{Ano:D4}-{Mes:D2}";

    /// <summary>O DARF deste mês já está pago na base — pelo status <c>pago</c> ou <c>pago_parcial</c>.</summary>
    public bool PagoNaBase => StatusDoDarf is "pago" or "pago_parcial";
}
