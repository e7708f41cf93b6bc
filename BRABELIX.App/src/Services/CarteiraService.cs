using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>A situação de resgate de uma aplicação: o tipo de liquidez e o texto que a descreve.
/// </summary>
public sealed record SituacaoDeResgate(Liquidez Tipo, string Texto);

/// <summary>
/// Uma aplicação como a tela mostra: o aplicado, o líquido de hoje, o imposto previsto, o resgatável e a
/// situação de resgate.
/// </summary>
public sealed record LinhaDoPainel(long Id, decimal Aplicado, decimal LiquidoHoje, decimal? IrPrevisto,
    decimal? Resgatavel, SituacaoDeResgate Situacao);
