using System.Globalization;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Evento de uma aplicação no exterior: aporte, retorno de capital, rendimento ou resgate.
/// <c>Tipo</c> é chave do vocabulário <c>EventoExterior.Tipo</c> (registry). <c>ValorMoeda</c>/<c>CotacaoInformada</c>
/// são sempre positivos; o sinal fiscal (entrada/saída) vive no Tipo. <c>ValorBrl</c> é o valor da entrada conforme o
/// "Cálculo do ano" (a cotação que a alimenta é decidida em M3, fora deste domínio). Migration 003.006 / v201.
/// Domínio para a carga do C# na M4 (v201) — espelha o V201.Evento.
/// </summary>
public sealed record EventoExterior(
    long Id,
    long AplicacaoExteriorId,
    string Tipo,
    string Data,
    decimal ValorMoeda,
    decimal CotacaoInformada,
    decimal ValorBrl,
    bool? ImpostoReembolsavel,
    long? OrigemId,
    string CriadoEm,
    string? Quantidade = null)
{
    /// <summary>Evento novo (Id 0, criadoEm vazio — a camada de dados preenche), omite o flag de reembolso e de movimentos (null) por omissão.</summary>
    public static EventoExterior Novo(long aplicacaoExteriorId, string tipo, string data, decimal valorMoeda,
        decimal cotacaoInformada, decimal valorBrl, bool? impostoReembolsavel = null, long? origemId = null, decimal? quantidade = null)
        => new(0, aplicacaoExteriorId, tipo, data, valorMoeda, cotacaoInformada, valorBrl, impostoReembolsavel, origemId, "",
           quantidade?.ToString(CultureInfo.InvariantCulture));  // SQLite/Npgsql leem a quantidade como TEXTO (decimal != INT64)
}
