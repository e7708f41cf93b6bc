using System;
using System.Linq;

namespace BRABELIX.Data.Services
{
    /// <summary>Resultado de um mês/semestre: quanto sobrou e o acumulado até lá.</summary>
    public sealed record ResultadoMes(string Competencia, decimal Resultado, decimal Acumulado);

    /// <summary>
    /// Os três números numa fatura de cartão: o que está parado, o que ela pede, o que já tem.
    /// </summary>
    public sealed record TresNumerosCartao(
        decimal SaldoConta,
        FaturaCartao Fechada,
        decimal EmFormacao,
        bool TemMovimento,
        decimal AnterioresEmAberto = 0m,
        string InicioDaDividaIso = null,
        decimal PagamentoSobrando = 0m,
        decimal CreditoDosCiclos = 0m,
        decimal CreditoDaAbertaUsado = 0m,
        decimal PagamentoAgendadoContado = 0m,
        decimal PagamentoAgendadoDepois = 0m)
    {
        /// <summary>A fatura fechada inteira (quando há) mais o que já veio em dívidas antigas.</summary>
        public decimal DividaFechada => AnterioresEmAberto + (Fechada?.EmAberto ?? 0m);

        /// <summary>
        /// O que PAGAR, de fato: a dívida fechada menos o pagamento agendado para depois, nunca negativo.
        /// </summary>
        public decimal APagarAgora => Math.Max(0m, DividaFechada - PagamentoAgendadoDepois);
    }

}
