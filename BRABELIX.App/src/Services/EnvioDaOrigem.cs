namespace BRABELIX.App.Services;

/// <summary>Como terminou o envio da origem declarada na primeira abertura.</summary>
public enum EnvioDaOrigem { Gravada, Recusada, SemResposta, SemTeste }
