namespace BRABELIX.App.Services;

/// <summary>
/// Um arquivo gerado por uma exportação: o caminho, quantas linhas levou e o que ele é.
/// </summary>
public sealed record ArquivoExportado(string Caminho, int Linhas, string OQueE);
