/*
 * Import preview of one parsed brokerage note: the note, its file name, dedupe hash, whether it
 * was already imported, and its per-trade items.
 */
namespace BRABELIX.Import.Nota
{
    public sealed class NotaPrevia
    {
        public required string ArquivoNome { get; init; }
        public required NotaCorretagem Nota { get; init; }
        public required string DedupeHash { get; init; }
        public required bool NotaJaImportada { get; init; }
        public required IReadOnlyList<ItemNota> Itens { get; init; }

        /// <summary>
        /// Fecha and Erros pass straight through from Nota.
        /// </summary>
        public bool Fecha => Nota.Fecha;

        public IReadOnlyList<string> Erros => Nota.Erros;

        /// <summary>
        /// These counts and the sum are recomputed over Itens on every read.
        /// </summary>
        public int Importaveis => Itens.Count(i => i.Status == StatusNegocio.Importavel);

        public int ParaGravar => Itens.Count(i => i.Incluir);

        public decimal SomaCustosRateados => Itens.Sum(i => i.CustoRateado);

        public string? PorQueNaoRefaz { get; init; }

        /// <summary>
        /// This is true only when some stored cost differs and no blocking reason was set.
        /// </summary>
        public bool PodeRefazerCustos => CustosQueMudaram.Count > 0 && PorQueNaoRefaz == null;

        /// <summary>
        /// It defaults to an empty array, so Count never needs a null check.
        /// </summary>
        public IReadOnlyList<CustoQueMudou> CustosQueMudaram { get; init; } = System.Array.Empty<CustoQueMudou>();
    }

    /// <summary>Um custo que mudou - imutavel (record), sem dependencia do modelo anemico.</summary>
    public sealed record CustoQueMudou(
        long OperacaoId,
        long AtivoId,
        string Ticker,
        string Tipo,
        decimal Quantidade,
        decimal Preco,
        decimal CustoGravado,
        decimal CustoLido);
}
