using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Catálogo de instituições financeiras (BCB), somente leitura na v1
/// (O relatório final §7.5; PS-027.md — seção 1).
/// </summary>
public sealed record Instituicao(
    long Id, string? Ispb, string? Codigo, string NomeCurto, string Nome,
    bool Compe, string? Pais, string Origem, string? InicioOperacao)
{
    /// <summary>Início de operação na tela (dd/MM/aaaa).</summary>
    public string? InicioFmt => BRABELIX.Vocabulario.DataDoDominio.ParaTela(InicioOperacao);

    /// <summary>Rótulo curto "108 · PicPay" (código · nome curto).</summary>
    public string Rotulo => (string.IsNullOrWhiteSpace(Codigo) ? "" : Codigo + " · ") + NomeCurto;
}
