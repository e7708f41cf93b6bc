using System.Text.Json.Serialization;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Contrato de financiamento (imovel rural, consignado, etc.). Pode ser
/// vinculado a um Bem (Imovel Rural) e/ou a uma Pessoa (consignado em folha).
/// </summary>
/// <param name="PessoaId">FK para Pessoa quando o contrato é feito com uma pessoa específica (ex: consignado em folha).</param>
/// <param name="SeguroMensal">Parcela fixa do seguro quando embutida (ex: PSDH do crédito rural).</param>
/// <param name="TipoCredor">Categoria do credor (banco_publico, banco_privado, cooperativa, assembleia, sindicato, fundo). Usado pela tela de Dívida para a aba Contratos.</param>
/// <param name="SaldoInformado">Saldo devedor consolidado informado pelo usuário (ex: "devedor hoje: R$X em Y data"). Quando preenchido, é a fonte para o valor atual da dívida no card sticky.</param>
/// <param name="SaldoInformadoEm">Data em que o SaldoInformado foi coletado (ISO yyyy-MM-dd), ex: data do documento. Usado para verificar atualidade.</param>
/// <param name="IndiceCorrecao">Índice de correção contratual, se aplicável (CDI, SELIC, IPCA, TR, FIXO-ACORDO, etc.). Usado para UI; cálculo efetivo de tendência herda do idioma.</param>
/// <param name="CorrecaoAte">Fim da faixa de correção contratual. Quando preenchido e ≤ hoje, o card sticky interrompe a projeção pós-saldo-informado e congela o valor.</param>
/// <param name="EncerradoEm">Data em que a dívida foi quitada/liquidada definitivamente (ISO yyyy-MM-dd). Quando preenchido, o card sticky exibe "Quitado em DD/MM/AAAA" e o detalhe mostra marcador visual no timeline do último pagamento.</param>
/// <param name="DescontoNaQuitacao">Desconto concedido pelo credor na quitação antecipada (0.0-1.0; ex: 0.60 = 60% de desconto). Quando preenchido junto com EncerradoEm, o card sticky exibe tarja "REFINANCIADA" e o detalhe registra vínculo com novo contrato pela data. NULL = sem desconto/refinanciamento.</param>
public sealed record ContratoFinanciamento(
    long Id,
    long? BemId,
    string Descricao,
    string Sistema,
    decimal ValorFinanciado,
    int ParcelasTotal,
    string? Taxa,
    string DataInicio,
    bool GarantiaProprioBem,
    bool Ativa,
    string CriadoEm,
    long? PessoaId = null,
    decimal? SeguroMensal = null,
    decimal? TaxaAdmMensal = null,
    string? TipoCredor = null,
    decimal? SaldoInformado = null,
    string? SaldoInformadoEm = null,
    string? IndiceCorrecao = null,
    string? CorrecaoAte = null,
    string? EncerradoEm = null,
    decimal? DescontoNaQuitacao = null)
{
    /// <summary>
    /// Builds a contract that is always active, with Id 0 and an empty CriadoEm, so it carries no
    /// stored identity or creation time yet. SaldoInformado, SaldoInformadoEm, IndiceCorrecao,
    /// CorrecaoAte, EncerradoEm and DescontoNaQuitacao are always null here, so a new contract
    /// starts with no reported balance, no correction window and no settlement. Those fields can
    /// only be set through the primary constructor or a with-expression. Nothing here checks
    /// parcelasTotal or valorFinanciado, so zero or negative values are stored as given.
    /// </summary>
    public static ContratoFinanciamento Novo(string descricao, string sistema, decimal valorFinanciado, int parcelasTotal, string dataInicio, long? bemId = null, string? taxa = null, bool garantiaProprioBem = false, long? pessoaId = null, decimal? seguroMensal = null, decimal? taxaAdmMensal = null, string? tipoCredor = null)
        => new(0, bemId, descricao, sistema, valorFinanciado, parcelasTotal, taxa, dataInicio, garantiaProprioBem, Ativa: true, CriadoEm: "",
               PessoaId: pessoaId, SeguroMensal: seguroMensal, TaxaAdmMensal: taxaAdmMensal, TipoCredor: tipoCredor);
}

/// <summary>
/// Parcela de um contrato de financiamento. LancamentoId aponta para o
/// registro em Lancamento quando esta parcela é paga. OrigemId aponta para a
/// Parcela origem quando é reparcelamento de outro contrato (refinanciamento).
/// </summary>
/// <param name="Amortizacao">Parcela de amortização quando contrato usa PRICE (fixo) ou similar. NULL para contratos SAC (amortização constante) ou sem decomposição explícita no doc — nesse caso o sistema calcula via idioma.</param>
/// <param name="Juros">Parcela de juros explícita no doc. NULL → idioma calcula SaldoAtual × taxa/12.</param>
public sealed record Parcela(
    long Id,
    long ContratoId,
    int Numero,
    string Vencimento,
    decimal Valor,
    bool Pago,
    string? DataPagamento,
    long? LancamentoId,
    long? OrigemId,
    string CriadoEm,
    decimal? Amortizacao = null,
    decimal? Juros = null)
{
    /// <summary>
    /// Starts an unpaid instalment with no payment date, no linked Lancamento and no OrigemId, so
    /// it never marks a refinancing of another contract. Amortizacao and Juros stay null, which is
    /// the no-explicit-breakdown case their parameter docs describe.
    /// </summary>
    public static Parcela Nova(long contratoId, int numero, string vencimento, decimal valor)
        => new(0, contratoId, numero, vencimento, valor, false, null, null, null, "");
}
