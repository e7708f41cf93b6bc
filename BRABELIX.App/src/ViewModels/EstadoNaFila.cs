namespace BRABELIX.App.ViewModels;

/// <summary>O estado de um arquivo na fila de importação; todo arquivo entra a importar.</summary>
public enum EstadoNaFila
{
    AImportar,
    AVez,
    Importado,
    Ignorado,
    Desfeito,
}
