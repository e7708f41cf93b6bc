namespace BRABELIX.App.Services;

/// <summary>
/// A versão nova baixada em segundo plano, à espera de reiniciar. Nesta versão a procura da
/// partida só avisa (Ajuda › Verificar atualização baixa e aplica), então nada fica pendente aqui.
/// </summary>
public static class AtualizacaoFundo
{
    /// <summary>Uma versão baixada em segundo plano ficou pronta para ser aplicada.</summary>
    public static event Action? AtualizacaoPronta;

    /// <summary>Há versão baixada esperando o reinício.</summary>
    public static bool PendenteReinicio => false;

    /// <summary>Aplica a versão baixada e reinicia; <c>false</c> quando não há o que aplicar.</summary>
    public static bool ReiniciarParaAtualizar()
        => false;
}
