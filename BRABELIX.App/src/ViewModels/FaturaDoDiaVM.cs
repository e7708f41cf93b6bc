using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>Fatura de cartão que vence no dia — para o aviso da Hoje e o do login.</summary>
public sealed record FaturaDoDiaVM(long CartaoId, string Cartao, string ValorFmt, bool Vencida)
{
    /// <summary>
    /// The overdue mark is appended only when Vencida is true, so a bill due today without it reads
    /// as the amount alone.
    /// </summary>
    public string Frase => "Fatura do cartão «" + Cartao + "»: " + ValorFmt
        + (Vencida ? " · vencida" : "");
}
