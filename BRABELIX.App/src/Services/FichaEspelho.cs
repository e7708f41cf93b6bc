using System.Collections.Generic;
using System.Linq;

namespace BRABELIX.App.Services;

/// <summary>
/// Uma ficha da DIRPF, com todas as linhas que a compõem.
/// </summary>
public sealed record FichaEspelho(string Nome, string? Codigo, IReadOnlyList<LinhaFicha> Linhas,
    int SemValor = 0, string? Ressalva = null, bool ValorEhDinheiro = true)
{
    /// <summary>O total da ficha.</summary>
    public decimal Total => Linhas.Sum(l => l.Valor);

    /// <summary>Ficha sem nenhuma linha.</summary>
    public bool Vazia => Linhas.Count == 0;

    /// <summary>
    /// Ficha em que parte dos valores ficou sem valor. <c>SemValor</c> conta
    /// as linhas; <c>Ressalva</c> diz por quê.
    /// </summary>
    public bool Parcial => SemValor > 0;

    /// <summary>
    /// Ficha em que o zero é sentinela, não valor declarado.
    /// </summary>
    public bool ZeroEhSentinela => !ValorEhDinheiro;

    /// <summary>
    /// As notas da linha de um bem: o grupo, o código e a localização gravados no bem (quando há) e a
    /// composição do custo no ano.
    /// </summary>
    public static string Notas((long id, string grupo, string? pais) meta, int ano, string? custoExplicado)
    {
        var partes = new List<string>();
        if (!string.IsNullOrEmpty(meta.grupo)) partes.Add(EspelhoDirpfService.LinhaDoCodigo(meta.grupo, meta.pais, null));
        if (!string.IsNullOrEmpty(custoExplicado)) partes.Add(custoExplicado + $" até 31/12/{ano}");
        return string.Join(" · ", partes);
    }
}
