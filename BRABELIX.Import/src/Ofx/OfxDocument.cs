namespace BRABELIX.Import.Ofx;

/// <summary>
/// O extrato lido, no formato normalizado de tudo que o BRABELIX importa: o OFX do banco e os
/// leitores de PDF, planilha e CSV devolvem este mesmo documento.
/// </summary>
/// <param name="BankId">O código do banco (BANKID), «CARTAO» na fatura, ou o do leitor que o montou.</param>
/// <param name="AcctId">O número da conta (ACCTID), quando o arquivo diz.</param>
/// <param name="Moeda">A moeda do extrato (CURDEF).</param>
/// <param name="LedgerBal">O saldo final que o arquivo informa (LEDGERBAL).</param>
/// <param name="DtStartIso">O início do período, aaaa-mm-dd.</param>
/// <param name="DtEndIso">O fim do período, aaaa-mm-dd.</param>
/// <param name="Transacoes">As movimentações lidas, na ordem do arquivo.</param>
/// <param name="Erros">O que não foi lido ou não fechou, em frases para a tela.</param>
public sealed record OfxDocument(
    string? BankId,
    string? AcctId,
    string? Moeda,
    decimal? LedgerBal,
    string? DtStartIso,
    string? DtEndIso,
    IReadOnlyList<OfxTransacao> Transacoes,
    IReadOnlyList<string> Erros)
{
    /// <summary>A aplicação automática no começo e no fim do período, quando o extrato a informa.</summary>
    public AplicacaoAutomaticaDoArquivo? AplicacaoAutomatica { get; init; }
}

/// <summary>
/// Uma movimentação do extrato (STMTTRN): valor com o sinal da conta, crédito positivo.
/// </summary>
/// <param name="Tipo">TRNTYPE: CREDIT, DEBIT ou o tipo que o banco mandou.</param>
/// <param name="DataIso">DTPOSTED, aaaa-mm-dd.</param>
/// <param name="Valor">TRNAMT.</param>
/// <param name="FitId">O identificador da movimentação, estável na releitura do mesmo arquivo.</param>
/// <param name="Memo">MEMO, a descrição.</param>
/// <param name="Documento">CHECKNUM, o número do documento.</param>
/// <param name="DataDoDocumentoIso">DTUSER: na fatura, a data do documento que a traz.</param>
/// <param name="Nome">NAME.</param>
/// <param name="RefNum">REFNUM.</param>
/// <param name="Sic">SIC, o código da atividade.</param>
/// <param name="PayeeId">PAYEEID.</param>
public sealed record OfxTransacao(
    string Tipo,
    string DataIso,
    decimal Valor,
    string FitId,
    string? Memo,
    string? Documento = null,
    string? DataDoDocumentoIso = null,
    string? Nome = null,
    string? RefNum = null,
    string? Sic = null,
    string? PayeeId = null)
{
    /// <summary>O valor veio ilegível: a linha aparece na prévia, mas não entra.</summary>
    public bool ValorInvalido { get; init; }
}

/// <summary>
/// O saldo da aplicação automática que o extrato informa no começo e no fim do período, à parte
/// do saldo da conta.
/// </summary>
public sealed record AplicacaoAutomaticaDoArquivo(string? DeIso, decimal? NoInicio, string? AteIso, decimal? NoFim);
