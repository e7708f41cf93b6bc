namespace BRABELIX.App.Services;

/// <summary>
/// O que veio na resposta da rede: os bytes e o tipo declarado.
/// </summary>
public sealed record ImagemBaixada(byte[] Bytes, string? Tipo);
