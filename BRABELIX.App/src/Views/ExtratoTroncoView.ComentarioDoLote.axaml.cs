using Avalonia.Controls;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Views;

/// <summary>
/// Extrato detalhado do tronco de um lote (OPS-008 Frente B). Exibe uma linha
/// por tarefa com identificação, unidades/miolos e ações — tornando auditável
/// o cálculo do resumo (somatórios). A tabela usa uma coluna de largura fixa
/// e célula alinhada ao texto para não gerar overflow no layout.
/// </summary>
public partial class ExtratoTroncoView : UserControl
{
}
