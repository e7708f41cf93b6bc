using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>O que a ficha do termo entrega, ainda não salvo.</summary>
public sealed record EntradaDeTermo(
    string Ticker,
    long? ContaId,
    string Lado,
    decimal Quantidade,
    decimal PrecoTermo,
    string ContratacaoIso,
    string LiquidacaoIso,
    decimal? PrecoVista,
    decimal Custos,
    decimal Irrf,
    bool Conjugada);

/// <summary>O termo registrado, se foi gravado, e a frase que o acompanha.</summary>
public sealed record RegistroDeTermo(bool Gravou, string Frase, TermoContrato? Termo = null);
