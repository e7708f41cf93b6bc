using System;
using System.Collections.Generic;
using System.Linq;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Um bem patrimonial — casa, terreno, participação societária —, e sua posição na Declaração de IR. A DIRPF
/// lista os bens em três grupos: imóveis, móveis e participações.
/// </summary>
public sealed record Bem(long Id, string Descricao, string? GrupoDirpf, string DataAquisicao, string Situacao, string? DataSaida, decimal? ValorSaida, long? OrigemId, string CriadoEm, decimal? ValorMercado = null, string? ValorMercadoEm = null, long? PessoaId = null, long? EmpresaId = null)
{
    /// <summary>Os três grupos da DIRPF (ficha «Bens e Direitos»).</summary>
    public static readonly IReadOnlyList<string> GruposDirpf = ["imovel", "movel", "participacao"];

    /// <summary>
    /// Builds an asset that is not yet stored: the Id and creation time stay unset, and it has no
    /// origin.
    /// </summary>
    public static Bem Novo(string descricao, string dataAquisicao, string? grupoDirpf = null, long? pessoaId = null, long? empresaId = null)
    {
        // A null group is allowed and means the asset has no group. Any other value must match one
        // of the three groups exactly, by case-sensitive string equality, or the call throws
        // before any record exists.
        if (grupoDirpf != null && !GruposDirpf.Contains(grupoDirpf))
        {
            throw new ArgumentException(
                $"Grupo da DIRPF «{grupoDirpf}» não existe — os grupos são {string.Join("/", GruposDirpf)} (ou nenhum). Nada foi criado.",
                nameof(grupoDirpf));
        }

        // New assets always start "ativo", so ExistiaEm counts them as owned from the purchase
        // date on.
        return new Bem(0, descricao, grupoDirpf, dataAquisicao, Situacao: "ativo", DataSaida: null, ValorSaida: null, OrigemId: null, CriadoEm: "",
                       PessoaId: pessoaId, EmpresaId: empresaId);
    }

    /// <summary>O valor do mercado, fotografado (com o carimbo do dia) — imóvel e participação na Declaração de IR declaram o que valem então.</summary>
    public Bem ComValorDeMercado(decimal valor, string emIso) => this with { ValorMercado = valor, ValorMercadoEm = emIso };

    /// <summary>Se o bem existia na época de <paramref name="corteIso"/> — comprado até essa data e ainda não vendido ali.</summary>
    public bool ExistiaEm(string corteIso)
        => string.CompareOrdinal(DataAquisicao, corteIso) <= 0
           && (Situacao == "ativo" || DataSaida is { Length: >= 10 } saida && string.CompareOrdinal(saida[..10], corteIso) > 0);
}
