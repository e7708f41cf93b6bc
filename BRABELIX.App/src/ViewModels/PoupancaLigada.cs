/*
 * Carries a Poupanca number and an Aplicacao number, each with its name, plus Saldo and a text
 * Data.
 */
namespace BRABELIX.App.ViewModels;
public sealed record PoupancaLigada(long Poupanca, string NomeDaPoupanca, long Aplicacao, string NomeDaAplicacao, decimal Saldo, string Data);
