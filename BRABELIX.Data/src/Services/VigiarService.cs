using System.Text.Json;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Como está um item vigiado num mês: quanto gastou, qual é o gasto normal e quantos meses
/// entraram nesse normal.
/// </summary>
public sealed record SituacaoVigiada(ItemVigiado Item, decimal Gasto, decimal Normal, int MesesNoNormal)
{
    /// <summary>O gasto passou do teto.</summary>
    public bool Passou => Item.Teto is decimal teto && Gasto > teto;

    /// <summary>Ainda não passou, mas já chegou a 80% do teto.</summary>
    public bool Perto => Item.Teto is decimal teto && !Passou && teto > 0m && Gasto >= teto * 0.8m;

    /// <summary>O gasto está mais de 20% acima do normal.</summary>
    public bool AcimaDoNormal => MesesNoNormal > 0 && Normal > 0m && Gasto > Normal * 1.2m;

    /// <summary>Quanto falta até o teto; nulo quando não há teto.</summary>
    public decimal? Falta => Item.Teto is decimal teto ? teto - Gasto : null;
}

/// <summary>
/// 'Vigiar' — a pessoa escolhe o que quer vigiar: uma categoria do plano, ou um estabelecimento
/// (o rótulo que o banco deu para o gasto — 'Ifood', 'Farmacia XPTO', a loja da esquina).
///
/// <para>A lista fica nas preferências.</para>
/// </summary>
public sealed class VigiarService
{
    private const string Chave = "vigiar.lista";
    private readonly SqliteConnection _c;
    private readonly OrcamentoService _orc;
 
    /// <summary>Tamanho máximo da descrição aceita para vigiar um estabelecimento.</summary>
    public const int TamanhoMaximoDoNome = 80;
 
    public VigiarService(SqliteConnection c)
    {
        BRABELIX.Data.Domain.DataMapping.Ensure();
        _c = c;
        _orc = new OrcamentoService(c);
    }
 
    public IReadOnlyList<ItemVigiado> Lista()
    {
        string pref = new PreferenciaRepository(_c).Obter(Chave);
        if (string.IsNullOrWhiteSpace(pref))
        {
            return [];
        }
        try
        {
            // Teto is kept as invariant-culture text, matching Gravar, so the decimal separator
            // never depends on the device locale.
            return (JsonSerializer.Deserialize<List<Gravado>>(pref) ?? []).Select(g => new ItemVigiado(g.Tipo, g.Alvo, g.Nome, g.Teto is null
                ? null
                : decimal.Parse(g.Teto, System.Globalization.CultureInfo.InvariantCulture))).ToList();
        }
        catch (JsonException)
        {
            return []; // um valor antigo estragado não é erro: sem lista, nada quebra
        }
    }
 
    private void Gravar(IEnumerable<ItemVigiado> itens) => new PreferenciaRepository(_c).Definir(Chave, JsonSerializer.Serialize(
        itens.Select(i => new Gravado(i.Tipo, i.Alvo, i.Nome, i.Teto?.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList()));
 
    /// <summary>
    /// The id goes in as invariant text because Gasto parses Alvo back with the invariant culture.
    /// </summary>
    public ItemVigiado VigiarCategoria(long categoriaId, string nome, decimal? teto) => Por(new ItemVigiado("categoria", categoriaId.ToString(System.Globalization.CultureInfo.InvariantCulture), nome, teto));

    /// <summary>
    /// Vigiar um estabelecimento recusa descrições sem nenhuma letra ou mais longas que
    /// <see cref="TamanhoMaximoDoNome"/>; nesses casos devolve nulo e nada é gravado.
    /// </summary>
    public ItemVigiado VigiarEstabelecimento(string descricao, decimal? teto)
    {
        string alvo = SugestoesDosDozeMeses.Normalizar(descricao);
        // Normalizar gives the key that Gasto later matches against the statement, while the
        // length cap applies to the raw text with its spaces trimmed.
        if (!alvo.Any(char.IsLetter) || (descricao ?? "").Trim().Length > TamanhoMaximoDoNome)
        {
            // sem nenhuma letra, ou maior que o cap de exibição: não é nome de gente
            return null;
        }
        return alvo.Length == 0 ? null
            : Por(new ItemVigiado("estabelecimento", alvo, BRABELIX.Data.Services.ResumoDoMesService.Exibir(alvo), teto));
    }
 
    private ItemVigiado Por(ItemVigiado novo)
    {
        // One entry per pair of Tipo and Alvo: watching the same target again replaces its name
        // and teto and moves it to the end of the list.
        List<ItemVigiado> lista = Lista().Where(i => i.Tipo != novo.Tipo || i.Alvo != novo.Alvo).ToList();
        lista.Add(novo);
        Gravar(lista);
        return novo;
    }
 
    /// <summary>
    /// Removing a pair that is not in the list rewrites the same list.
    /// </summary>
    public void Deixar(string tipo, string alvo) =>
        Gravar(Lista().Where(i => i.Tipo != tipo || i.Alvo != alvo));
 
    /// <summary>
    /// Quanto cada item gastou num mês. O número de uma categoria é o realizado dela no plano; o de
    /// um estabelecimento é a soma das saídas com aquele nome.
    /// </summary>
    public decimal Gasto(ItemVigiado item, int ano, int mes)
    {
        if (item.Tipo == "categoria")
        {
            // The sign is flipped and floored at zero: a realizado of -350.40 gives 350.40, and
            // any positive realizado gives 0.
            return Math.Max(0m, -_orc.RealizadoDaCategoria(long.Parse(item.Alvo, System.Globalization.CultureInfo.InvariantCulture), ano, mes));
        }
        return new ResumoDoMesService(_c).SaidasDoLugar(item.Alvo, ano, mes);
    }
 
    /// <summary>
    /// A situação de cada item vigiado no mês pedido. O "normal" é a média dos meses com gasto
    /// entre os seis imediatamente anteriores; o mês pedido não entra nessa média.
    /// </summary>
    public IReadOnlyList<SituacaoVigiada> Situacao(int ano, int mes)
    {
        List<SituacaoVigiada> situacoes = [];
        // Each item costs seven Gasto calls: six earlier months plus the month asked for.
        foreach (ItemVigiado item in Lista())
        {
            decimal somatorio = 0m;
            int meses = 0;
            for (int n = 1; n <= 6; n++)
            {
                // The window crosses year boundaries: for March it goes back through September of
                // the year before.
                DateTime anterior = new DateTime(ano, mes, 1).AddMonths(-n);
                decimal g = Gasto(item, anterior.Year, anterior.Month);
                if (g <= 0m)
                {
                    continue; // um mês sem compra não diz nada sobre o gasto com esse item
                }
                somatorio += g;
                meses++;
            }
            // For earlier months of 300, 0 and 150, the 0 is skipped, so the normal is 450 / 2 =
            // 225.00 with MesesNoNormal = 2. With no month of spending the normal is 0, and
            // AcimaDoNormal stays false.
            situacoes.Add(new SituacaoVigiada(item, Gasto(item, ano, mes), meses == 0 ? 0m : decimal.Round(somatorio / meses, 2), meses));
        }
        return situacoes;
    }
 
    private sealed record Gravado(string Tipo, string Alvo, string Nome, string Teto);
 
    /// <summary>Um lançamento do extrato: o valor e a descrição que o banco deu.</summary>
    private sealed record LidoDoExtrato(string Valor, string Descricao);
}
