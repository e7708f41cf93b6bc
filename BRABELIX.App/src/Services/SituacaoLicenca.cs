/*
 * Positional record pairing a FaseLicenca phase with a write flag, nullable remaining days and
 * limit string, and two text fields.
 */
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services
{
    public sealed record SituacaoLicenca(FaseLicenca Fase, bool PodeEscrever,
                                         int? DiasRestantes, string? LimiteIso,
                                         string Titulo, string Acao);
}
