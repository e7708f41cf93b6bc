namespace BRABELIX.Contracts;

/// <summary>R13: Cenário do núcleo de transferências (M10).</summary>
public sealed record CenarioTransferencia(M10Tipo Tipo, M10Contas Contas, bool MetaVinculada, M10Edicao Edicao, decimal Valor, string Caso = "");

/// <summary>R13: Resultado do núcleo de transferências (M10).</summary>
public sealed record ResultadoTransferencia(decimal PernaOrigem, decimal PernaDestino, bool SomaZero);

/// <summary>R13: Cenário do reprocessamento de edição passada (M11).</summary>
public sealed record CenarioReprocessamento(M11FonteEditada FonteEditada, M11TipoEdicao TipoEdicao, M11AnoAfetado AnoAfetado, M11LoteConsumido LoteConsumido, M11FlipStatus FlipStatus, bool ArrastoAfetado, string Caso = "");

/// <summary>R13: Resultado do reprocessamento de edição passada (M11).</summary>
public sealed record ResultadoReprocessamento(decimal Computado, decimal Declarado, int ObrigacoesDelta, bool Bloqueado);

/// <summary>R13: Cenário do patrimônio com cadeia anual (M12).</summary>
public sealed record CenarioCadeiaPatrimonial(M12TipoAtivo TipoAtivo, M12EventoAno EventoAno, M12AnosHistorico AnosHistorico, M12Declarante Declarante, decimal ValorBase, string Caso = "");
