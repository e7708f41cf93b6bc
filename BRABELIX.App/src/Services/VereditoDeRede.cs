namespace BRABELIX.App.Services;

/// <summary>O que o diagnóstico de conexão concluiu sobre a rede e o servidor.</summary>
public enum VereditoDeRede { ServidorVivo, SemRede, PortalCativo, ServidorFora }
