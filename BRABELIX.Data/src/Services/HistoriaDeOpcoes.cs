using System.Collections.Generic;

namespace BRABELIX.Data.Services;

/// <summary>
/// O que a linha "Negociação com opções sobre ações" do balancete pôde ser lida
/// como, operação a operação.
/// </summary>
public sealed record ResultadoDeOpcao(
    long SerieId,
    string Codigo,
    string Data,
    string Natureza,     // "encerramento", "lançamento", "day trade", "vencimento"
    decimal Quantidade,  // + fecha posição comprada, - opção lançada
    decimal Resultado,   // com sinal: + lucro, - prejuízo
    decimal Volume,      // volume da operação, para calcular o IRRF do day trade
    bool DayTrade,
    string Frase)
{
    /// <summary>
    /// Values for Natureza. Because they are plain strings, "lançamento" with its cedilla differs
    /// from an unaccented spelling, and "day trade" keeps its space.
    /// </summary>
    public const string Encerramento = "encerramento";
    public const string Lancamento = "lançamento";
    public const string DayTradeDoDia = "day trade";
    public const string Vencimento = "vencimento";
}

/// <summary>
/// A retenção de IRRF sobre operações com opções num dia, comum e de day trade.
/// </summary>
public sealed record RetencaoDeOpcao(string Data, decimal Comum, decimal DayTrade);

/// <summary>
/// O que o balancete disse sobre exercício de opção, com o que resolveu do contexto.
/// </summary>
public sealed record ExercicioDeOpcao(
    long OpcaoOperacaoId,
    long? OperacaoAcaoId,   // a ação na carteira - null quando não foi possível lê-la
    long SerieId,
    string Codigo,
    string Data,
    string Papel,           // "titular" ou "lançador"
    decimal Quantidade,
    decimal AjusteNosCustos,
    string Frase)
{
    /// <summary>
    /// Values for Papel. The cedilla in "lançador" is part of the value.
    /// </summary>
    public const string Titular = "titular";
    public const string Lancador = "lançador";
}

/// <summary>
/// Avisos holds plain strings, not linked to any result, withholding or exercise.
/// </summary>
public sealed record HistoriaDeOpcoes(
    IReadOnlyList<ResultadoDeOpcao> Resultados,
    IReadOnlyList<RetencaoDeOpcao> Retencoes,
    IReadOnlyList<ExercicioDeOpcao> Exercicios,
    IReadOnlyList<string> Avisos);
