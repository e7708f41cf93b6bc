namespace BRABELIX.Import.B3;

/// <summary>
/// Destino de uma linha do extrato B3 na importação.
/// </summary>
public enum DestinoB3
{
    /// <summary>Compra de ações à vista.</summary>
    Compra,

    /// <summary>Venda de ações à vista.</summary>
    Venda,

    /// <summary>Dividendo em dinheiro, sem JCP.</summary>
    Dividendo,

    /// <summary>Juros sobre capital próprio — o que a B3 entrega é o <i>bruto</i>; corta-se o IRRF a 15%.</summary>
    Jcp,

    /// <summary>Rendimento.</summary>
    Rendimento,

    /// <summary>
    /// Ignorado na importação: não é ativo do BRABELIX — direito de subscrição, fração, bonificação,
    /// desdobramento, ou uma opção (<c>Opção de Compra/Venda</c>), cuja venda e cujo exercício vêm na
    /// nota da corretora.
    /// </summary>
    Ignorado,

    /// <summary>Compra de criptomoeda.</summary>
    CriptoCompra,

    /// <summary>Venda de criptomoeda.</summary>
    CriptoVenda,

    /// <summary>Aporte em aplicação.</summary>
    AporteAplicacao,

    /// <summary>Resgate de aplicação.</summary>
    ResgateAplicacao,

    /// <summary>Imposto sobre aplicação.</summary>
    IrAplicacao,

    /// <summary>Posição de aplicação.</summary>
    PosicaoAplicacao,

    /// <summary>Aluguel de ações como doador.</summary>
    AluguelDoador,

    /// <summary>Aluguel de ações como tomador.</summary>
    AluguelTomador,

    /// <summary>Custódia B3.</summary>
    CustodiaB3,
}
