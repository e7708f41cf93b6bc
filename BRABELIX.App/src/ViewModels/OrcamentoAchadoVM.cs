using BRABELIX.Data.Services;
using System.Globalization;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma linha do passo «Orçado»: o gasto recorrente achado no histórico, marcado ou não para virar
/// um número no orçamento. Nasce marcado a menos que o orçamento já conte com essa categoria
/// (<see cref="OrcamentoAchado.JaOrcado"/> preenchido).
/// </summary>
public sealed class OrcamentoAchadoVM : ViewModelBase
{
    private static readonly CultureInfo Br = new("pt-BR");
    private bool _marcado;

    public OrcamentoAchadoVM(OrcamentoAchado o)
    {
        O = o;
        // Categories that already have a budget start unmarked so they are not budgeted twice.
        _marcado = o.JaOrcado is null;
    }

    public OrcamentoAchado O { get; }

    // Marcada = vai para o orçamento.
    public bool Marcado
    {
        get => _marcado;
        set => SetProperty(ref _marcado, value);
    }

    public string Categoria => O.Categoria;

    // A média mensal — o número que vira o limite mensal.
    public string MediaFmt => O.Media.ToString("C2", Br) + " por mês";

    // O contexto do achado: em quantos meses a categoria apareceu, e se o orçamento já conta com ela.
    public string Detalhe => $"gasto em {O.MesesComGasto} dos últimos 6 meses"
                             + (O.JaOrcado is { } ja ? $" · já orçado: {ja.ToString("C2", Br)}" : "");
}
