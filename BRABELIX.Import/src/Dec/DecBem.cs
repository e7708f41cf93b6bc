namespace BRABELIX.Import.Dec;

/// <summary>
/// Um bem da ficha Bens e Direitos (registro 27 do .DEC), com as posições do leiaute de onde cada
/// campo sai. Os campos em branco ou zerados vêm <c>null</c>.
/// </summary>
/// <param name="Grupo">O grupo do bem (posições 1101-1102), vazio quando o campo não traz dois caracteres.</param>
/// <param name="Codigo">O código do bem (14-15).</param>
/// <param name="NoExterior">Se o bem está no exterior (16 = «1»).</param>
/// <param name="Pais">O código do país (17-19).</param>
/// <param name="Discriminacao">A discriminação (20-531).</param>
/// <param name="ValorAnterior">A situação em 31/12 do ano anterior (532-544).</param>
/// <param name="ValorAtual">A situação em 31/12 do ano-calendário (545-557).</param>
/// <param name="CpfCnpj">O CPF ou CNPJ ligado ao bem (1042-1055).</param>
/// <param name="Banco">O código do banco (1086-1088).</param>
/// <param name="Agencia">A agência (1023-1026).</param>
/// <param name="Conta">A conta (1104-1123).</param>
/// <param name="DigitoDaConta">O dígito da conta (1040-1041), só quando há conta.</param>
/// <param name="Indicador">A marca da posição 1144 («1»).</param>
/// <param name="Complemento">O campo das posições 1145-1164.</param>
/// <param name="DoDependente">Se o bem é de um dependente (1089 = «D»).</param>
/// <param name="CpfDoDependente">O CPF do dependente (1090-1100), só quando o bem é dele.</param>
/// <param name="Matricula">A matrícula do imóvel (933-962).</param>
/// <param name="Renavam">O RENAVAM do veículo (1056-1085).</param>
/// <param name="DataDeAquisicaoIso">A data de aquisição (897-904), aaaa-mm-dd.</param>
/// <param name="LucroNoExterior">O rendimento ou lucro com sinal (1186-1198), só do bem no exterior.</param>
/// <param name="ImpostoPagoNoExterior">O imposto pago no exterior (1199-1211), só do bem no exterior.</param>
public sealed record DecBem(
    string Grupo,
    string Codigo,
    bool NoExterior,
    string Pais,
    string Discriminacao,
    decimal ValorAnterior,
    decimal ValorAtual,
    string? CpfCnpj,
    string? Banco,
    string? Agencia,
    string? Conta,
    string? DigitoDaConta,
    bool Indicador,
    string? Complemento,
    bool DoDependente,
    string? CpfDoDependente,
    string? Matricula,
    string? Renavam,
    string? DataDeAquisicaoIso,
    decimal? LucroNoExterior,
    decimal? ImpostoPagoNoExterior);

/// <summary>Uma dívida ou ônus real (registro 28 do .DEC).</summary>
public sealed record DecDivida(
    string CodigoTipoDivida,
    string Discriminacao,
    decimal ValorAnoAnterior,
    decimal ValorAtual,
    decimal PagamentosNoAno);

/// <summary>
/// O prejuízo a compensar da ficha de Renda Variável: o saldo do último mês lido das operações
/// comuns (caixa e bolsa) e dos fundos imobiliários, os meses de onde saíram e se os meses
/// encadearam.
/// </summary>
public sealed record DecPrejuizoRv(
    decimal SaldoCaixa,
    decimal SaldoBolsa,
    decimal SaldoFii,
    int MesComum,
    int MesFii,
    bool Encadeado);
