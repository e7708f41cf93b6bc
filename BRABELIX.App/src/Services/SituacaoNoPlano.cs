namespace BRABELIX.App.Services;

/// <summary>A situação de um mês no plano de regularização: sem imposto, abaixo do mínimo do DARF,
/// no prazo, em atraso, em atraso sem regra de mora, já pago, ou pago fora do BRABELIX; e, na agenda de parcelas, pago, em dia ou sem DARF.</summary>
public enum SituacaoNoPlano { SemImposto, AbaixoDoMinimo, NoPrazo, EmAtraso, SemRegraDeMora, JaPago, PagoForaDoBrabelix, Pago, EmDia, SemDarf }
