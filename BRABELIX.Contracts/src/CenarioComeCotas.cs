namespace BRABELIX.Contracts;

/// <summary>
/// Entradas do cenário do M4 (Ganho de capital e come-cotas).
/// </summary>
public sealed record CenarioComeCotas(
    M04ClassePrazo ClassePrazo,
    M04TipoFundo TipoFundo,
    M04Evento Evento,
    bool GanhoReverteu,
    M04EdicaoAporte EdicaoAporte,
    string Caso = "",
    decimal RendimentoSemestre = 10_000m,
    int? DiasPermanencia = null,
    decimal? ComeCotasPagoAcumulado = null);

/// <summary>
/// Saídas do cálculo do come-cotas (M4).
/// </summary>
public sealed record ResultadoComeCotas(
    decimal ComeCotasPago,
    decimal BaseResgate,
    decimal Credito,
    decimal Imposto);
