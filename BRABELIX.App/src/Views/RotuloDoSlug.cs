/*
 * Turns fixed schema slugs into Portuguese display labels through one static lookup table. Convert
 * sends strings straight to De, and sends enums by their names. A slug missing from the table is
 * shown as is, and null becomes an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace BRABELIX.App.Views;

/// <summary>
/// Rotulo dos codigos fixos do schema: o SLUG existe para o codigo, o
/// usuario le PORTUGUES. Aplica-se a enums de valor fixo (classe de ativo, tipo de transacao) e aos
/// tratamentos de isencao. Slug sem rotulo na tabela aparece como esta.
/// </summary>
public sealed class RotuloDoSlug : IValueConverter
{
    /// <summary>
    /// The converter keeps no per-instance state, so bindings can share this single instance.
    /// </summary>
    public static readonly RotuloDoSlug Instancia = new();

    /// <summary>
    /// The comparison is ordinal, so it is case-sensitive: "CDB" misses the "cdb" key and passes
    /// through unchanged. A repeated key would silently overwrite the earlier label.
    /// </summary>
    static readonly Dictionary<string, string> Tabela =
        new(StringComparer.Ordinal)
        {
            ["rf"] = "Renda fixa",
            ["fundo"] = "Fundo",
            ["previdencia"] = "Previdência",
            ["cdb"] = "CDB",
            ["lci"] = "LCI",
            ["lca"] = "LCA",
            ["tesouro"] = "Tesouro Direto",
            ["rdb"] = "RDB",
            ["fundo_aberto"] = "Fundo aberto",
            ["outro"] = "Outro",
            ["aporte"] = "Aporte",
            ["rendimento"] = "Rendimento",
            ["resgate"] = "Resgate",
            ["ir_retido"] = "IR retido",
            ["come_cotas"] = "Come-cotas",
            ["acao"] = "Ação",
            ["fii"] = "FII",
            ["etf"] = "ETF",
            ["bdr"] = "BDR",
            ["nenhuma"] = "Nenhuma isenção",
            ["imovel_unico_440k"] = "Único imóvel, vendido por até R$ 440 mil",
            ["reinvest_180d"] = "Venda de imóvel com compra de outro em" +
                                " até 180 dias",
            ["pequeno_35k"] = "Bens de pequeno valor (vendas de até" +
                                " R$ 35 mil no mês)",
            ["pre"] = "Prefixado",
            ["pos_cdi"] = "Pós-fixado (CDI)",
            ["ipca"] = "IPCA +",
            ["selic"] = "SELIC",
            ["imovel"] = "Imóvel",
            ["movel"] = "Móvel",
            ["participacao"] = "Participação societária",
            ["pagar"] = "A pagar",
            ["receber"] = "A receber",
            ["recorrencia"] = "Recorrência",
            ["agenda"] = "Agenda",
            ["etiqueta"] = "Separa um valor para esta meta",
            ["medida"] = "Acompanha o patrimônio inteiro",
        };

    /// <summary>
    /// For example, "pos_cdi" gives "Pós-fixado (CDI)", "xyz" gives "xyz", and null gives "".
    /// </summary>
    public static string De(string? slug) =>
        slug is not null && Tabela.TryGetValue(slug, out var r) ? r : slug ?? "";

    /// <summary>
    /// The enum member name is looked up exactly, so a member named Aporte misses the "aporte" key
    /// and shows as "Aporte". Values of other types are returned untouched.
    /// </summary>
    public object? Convert(object? value, Type targetType,
        object? parameter, CultureInfo culture) =>
        value is string s
            ? De(s)
            : value is Enum e
                ? De(e.ToString())
                : value;

    /// <summary>
    /// The label is never mapped back to its slug; the value is returned as given.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType,
        object? parameter, CultureInfo culture) => value;
}
