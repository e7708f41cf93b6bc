using System;
using System.Collections.Generic;

namespace BRABELIX.Data.Services;

/// <summary>
/// Índice de regras por palavra inicial: em vez de comparar cada linha contra
/// todas as regras do texto (O(n·m), que no balancete oficial dava bilhões de
/// comparações), só olha para as poucas regras que começam pela palavra dela.
/// 
/// O resultado é exatamente o mesmo — a mesma regra vence, na mesma ordem; só
/// se deixa de olhar onde a regra nunca poderia casar.
/// </summary>
public sealed class CandidatasPorPalavra
{
    /// <summary>
    /// Ordinal lookup means a line word reaches a bucket only if it equals the rule's first word
    /// exactly, so line keys need the same normalisation as rule keys.
    /// </summary>
    private readonly Dictionary<string, List<RegraDeCategoria>> _porPalavra = new(StringComparer.Ordinal);
    private readonly List<RegraDeCategoria> _sempre = new();

    public CandidatasPorPalavra(IEnumerable<RegraDeCategoria> regras)
    {
        foreach (var regra in regras)
        {
            // A chave já vem em caixa baixa e sem espaço repetido (o loader do
            // registro normaliza), então aqui basta separar.
            var palavras = regra.Chave.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Defensivo: chave vazia ou com espaço no meio (de um registro que
            // não passou pelo loader padrão). Vai para todas as linhas — o mais
            // lento, mas nunca deixa de casar.
            if (palavras.Length == 0 || !string.Equals(string.Join(' ', palavras), regra.Chave, StringComparison.Ordinal))
            {
                // Rejoining exposes irregular spacing: "posto  shell" splits to ["posto","shell"],
                // rejoins as "posto shell", differs, and lands here.
                _sempre.Add(regra);
                continue;
            }

            if (!_porPalavra.TryGetValue(palavras[0], out var lista))
                _porPalavra[palavras[0]] = lista = new List<RegraDeCategoria>();
            lista.Add(regra);
        }
    }

    /// <summary>
    /// As regras que podem casar com a linha dada: primeiro as que valem para
    /// todas as linhas, depois as de cada palavra distinta da linha, na ordem
    /// em que as palavras aparecem.
    /// </summary>
    public IEnumerable<RegraDeCategoria> Da(string chaveDaLinha)
    {
        foreach (var regra in _sempre) yield return regra;

        var vistas = new List<string>(8);
        // The method runs lazily, so a null line key throws here, after the _sempre rules were
        // already yielded.
        foreach (var palavra in chaveDaLinha.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each rule sits in one bucket only, so skipping a repeated word yields every rule at
            // most once per call.
            if (vistas.Contains(palavra)) continue;
            vistas.Add(palavra);

            if (!_porPalavra.TryGetValue(palavra, out var lista)) continue;
            foreach (var regra in lista) yield return regra;
        }
    }
}
