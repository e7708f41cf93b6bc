using System;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Meta do R-META-ALOCACOES — "quero ter X, por este motivo, até esta data". Não é reserva:
/// o que vale separado é a <see cref="MetaAlocacao"/>.
///
/// <para><b><c>Horizonte</c></b> (R-META-HORIZONTE): curto, médio ou longo. <c>HorizonteConfirmado</c> é verdadeiro
/// quando o horizonte foi informado; falso quando foi sugerido pelo objetivo ou pelo prazo até a data-alvo.</para>
///
/// <para><b><c>IndiceCorrecao</c></b> (R-META-INDICE): o índice com que a meta corrige o valor até a data-alvo;
/// <c>null</c> = sem correção. <c>IndiceConfirmado</c> marca o índice informado explicitamente.</para>
///
/// <para><b><c>AlvoEm</c></b>: data ISO do último registro do <see cref="Alvo"/>; <c>null</c> quando não há.</para>
/// </summary>
public sealed record Meta(
    long Id,
    string Nome,
    decimal Alvo,
    string? DataAlvo,
    string Horizonte,
    bool HorizonteConfirmado,
    string Tipo,
    string? EncerradaEm,
    string CriadoEm,
    string Objetivo = "outro",
    string? IndiceCorrecao = null,
    bool IndiceConfirmado = false,
    string? AlvoEm = null
)
{
    /// <summary>
    /// Cria a meta. Id 0/CriadoEm vazio — quem grava é o banco. Tipo default é etiqueta.
    /// <para>Sem <paramref name="horizonte"/>, o horizonte é sugerido pelo <paramref name="objetivo"/> e, na falta, pelo
    /// prazo até <paramref name="dataAlvoIso"/>; sem nenhum dos dois, lança <see cref="ArgumentException"/>.
    /// <c>HorizonteConfirmado</c> fica verdadeiro só quando o horizonte foi informado.</para>
    /// <para>Sem <paramref name="indice"/>, o índice de correção é sugerido pelo objetivo; <c>IndiceConfirmado</c> fica
    /// verdadeiro só quando o índice foi informado. <c>AlvoEm</c> recebe <paramref name="hojeIso"/>.</para>
    /// </summary>
    public static Meta Nova(string nome, decimal alvo, string hojeIso, string? dataAlvoIso = null, string? horizonte = null,
        string tipo = "etiqueta", string objetivo = "outro", string? indice = null) =>
        new(0, nome, alvo, dataAlvoIso,
            Horizonte: horizonte
                ?? SugestaoDoObjetivo.Horizonte(objetivo, dataAlvoIso, hojeIso)
                ?? HorizonteDaMeta.SugerirPorPrazo(dataAlvoIso, hojeIso)
                ?? throw new ArgumentException(
                    "Sem tipo e sem data-alvo não há horizonte a sugerir — diga o horizonte (curto/medio/longo). " +
                    "O BRABELIX não escolhe o prazo de ninguém.", nameof(horizonte)),
            HorizonteConfirmado: horizonte is not null,
            Tipo: tipo, EncerradaEm: null, CriadoEm: "", Objetivo: objetivo,
            IndiceCorrecao: indice ?? SugestaoDoObjetivo.Indice(objetivo),
            IndiceConfirmado: indice is not null, AlvoEm: hojeIso);

    /// <summary>
    /// A meta com o índice de correção escolhido pelo usuário (R-META-INDICE); liga <c>IndiceConfirmado</c>.
    /// </summary>
    public Meta ComIndiceConfirmado(string? indice) =>
        this with { IndiceCorrecao = indice, IndiceConfirmado = true };

    /// <summary>
    /// A meta com o horizonte confirmado pelo usuário (R-META-HORIZONTE); liga <c>HorizonteConfirmado</c>.
    /// </summary>
    public Meta ComHorizonteConfirmado(string horizonte) =>
        this with { Horizonte = horizonte, HorizonteConfirmado = true };

    /// <summary>Se a meta aparece na projeção global, conforme o seu horizonte (R-META-2).</summary>
    public bool EntraNaProjecao => HorizonteDaMeta.EntraNaProjecao(Horizonte);
}
