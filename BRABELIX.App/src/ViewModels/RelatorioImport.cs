using System.Collections.Generic;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O que uma leitura de extrato trouxe de volta — o sucesso, para a tela poder dizê-lo.
/// </summary>
/// <param name="Gravados">Quantos lançamentos entraram no livro.</param>
/// <param name="Pulados">Quantos foram descartados, e por quê (<see cref="Motivos"/>).</param>
/// <param name="Motivos">Um (ou mais) motivo por linha descartada.</param>
/// <param name="ParesAdotados">
/// Quantas vezes a conciliação achou um outro extrato do <strong>mesmo cartão</strong> e
/// adotou os dois de uma só vez.
/// Vem zero quando a leitura foi de um extrato só, ou quando nenhum par fechou.
/// </param>
/// <param name="OrigemId">
/// A origem assentada — o real <c>origens.id</c>, a trilha do lançamento. Vem
/// <see langword="null"/> só se a origem não chegou a gravar.
/// </param>
public sealed record RelatorioImport(
    int Gravados,
    int Pulados,
    IReadOnlyList<string> Motivos,
    int ParesAdotados = 0,
    long? OrigemId = null,
    int Categorizados = 0,
    int ParcelasCasadas = 0,
    int JaLancados = 0);
