using System.Globalization;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

/// <summary>Uma competência pedida pela rota: o ano, o mês e, quando a rota diz, de quem (sem id: sem dono).</summary>
public sealed record PedidoDeCompetencia(int Ano, int Mes, long? PessoaId, bool TemPessoa);

/// <summary>
/// A rota de uma tela aberta numa competência: <c>tela.x?comp=AAAA-MM&amp;pessoa=ID</c>. O que vem
/// depois do <c>?</c> viaja inteiro como o pedido do item (outras chaves, como <c>bem=</c>, seguem junto).
/// </summary>
public static class RotaComCompetencia
{
    public const string Tipo = "competencia";

    /// <summary>A rota da tela na competência; com <paramref name="temPessoa"/>, também de quem.</summary>
    public static string Montar(string rota, int ano, int mes, long? pessoaId, bool temPessoa)
        => $"{rota}?comp={ano:D4}-{mes:D2}"
           + (temPessoa ? "&pessoa=" + pessoaId?.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>A tela de DARFs na competência e na pessoa do DARF.</summary>
    public static string DoDarf(Darf d)
    {
        var comp = Competencia(d.Competencia) ?? (DateTime.Today.Year, DateTime.Today.Month);
        return Montar("tela.darf", comp.Ano, comp.Mes, d.PessoaId, true);
    }

    /// <summary>A rota sem o pedido e, quando ele traz uma competência legível, o item com ele.</summary>
    public static (string Rota, ItemSelecionado? Sobre) Ler(string rota)
    {
        var i = rota.IndexOf('?');
        if (i < 0) return (rota, null);
        var pedido = rota[(i + 1)..];
        var lido = LerPedido(pedido);
        return lido is null
            ? (rota[..i], null)
            : (rota[..i], new ItemSelecionado(Tipo, 0, $"{lido.Mes:D2}/{lido.Ano}", pedido));
    }

    /// <summary>A competência que o item traz; <c>null</c> sem item ou sem competência legível.</summary>
    public static PedidoDeCompetencia? LerPedido(ItemSelecionado? sobre)
        => sobre?.Pedido is { } pedido ? LerPedido(pedido) : null;

    private static PedidoDeCompetencia? LerPedido(string pedido)
    {
        (int Ano, int Mes)? comp = null;
        long? pessoa = null;
        var temPessoa = false;
        foreach (var par in pedido.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var j = par.IndexOf('=');
            if (j < 0) continue;
            var (chave, valor) = (par[..j], par[(j + 1)..]);
            if (chave == "comp") comp = Competencia(valor);
            else if (chave == "pessoa")
            {
                temPessoa = true;
                pessoa = long.TryParse(valor, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;
            }
        }
        return comp is { } c ? new PedidoDeCompetencia(c.Ano, c.Mes, pessoa, temPessoa) : null;
    }

    // "2024-03" (or a longer ISO date) gives (2024, 3).
    private static (int Ano, int Mes)? Competencia(string? texto)
        => texto is { Length: >= 7 }
           && int.TryParse(texto[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var ano)
           && int.TryParse(texto[5..7], NumberStyles.None, CultureInfo.InvariantCulture, out var mes)
           && mes is >= 1 and <= 12
            ? (ano, mes)
            : null;
}
