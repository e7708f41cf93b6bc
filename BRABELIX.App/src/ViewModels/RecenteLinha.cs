namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da lista de recentes: caminho, nome e se o arquivo ainda está lá.</summary>
public sealed record RecenteLinha(string Caminho, string Nome, bool Existe)
{
    /// <summary>O anúncio da linha para o leitor de tela.</summary>
    public string NomeAcessivel => Rotulo;

    /// <summary>Título da linha — se o arquivo sumiu do disco, a própria linha o diz.</summary>
    public string Rotulo => Existe ? Nome + " — " + Caminho : Nome + " — " + Caminho + "  (ARQUIVO NÃO ESTÁ MAIS LÁ)";
}
