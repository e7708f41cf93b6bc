namespace BRABELIX.App.ViewModels;

/// <summary>A falha ao gravar um arquivo (relatório, planilha, PDF) dita para a pessoa.</summary>
public static class MensagemDeArquivo
{
    public static string De(Exception e) => e switch
    {
        UnauthorizedAccessException => "o BRABELIX não tem permissão para gravar nessa pasta. Escolha outra pasta.",
        DirectoryNotFoundException => "a pasta escolhida não existe mais. Escolha outra pasta.",
        PathTooLongException => "o caminho do arquivo é longo demais. Escolha uma pasta mais curta ou um nome menor.",
        IOException => "o arquivo está aberto em outro programa ou o disco está cheio. Feche o arquivo e tente de novo.",
        _ => e.Message,
    };
}
