/*
 * Immutable positional record linking two ids to the second entry's description, date text,
 * amount, a reason string and a boolean flag; instances compare by value.
 */
namespace BRABELIX.Data.Services {
    public sealed record SugestaoDePar(
        long LancamentoId,
        long OutroId,
        string OutraDescricao,
        string OutraData,
        decimal OutroValor,
        string Motivo,
        bool Certo);
}
