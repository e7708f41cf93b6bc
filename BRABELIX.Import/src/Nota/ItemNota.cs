/*
 * One trade from a brokerage note, paired with its prorated cost and IRRF, its import status and a
 * reason; only Incluir can change after construction.
 */
namespace BRABELIX.Import.Nota
{
    public sealed class ItemNota
    {
        public required NegocioNota Negocio { get; init; }
        public required decimal CustoRateado { get; init; }
        public decimal IrrfRateado { get; init; }
        public required StatusNegocio Status { get; init; }
        public required string Motivo { get; init; }

        /// <summary>
        /// This is the user's selection, separate from Status; NotaPrevia.ParaGravar counts this
        /// flag, not the status.
        /// </summary>
        public bool Incluir { get; set; }

        public long? OperacaoDeFora { get; init; }
    }
}
