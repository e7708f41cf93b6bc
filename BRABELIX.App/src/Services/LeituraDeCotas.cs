using BRABELIX.Data;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>
/// A leitura das cotas da CVM, em voz: o que chegou, de que data era, e os fundos pedidos
/// que ficaram sem cota.
/// </summary>
public sealed record LeituraDeCotas(
    string DataPedida,
    string? DataUsada,
    bool Excedeu,
    int Teto,
    int Novas,
    int Revisadas,
    int JaEstavam,
    IReadOnlyList<string> SemCota,
    string? Erro)
{
    /// <summary>
    /// Counts as a step back only when a date was actually used and it differs from the one asked
    /// for; with no date used the reading did not fall back.
    /// </summary>
    public bool Recuou => DataUsada is not null && DataUsada != DataPedida;
    public bool Gravou => Novas + Revisadas + JaEstavam > 0;

    public string Voz
    {
        get
        {
            // An error replaces the whole report, so counts and missing funds are never shown
            // alongside it.
            if (Erro is not null) return Erro;
            var data = DataUsada is null ? DataDoDominio.ParaTela(DataPedida)
                     : Recuou ? $"{DataDoDominio.ParaTela(DataUsada)} (pedido {DataDoDominio.ParaTela(DataPedida)}: a CVM não publicou naquele dia, usada a última cota anterior)"
                     : DataDoDominio.ParaTela(DataUsada);
            var s = $"Cotas da CVM de {data}: {Plural.De(Novas, "nova", "novas")}, {Plural.De(Revisadas, "revisada", "revisadas")}, {JaEstavam} já estava(m)";
            // The missing-fund note appears only when some requested fund had no price.
            if (SemCota.Count > 0) s += $" · {Plural.De(SemCota.Count, "fundo", "fundos")} SEM cota nesse bloco";
            return s + ".";
        }
    }
}
