using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>
///  Uma regra de categorização: chave, operador de comparação e filtros
///  opcionais de conta e de faixa de valor, apontando para uma categoria.
///
///  <para>Reproduz em memória o casamento e a especificidade das regras:
///  operador exato antes de «começa com», escopo por conta e valor igual
///  somando pontos.</para>
/// </summary>
public sealed record RegraDeCategoria(
    long Id,
    string Chave,
    string Operador,
    long? ContaId,
    string? Conta,
    decimal? ValorMin,
    decimal? ValorMax,
    long CategoriaId,
    string Categoria,
    bool CategoriaAtiva,
    bool CategoriaFiscal,
    string Nome,
    string Etiqueta,
    int Vezes,
    string AtualizadoEm,
    string CriadoEm,
    string? Natureza = null)
{
    /// <summary>Natureza da conta da regra, informada pelo chamador, ou null.</summary>
    public string? NaturezaDaConta { get; init; }

    /// <summary>Naturezas das contas, por id, para conferência com
    /// <see cref="NaturezaDaConta"/>.</summary>
    public IReadOnlyDictionary<long, string>? NaturezasDasContas { get; init; }

    /// <summary>Confere a natureza da conta da regra com a da conta informada;
    /// sem natureza, sem conta ou sem a conta na lista, a regra cabe.</summary>
    public bool CabeNaConta(long? contaId)
    {
        // A rule with no nature, or a line with no account, always fits.
        if (NaturezaDaConta == null || contaId is null)
            return true;
        // An account missing from the dictionary still fits here, unlike in DaNaturezaDaConta.
        if (NaturezasDasContas is not null &&
            NaturezasDasContas.TryGetValue((long)contaId, out var natConta))
            return natConta == NaturezaDaConta;
        return true;
    }

    /// <summary>Versão estrita de <see cref="CabeNaConta"/>: só pertence quando
    /// a natureza da conta é conhecida e coincide.</summary>
    public bool DaNaturezaDaConta(long? contaId)
    {
        if (NaturezaDaConta == null || contaId is null)
            return false;
        return NaturezasDasContas is not null &&
            NaturezasDasContas.TryGetValue((long)contaId, out var natConta) &&
            natConta == NaturezaDaConta;
    }
    /// <summary>Regra de chave exata, sem escopo de conta nem faixa de valor.</summary>
    public bool Simples => Operador == "e" && ContaId is null && ValorMin is null;
    /// <summary>Regra sem nenhum filtro além da chave (escopo todas, sem
    /// valor).</summary>
    public bool SoDescricao => ContaId is null && ValorMin is null;
    /// <summary>Faixa de valor presente e de um único valor (mínimo igual ao
    /// máximo).</summary>
    public bool ValorIgual => ValorMin is not null && ValorMin == ValorMax;
    /// <summary>Prioridade derivada do <b>grão do filtro</b>: operador, escopo
    /// por conta e faixa de valor.</summary>
    public int Pontos
    {
        get
        {
            // Examples: exact match + account + single value = 10+10+10 = 30, doubled to 60.
            // «comeca» + range = 2+5 = 7. Exact match + range = 10+5 = 15, not doubled.
            int PontosDoOperador() => Operador == "e" ? 10 :
                Operador == "comeca" ? 2 : 0;
            int p = PontosDoOperador();
            var simples = Operador == "e";
            if (ContaId is not null) p += 10;
            if (ValorMin is not null)
            {
                if (ValorIgual) p += 10;
                else { p += 5; simples = false; }
            }
            // Doubling applies only to the exact operator when there is no range of more than one
            // value.
            return simples ? p * 2 : p;
        }
    }


    /// <summary>
    ///  Casa uma <b>chave já normalizada</b> e a conta/valor da linha: chave
    ///  vazia não casa; escopo por conta e faixa de valor são eliminatórios.
    /// </summary>
    public bool Casa(string chaveDaLinha, long? contaId, decimal? valor)
    {
        // An empty key on either side never matches, so a blank rule cannot catch every line.
        if (string.IsNullOrEmpty(chaveDaLinha) || Chave.Length == 0) return false;
        bool casaChave = Operador switch
        {
            "e" => chaveDaLinha == Chave,
            "comeca" => chaveDaLinha == Chave || ComecaComPalavra(chaveDaLinha, Chave),
            _ => ContemPalavras(chaveDaLinha, Chave),
        };
        if (!casaChave) return false;

        // An account-scoped rule also rejects lines with no account.
        if (ContaId is { } rc && rc != contaId) return false;
        if (!CabeNaConta(contaId)) return false;

        // The range applies only when both bounds are set. It compares absolute values, so −50
        // fits 10..100, and a line with no value fails.
        if (ValorMin is { } lo && ValorMax is { } hi)
        {
            if (valor is null) return false;
            var abs = Math.Abs(valor.Value);
            if (abs < lo || abs > hi) return false;
        }
        return true;
    }

    /// <summary>Chave exata + espaço + resto (o <c>«chave »</c> do SQL).</summary>
    public static bool ComecaComPalavra(string linha, string chave) =>
        linha.Length > chave.Length && linha[chave.Length] == ' ' &&
        linha.StartsWith(chave, StringComparison.Ordinal);

    /// <summary>Chave como palavra inteira dentro da linha (o
    /// <c>' ' || linha || ' ' LIKE '% chave %'</c> do SQL).</summary>
    public static bool ContemPalavras(string linha, string chave)
    {
        if (chave.Length > linha.Length) return false;
        // Each search restarts one character past the previous hit. For "xpao pao" with key "pao",
        // the hit at 1 fails and the hit at 5 matches.
        for (int i = linha.IndexOf(chave, StringComparison.Ordinal);
             i >= 0;
             i = i + 1 > linha.Length - chave.Length ? -1 : linha.IndexOf(chave, i + 1, StringComparison.Ordinal))
        {
            int depois = i + chave.Length;
            // Only a space or the edge of the line counts as a word boundary.
            bool antesOk = i == 0 || linha[i - 1] == ' ';
            bool depoisOk = depois == linha.Length || linha[depois] == ' ';
            if (antesOk && depoisOk) return true;
        }
        return false;
    }
}
