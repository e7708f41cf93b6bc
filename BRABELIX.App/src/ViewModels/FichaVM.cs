namespace BRABELIX.App.ViewModels;

using System.Globalization;
using BRABELIX.App.Services;

/// <summary>
/// O espelho da receita federal por ficha: texto pronto, sem tornar vazio em número.
/// <para>«—» quando a ficha está vazia ou quando o zero é o sentinela do importador.
/// A ficha parcial mostra a contagem dos itens sem valor.</para>
/// <see cref="TemAnterior"/>, <see cref="RotuloAnterior"/> e
/// <see cref="RotuloValor"/> governam a coluna «Ano anterior» da tela.
/// <see cref="Grade"/> traz o mês a mês das fichas de renda variável; as fichas de
/// valor único seguem pela lista.
/// </summary>
public sealed record FichaVM(FichaEspelho F, int Ano = 0)
{
    /// <summary>
    /// The pt-BR culture makes N2 print 1234.5 as "1.234,50" whatever the machine's culture is.
    /// </summary>
    static readonly CultureInfo Br = new("pt-BR");

    public string Nome => F.Nome;

    public string Codigo => F.Codigo;

    /// <summary>
    /// Quando a ficha não é de dinheiro, nenhuma linha dela é: a tela não parte
    /// o número em reais e centavos. Na ficha de dinheiro, as linhas vão como vieram.
    /// </summary>
    public IReadOnlyList<LinhaFicha> Linhas => F.ValorEhDinheiro
        ? F.Linhas
        : F.Linhas.Select(l => l with { ValorEhDinheiro = false }).ToList();

    /// <summary>
    /// O total da ficha. O sentinela do importador (0) sai como «—»: não é dinheiro.
    /// Na ficha parcial, o total leva «(INCOMPLETO)».
    /// </summary>
    public string TotalFmt => F.Vazia || F.ZeroEhSentinela
        ? "—"
        : F.Total.ToString("N2", Br) + (F.Parcial ? " (INCOMPLETO)" : "");

    public bool Vazia => F.Vazia;

    /// <summary>Item sem valor conhecido: o total é INCOMPLETO, e a
    /// contagem (<see cref="MensagemVazia"/>) diz quantos itens.</summary>
    public bool Parcial => F.Parcial;

    /// <summary>
    /// A frase do vazio: na ficha parcial, a contagem dos itens sem valor;
    /// senão, «nada a declarar».
    /// </summary>
    public string MensagemVazia => F.Parcial
        ? $"{Plural.De(F.SemValor, "item", "itens")} em «{F.Nome}» sem valor conhecido: procure os valores antes de declarar."
        : $"Nada a declarar em «{F.Nome}» neste ano.";

    public string Ressalva => F.Ressalva ?? "";

    /// <summary>O total sem o «INCOMPLETO» do parcial.</summary>
    public string TotalCurto => F.Vazia || F.ZeroEhSentinela
        ? "—"
        : F.Total.ToString("N2", Br);

    /// <summary>Há ressalva a mostrar.</summary>
    public bool TemRessalva => !string.IsNullOrWhiteSpace(F.Ressalva);

    /// <summary>Vazia e sem item pendente: a ficha vazia de verdade.</summary>
    public bool VaziaECompleta => F.Vazia && !F.Parcial;

    /// <summary>O código entre parênteses não vai no rodapé da ficha (v350).</summary>
    public string CodigoTxt => "";

    /// <summary>A coluna do ano anterior só existe onde alguma linha traz o que
    /// transcrever dele.</summary>
    public bool TemAnterior => F.Linhas.Any(l => !string.IsNullOrWhiteSpace(l.ValorAnteriorFmt));

    /// <summary>O rótulo da coluna do ano anterior, derivado do ano.
    /// Sem ano, cai no rótulo genérico.</summary>
    public string RotuloAnterior => Ano > 0 ? $"31/12/{Ano - 1}" : "Ano anterior";

    /// <summary>O rótulo da coluna principal: «Valor» onde não há ano anterior;
    /// com ele, 31/12 do ano, ou «Ano» quando não há ano.</summary>
    public string RotuloValor => !TemAnterior ? "Valor" : Ano > 0 ? $"31/12/{Ano}" : "Ano";

    /// <summary>A grade mês a mês das fichas de renda variável: null nas fichas de
    /// valor único (<see cref="EhRendaVariavel"/> falso), que a tela mostra pela lista.</summary>
    public GradeRv? Grade { get; init; }

    /// <summary>
    /// A grid on an empty form does not count, so an empty form always falls through to the empty
    /// message.
    /// </summary>
    public bool EhRendaVariavel => Grade is not null && !F.Vazia;

    /// <summary>A lista dos bens da ficha: null nas fichas de linha única
    /// (<see cref="EhBens"/> falso), que a tela mostra pela lista.</summary>
    public IReadOnlyList<LinhaDeBem>? Bens { get; init; }

    public bool EhBens => Bens is not null && !F.Vazia;

    /// <summary>Ficha com valor que não é grade nem lista de bens.</summary>
    public bool EhTabelaGenerica => !F.Vazia && Grade is null && Bens is null;

    /// <summary>Os rótulos das colunas de situação no ano anterior e no ano.</summary>
    public string RotuloSituacaoAnterior => Ano > 0 ? $"Situação em 31/12/{Ano - 1}" : "Situação no ano anterior";

    public string RotuloSituacaoAtual => Ano > 0 ? $"Situação em 31/12/{Ano}" : "Situação no ano";
}
