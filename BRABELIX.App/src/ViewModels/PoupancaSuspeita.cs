/*
 * Carries a Poupanca with its Corrente and a count of LinhasDaAplicacaoAutomatica; Aplicacao is
 * nullable, so an instance may have no Aplicacao number.
 */
namespace BRABELIX.App.ViewModels;
public sealed record PoupancaSuspeita(long Poupanca, string NomeDaPoupanca, decimal Saldo, string Data, long Corrente, string NomeDaCorrente, int LinhasDaAplicacaoAutomatica, long? Aplicacao, string NomeDaAplicacao)
{
    /// <summary>
    /// Being const, this text is the same for every instance and takes no part in record equality.
    /// </summary>
    public const string Pergunta = "A poupança do Itaú da declaração parece ser a aplicação automática: o informe do Itaú chama a aplicação automática de poupança. Ligar como aplicação automática?";
}
