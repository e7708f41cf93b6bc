using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using Dapper;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>
    /// Um pedido já montado: o que fazer e o que dizer na linha.
    /// </summary>
    private sealed record PedidoNaFila(string Rotulo, Func<Task> Rodar, bool AbrePrevia, Action<string> Dizer, string Chave);

    /// <summary>A conta achada no banco, com o porquê e, se houver, de quem é.</summary>
    public sealed record MesmaContaAchada(long ContaId, string Nome, string Porque, string? DeQuem = null);
}
