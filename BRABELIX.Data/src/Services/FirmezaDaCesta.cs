namespace BRABELIX.Data.Services;

/// <summary>
/// Quão firme é a inflação pessoal, pelos meses de histórico da cesta
/// (<see cref="InflacaoPessoalService.Firmeza"/>): da falta de medida à cesta firme.
/// </summary>
public enum FirmezaDaCesta { SemMedida, Provisoria, Razoavel, Boa, Firme }
