using System.Text;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// Monta o DOCUMENTO DE PAPEL a partir do espelho (EspelhoDirpfService), no vocabulario neutro
/// de DocumentoDePapel. Esta classe so DECIDE O CONTEUDO - os avisos de escopo, as linhas e o
/// total de cada ficha e a legenda.
///
/// REGRA: valor SEM numero conhecido (ZeroEhSentinela) sai como «—», que NAO pode ser confundido
/// com R$ 0,00 (em DIRPF cada campo tem o seu zero; o BRABELIX nao sabe qual).
/// </summary>
public sealed class PapelDoEspelhoService
{
    private readonly EspelhoDirpfService _espelho;
    public PapelDoEspelhoService(EspelhoDirpfService espelho) => _espelho = espelho;

    /// <summary>Só o ANO - atalho para o espelho com os parâmetros padrão.</summary>
    public DocumentoDePapel Montar(int ano) => Montar(_espelho.Do(ano));

    public DocumentoDePapel Montar(EspelhoDirpf e)
    {
        var ano = e.Ano;
        var secoes = new List<SecaoDoPapel>();

        // Sem declaração no ano (ou com mais de uma): os valores abaixo são os INTEIROS, sem a
        // fração de quem declara, e o aviso diz isso antes das fichas.
        if (e.SemDeclaracao)
        {
            // Both cases reach this branch: zero declarations and more than one. Only the count
            // tells them apart, so the wording must not assume which one applies.
            var veioMaisDeUma = e.DeclaracoesNoAno > 1;
            // Inserted at position 0 so the warning prints before every section. The
            // household-scope check below is skipped when SemDeclaracao is set, so at most one
            // warning section is produced.
            secoes.Insert(0, new SecaoDoPapel("Aviso", [
                LinhaDoPapel.De(veioMaisDeUma
                    ? $"Há {e.DeclaracoesNoAno} declarações registradas para este ano"
                    : "Não há declaração registrada para este ano", "—")],
                Limpar(veioMaisDeUma
                    ? "Com mais de uma declaração neste ano a fração depende de QUEM declara, e o BRABELIX não escolhe por você. Enquanto houver mais de uma, os valores abaixo são os INTEIROS, SEM a sua fração — confira com o seu contador de quem é cada parte antes de transcrever."
                    : "As fichas abaixo saem do que você lançou, e não de uma declaração que você tenha aberto no BRABELIX. Os valores são os INTEIROS, SEM fração por declarante.")));
        }

        // O consolidado DA CASA NÃO pode ser impresso como se fosse o
        // espelho de uma declaração.
        if (e.Escopo?.EhDaCasa == true && !e.SemDeclaracao)
            secoes.Insert(0, new SecaoDoPapel("Aviso", [
                LinhaDoPapel.De("Consolidado de todas as pessoas", "—")],
                Limpar("Este resumo soma as pessoas da casa e não corresponde à declaração de nenhuma delas. Para transcrever, gere o espelho de cada declarante (escolha a pessoa em «De quem é o espelho»).")));

        foreach (var f in e.Fichas)
        {
            // Coluna do ano anterior só quando a ficha tem valor conhecido e alguma linha traz o
            // saldo de 31/12 do ano anterior.
            var comparar = !f.Vazia && !f.ZeroEhSentinela && f.Linhas.Any(l => l.ValorAnterior is not null);
            // The header row must have the same column count as the data rows: three columns when
            // comparing, two otherwise.
            var linhas = new List<LinhaDoPapel>
            {
                LinhaDoPapel.Titulo(comparar
                    ? ["descrição", $"31/12/{ano - 1}", $"31/12/{ano}"]
                    : ["descrição", "valor"]),
            };

            // An empty section still gets a single "—" row. When Parcial is set the items exist
            // but have no value, which must not read as "nothing was entered".
            if (f.Vazia)
                linhas.Add(LinhaDoPapel.De(
                    f.Parcial
                        ? $"({f.SemValor} item(ns) nesta ficha SEM VALOR conhecido — eles EXISTEM e o " +
                          "BRABELIX não sabe quanto valem; procure os valores antes de declarar)"
                        : "(esta ficha não tem lançamento neste ano)", "—"));
            else
            {
                foreach (var l in f.Linhas)
                {
                    // The detail is appended only when it has visible text, so a blank detail
                    // leaves no dangling " — ".
                    var desc = Limpar(l.Descricao) + (string.IsNullOrWhiteSpace(l.Detalhe) ? "" : " — " + Limpar(l.Detalhe));
                    linhas.Add(comparar
                        ? LinhaDoPapel.De(desc, l.ValorAnterior is { } anterior && anterior != 0 ? Exibir(anterior, f) : "—", Exibir(l.Valor, f))
                        : LinhaDoPapel.De(desc, Exibir(l.Valor, f)));
                }
                // A null previous value counts as 0 here. A sum of 0 prints "—", because zero is
                // not distinguishable from "no previous balance".
                var totalAnterior = comparar ? f.Linhas.Sum(l => l.ValorAnterior ?? 0) : 0;
                linhas.Add(LinhaDoPapel.Titulo(comparar
                    ? ["TOTAL DA FICHA", totalAnterior != 0 ? Exibir(totalAnterior, f) : "—", Exibir(f.Total, f)]
                    : ["TOTAL DA FICHA", Exibir(f.Total, f)]));
            }

            // Se ha itens SEM VALOR, a primeira coisa que a legenda diz e isso.
            var legendas = new List<string>();
            // The partial-total warning is added before the section's own caveat, so it is always
            // the first legend text.
            if (f.Parcial)
                legendas.Add($"ATENÇÃO: {f.SemValor} item(ns) desta ficha estão SEM VALOR conhecido — o " +
                             "total acima é PARCIAL, e transcrevê-lo como se fosse o total da sua declaração seria declarar a menos.");
            // A legenda que vai no recibo o usuario assina.
            if (!string.IsNullOrWhiteSpace(f.Ressalva))
                legendas.Add(Limpar(f.Ressalva));

            // A null legend, not an empty string, means the section has no legend.
            secoes.Add(new SecaoDoPapel($"{f.Codigo} - {Limpar(f.Nome)}", linhas,
                legendas.Count == 0 ? null : string.Join(" ", legendas)));
        }

        return new DocumentoDePapel(
            "BRABELIX - Resumo anual de IR (espelho)",
            $"Ano-calendário {ano}" + (e.Escopo is { } esc ? esc.EhDaCasa ? " · consolidado" : $" · {esc.Rotulo}" : ""),
            secoes);
    }

    // "—" no lugar de R$ 0,00 explicito quando a ficha nao tem valor conhecido: no DIRPF cada
    // campo tem o seu zero, e o BRABELIX nao sabe qual.
    private static string Exibir(decimal v, FichaEspelho f)
        => f.ZeroEhSentinela ? "—" : PapelService.Dinheiro(v);

    /// <summary>
    /// Troca por espaço os controles e o que nao cabe em 8 bits, mantendo a pontuacao
    /// tipografica usada no papel («», ·, –, —, aspas curvas e €).
    /// </summary>
    public static string Limpar(string s)
    {
        // The output is never longer than the input, since each char maps to exactly one char.
        // Trim then removes any spaces left by replaced characters at the ends.
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(c is '«' or '·' or '»' or '–' or '—' or '‘' or '’' or '“' or '”' or '€'
                ? c : c <= 0xFF && !char.IsControl(c) ? c : ' ');
        return sb.ToString().Trim();
    }
}
