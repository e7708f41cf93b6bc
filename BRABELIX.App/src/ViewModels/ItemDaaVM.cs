using System.Globalization;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha do DAA para a tela: o lido, o ajuste e o efetivo, já formatados
/// (contagens sem casas decimais).</summary>

public sealed class ItemDaaVM
{
    public ItemDaaVM(ItemDaa i)
    {
        Item = i;
        // Counts are truncated toward zero by the int cast, so 2.7 shows as "2"; a null adjustment
        // shows as an empty string.
        AjusteTxt = i.Ajuste is not { } a ? "" : i.EhContagem ? ((int)a).ToString(Br) : a.ToString("N2", Br);
    }

    private static readonly CultureInfo Br = new("pt-BR");
    public ItemDaa Item { get; }

    public string Campo => Item.Campo;

    public string Rotulo => Item.Rotulo;

    public string LidoFmt => Item.EhContagem ? ((int)Item.Lido).ToString(Br) : Item.Lido.ToString("N2", Br);

    public string Origem => Item.Origem;

    public string AjusteTxt { get; set; }

    public string EfetivoFmt => Item.EhContagem ? ((int)Item.Efetivo).ToString(Br) : Item.Efetivo.ToString("N2", Br);
}
