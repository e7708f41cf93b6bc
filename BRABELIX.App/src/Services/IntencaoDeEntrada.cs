namespace BRABELIX.App.Services;

/// <summary>O que a pessoa veio fazer na tela da base: nada escolhido, abrir, criar ou reabrir uma recente.</summary>
public enum IntencaoDeEntrada { Nenhuma, Abrir, Criar, Recentes }
