using System;

namespace BRABELIX.Data.Domain;

/// <summary>
/// A alocação (R-META-ALOCACOES) — uma LINHA de meta → aplicação. <b>É isto</b> que separa meta de reserva.
///
/// <para><b><c>Valor</c> positivo</b> = o dinheiro da meta foi para aquela aplicação; <b>negativo</b> = o caminho de
/// volta, a desalocação. <c>Motivo</c> diz qual dos dois e, na volta, se foi por resgate ou manual.</para>
/// </summary>
public sealed record MetaAlocacao(
    long Id,
    long MetaId,
    long AplicacaoId,
    decimal Valor,
    string Data,
    string Motivo,
    string CriadoEm)
{
    /// <summary>
    /// Motivo tells the direction of Valor: Alocar always writes MotivoAlocacao with the value as
    /// given, and Desalocar writes one of the other two with the value forced negative, so 50 and
    /// -50 both become -50.
    /// </summary>
    public const string MotivoAlocacao = "alocacao";
    public const string MotivoResgate = "desalocacao_resgate";
    public const string MotivoManual = "desalocacao_manual";

    /// <summary>
    /// Aloca. Id 0/CriadoEm vazio — quem grava é o banco.
    /// </summary>
    public static MetaAlocacao Alocar(long metaId, long aplicacaoId, decimal valor, string dataIso) =>
        new(0, metaId, aplicacaoId, valor, dataIso, MotivoAlocacao, CriadoEm: "");

    /// <summary>
    /// Desaloca — devolve à reserva. Sempre negativo: é o caminho de volta da alocação, nunca a alocação em si.
    /// </summary>
    public static MetaAlocacao Desalocar(long metaId, long aplicacaoId, decimal valor,
        string dataIso, bool porResgate) =>
        new(0, metaId, aplicacaoId, -Math.Abs(valor), dataIso,
            porResgate ? MotivoResgate : MotivoManual, CriadoEm: "");
}
