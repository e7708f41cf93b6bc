namespace BRABELIX.App.Services;

/// <summary>Envelope assinado de parâmetros fiscais: o JSON e a sua assinatura em base 64.</summary>
public sealed record EnvelopeParametros(string PayloadJson, string AssinaturaB64);
