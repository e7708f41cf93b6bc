using System.Globalization;
using Avalonia;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma barra do gráfico de pesos: um grupo, no seu peso e no do índice.</summary>
public sealed record LinhaDoGrupo(PesoDoGrupo Peso)
{
    // O trilho que o gráfico mede (a coluna onde as barras cabem).
    private const double Trilho = 320;

    // Abaixo desta diferença de peso as duas barras contam como iguais.
    private static readonly decimal LimiarVisivel = 0.0005m;

    public string Grupo => GrupoDoIpca.Rotulo(Peso.Grupo);

    public string GastoFmt => Peso.Gasto.ToString("C2", Br);

    public string SeuPesoFmt => Peso.Peso.ToString("P1", Br);
    public string PesoOficialFmt => Peso.PesoOficial is { } o ? o.ToString("P1", Br) : "—";
    public string VariacaoFmt => Peso.AcumuladoDoGrupo.ToString("P2", Br);
    public string ContribuicaoFmt => Peso.Contribuicao.ToString("P2", Br);

    // O texto SÓ aparece quando as duas barras divergem de fato.
    public string ContrasteFmt
    {
        get
        {
            if (Peso.PesoOficial is not { } oficial) return "";
            // The test uses the raw weights, not the rounded P1 text, so two weights less than
            // 0.0005 apart, such as 0.1203 and 0.1207, show no contrast even though the formatted
            // text could differ.
            if (Math.Abs(Peso.Peso - oficial) < LimiarVisivel) return "";
            return Peso.Peso > oficial
                ? $"pesa mais em você do que no país ({SeuPesoFmt} × {PesoOficialFmt})"
                : $"pesa menos em você do que no país ({SeuPesoFmt} × {PesoOficialFmt})";
        }
    }

    public bool TemContraste => ContrasteFmt.Length > 0;

    // As duas larguras são medidas em pixel, na mesma escala do trilho.
    public double LarguraSeuPeso => Math.Round(
        (double)Math.Clamp(Peso.Peso, 0m, 1m) * Trilho, 1);

    /// <summary>
    /// The official weight is drawn as a left margin on the same scale, so its marker lines up with
    /// the end of the personal bar when the two are equal. A missing official weight puts the
    /// marker at 0.
    /// </summary>
    public Thickness MargemOficial => new(Math.Round(
        (double)Math.Clamp(Peso.PesoOficial ?? 0m, 0m, 1m) * Trilho, 1), 0, 0, 0);

    /// <summary>
    /// A hierarquia que explica este grupo, ou «null» se não houver.
    /// </summary>
    public ArvoreDoGrupo? Arvore { get; init; }

    public bool TemArvore => Arvore is not null;

    private static readonly CultureInfo Br = new("pt-BR");
}
