namespace BRABELIX.App.Services;

/// <summary>O canal de onde este exemplar recebe versões: o estável ou o de teste.</summary>
public enum CanalDeAtualizacao { Estavel, Teste }
