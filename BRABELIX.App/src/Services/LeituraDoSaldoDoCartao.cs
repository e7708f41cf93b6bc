namespace BRABELIX.App.Services;

/// <summary>
/// Que número a instituição informou como saldo do cartão (ConciliacaoDoOpenFinance.LerSaldoDoCartao):
/// o limite utilizado (com as parcelas futuras), só a fatura atual, um saldo que não se sabe ler, ou
/// nenhuma leitura pedida (conta que não é cartão, saldo digitado).
/// </summary>
public enum LeituraDoSaldoDoCartao { NaoInformada, Desconhecida, LimiteUtilizado, FaturaAtual }
