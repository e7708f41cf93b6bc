namespace BRABELIX.App.Services;

// O catálogo dos grupos/códigos de Bens e Direitos que a escolha do cadastro oferece, com a
// condição de cada um para contar como aplicação financeira no exterior.
public sealed partial class DividendoDoExterior
{
    /// <summary>
    /// <see cref="CondicaoDoTipo.Nenhuma"/> para a maioria. <c>SoNaoControlada</c> é a condição
    /// dos 03.01/03.02/03.03/03.99: a participação controlada é bem, não aplicação financeira —
    /// mantida na lista, com a marca na descrição.
    /// </summary>
    public static readonly IReadOnlyList<TipoDoExterior> TiposDoExterior = new[]
    {
        new TipoDoExterior("03.01", "Ações (inclusive as listadas em bolsa), só a NÃO controlada: a controlada é bem, não aplicação financeira", CondicaoDoTipo.SoNaoControlada),
        new TipoDoExterior("03.02", "Quotas ou quinhões de capital, só a NÃO controlada: a controlada é bem, não aplicação financeira", CondicaoDoTipo.SoNaoControlada),
        new TipoDoExterior("03.03", "Holding patrimonial (só a NÃO controlada: a controlada é bem, não aplicação financeira)", CondicaoDoTipo.SoNaoControlada),
        new TipoDoExterior("03.99", "Outras participações societárias, só a NÃO controlada: a controlada é bem, não aplicação financeira", CondicaoDoTipo.SoNaoControlada),
        new TipoDoExterior("04.01", "Depósito em conta poupança (depósito remunerado)"),
        new TipoDoExterior("04.02", "Títulos públicos e privados sujeitos a tributação (inclusive certificados de depósito remunerados)"),
        new TipoDoExterior("04.05", "Ouro, ativo financeiro"),
        new TipoDoExterior("04.99", "Outras aplicações e investimentos (derivativos, seguros resgatáveis, capitalização, aposentadoria e outras)"),
        new TipoDoExterior("05.01", "Empréstimos concedidos (mútuo com devedor no exterior)"),
        new TipoDoExterior("05.02", "Crédito decorrente de alienação (só quando é empréstimo de dinheiro a devedor no exterior)", CondicaoDoTipo.SoEmprestimoDeDinheiro),
        new TipoDoExterior("05.99", "Outros créditos (só quando é empréstimo de dinheiro a devedor no exterior)", CondicaoDoTipo.SoEmprestimoDeDinheiro),
        new TipoDoExterior("06.01", "Depósito em conta-corrente ou conta pagamento (só a conta remunerada)", CondicaoDoTipo.SoRemunerada),
        new TipoDoExterior("06.99", "Outros depósitos à vista (só o depósito remunerado)", CondicaoDoTipo.SoRemunerada),
        new TipoDoExterior("07.99", "Fundos de investimento no exterior (Lei 14.754/2023, arts. 2º a 14)"),
        new TipoDoExterior("08.01", "Criptoativo Bitcoin (BTC), custodiado ou negociado no exterior"),
        new TipoDoExterior("08.02", "Outras criptomoedas (altcoins), custodiadas ou negociadas no exterior"),
        new TipoDoExterior("08.03", "Stablecoins, custodiadas ou negociadas no exterior"),
        new TipoDoExterior("08.10", "NFT (só quando representa outra aplicação financeira no exterior)", CondicaoDoTipo.SoSeRepresentaAplicacaoFinanceira),
        new TipoDoExterior("08.99", "Outros criptoativos, custodiados ou negociados no exterior"),
    };
}
