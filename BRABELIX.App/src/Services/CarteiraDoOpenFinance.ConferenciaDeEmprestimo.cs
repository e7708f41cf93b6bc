namespace BRABELIX.App.Services;

public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>
    /// O resultado da conferência de um empréstimo: a situação mostrada e o que a tela pode fazer com ele.
    /// </summary>
    public sealed record ConferenciaDeEmprestimo(string Situacao, bool PodeCriar, long? ContratoId, bool PodeAceitar = false, bool PedeTaxa = false);
}
