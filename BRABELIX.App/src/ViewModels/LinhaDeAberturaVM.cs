/*
 * Wraps one ItemDeAbertura as a list row: its fields as display text, a single status word and a
 * flag for expanding details.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

public sealed class LinhaDeAberturaVM : ObservableObject
{
    public LinhaDeAberturaVM(ItemDeAbertura i) => I = i;
    public ItemDeAbertura I { get; }

    public string Tipo => I.Tipo;
    public string Descricao => I.Descricao;
    public string Conta => I.Conta;
    public string ValorFmt => I.Valor.ToString("N2", Br);
    /// <summary>
    /// The flags are checked in order, so an item marked both as a possible duplicate and as linked
    /// shows "possível duplicidade".
    /// </summary>
    public string Estado => I.PossivelDuplicidade ? "possível duplicidade"
        : I.ConfiraComADeclaracao ? "conferir à mão"
        : I.Ligado ? "ligado" : "não ligado";
    public string Situacao => I.Situacao;

    /// <summary>Identifica a linha para quem chama de fora, sem precisar comparar texto de linguagem: tipo, conta e descrição.</summary>
    public string Chave => $"{I.Tipo}|{I.ContaId}|{I.Descricao}";

    private bool _detalhes;
    public bool DetalhesAbertos { get => _detalhes; set => SetProperty(ref _detalhes, value); }

    private static readonly CultureInfo Br = new("pt-BR");
}
