namespace BRABELIX.Import.Avenue;

/// <summary>
/// Um lançamento da conta em dólar (o extrato da Avenue em CSV ou PDF, a nota da Avenue, a nota e o
/// extrato do BTG nos EUA), já classificado.
/// </summary>
/// <param name="DataIso">A data do movimento, aaaa-mm-dd.</param>
/// <param name="LiquidacaoIso">A data da liquidação.</param>
/// <param name="Descricao">A descrição como veio no arquivo.</param>
/// <param name="ValorUsd">O valor em dólar, com o sinal do caixa (saída negativa).</param>
/// <param name="SaldoUsd">O saldo em dólar depois do lançamento.</param>
/// <param name="Tipo">A classificação do lançamento.</param>
/// <param name="Ticker">O ativo, quando o lançamento é de um.</param>
/// <param name="Quantidade">A quantidade negociada.</param>
/// <param name="PrecoUsd">O preço unitário em dólar.</param>
/// <param name="Ucits">Se o ativo é um ETF UCITS (de sede irlandesa, negociado em Londres).</param>
/// <param name="IdExterno">O identificador canônico, que faz do mesmo arquivo reenviado um duplicado.</param>
/// <param name="Arquivo">O nome do arquivo de onde veio.</param>
/// <param name="Ordem">A posição no arquivo, que desempata os lançamentos do mesmo dia.</param>
public sealed record LinhaAvenue(
    string DataIso,
    string LiquidacaoIso,
    string Descricao,
    decimal ValorUsd,
    decimal SaldoUsd,
    TipoAvenue Tipo,
    string? Ticker,
    decimal? Quantidade,
    decimal? PrecoUsd,
    bool Ucits,
    string IdExterno,
    string Arquivo,
    int Ordem);
