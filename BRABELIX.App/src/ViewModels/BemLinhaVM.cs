using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Linha da lista de objetos de patrimônio — um BEM, com a sua política de custo.
/// </summary>
public sealed class BemLinhaVM
{
    /// <summary>O Bem inteiro — cadastro base para a política de custo editar.</summary>
    public Bem Bem { get; }

    public long Id => Bem.Id;
    public string Descricao => Bem.Descricao;

    /// <summary>Quem é o dono (nome da pessoa) — ou "sem pessoa" (revisão obrigatória).</summary>
    private readonly string? _pessoaNome;
    /// <summary>
    /// An empty name counts the same as null. SemPessoa checks PessoaId instead, so the two can
    /// disagree when an id has no name passed in.
    /// </summary>
    public string DeQuemE => string.IsNullOrEmpty(_pessoaNome) ? "sem pessoa — vincule" : $"de {_pessoaNome}";
    public bool SemPessoa => Bem.PessoaId is null;

    /// <summary>
    /// Grupo DIRPF — o rótulo traduzido do slug do grupo, não o slug cru.
    /// </summary>
    public string GrupoDirpf => Bem.GrupoDirpf is null
        ? "— sem grupo DIRPF"
        : Views.RotuloDoSlug.De(Bem.GrupoDirpf);

    public string DataAquisicao => Bem.DataAquisicao;
    public string Situacao => Bem.Situacao;

    /// <summary>Se o bem SAIU (vendido/alienado/baixado): tem data de saída.</summary>
    public bool TemSaida => Bem.DataSaida is { Length: >= 10 };

    /// <summary>"Vendido em dd/mm/aaaa" — a data exibida é ISO→BR.</summary>
    public string SaidaTxt => TextoDaSaida(Bem.Situacao, Bem.DataSaida);

    /// <summary>"Vendido em dd/mm/aaaa" a partir de uma situação e uma data ISO.</summary>
    public static string TextoDaSaida(string situacao, string? dataSaida)
    {
        // A null date becomes empty, and any text shorter than 10 characters yields "". Longer
        // text is cut as ISO yyyy-mm-dd, so "2023-07-15" under "Vendido" gives "Vendido em
        // 15/07/2023".
        string c = dataSaida ?? "";
        return c.Length >= 10 ? $"{situacao} em {c[8..10]}/{c[5..7]}/{c[0..4]}" : "";
    }

    public PoliticaCusto Politica { get; }

    /// <summary>Quantos pagamentos do bem compõem o custo.</summary>
    public int Componentes { get; }

    /// <summary>O custo declarável no fim do ano anterior.</summary>
    public string CustoAnteriorFmt { get; init; } = "0,00";

    /// <summary>O custo declarável na posição — a parte declarada do custo acumulado.</summary>
    public string CustoDeclaravelFmt { get; }

    /// <summary>O VALOR DO BEM INTEIRO, sem fração. O que entra na DECLARAÇÃO sai multiplicado pela <see cref="FracaoDeclarada"/>.</summary>
    public decimal CustoDoBemInteiro { get; }

    /// <summary>A fração do bem que o DECLARANTE informa neste ano.</summary>
    public decimal? FracaoDeclarada { get; }

    /// <summary>Rótulo da linha: o que ENTROU e o que se declara.</summary>
    public string CustoDeclaravelRotulo
    {
        get
        {
            // A row with zero payments gets the other label, so its count is never shown as "0
            // pagamentos".
            if (Componentes != 0)
            {
                string s = "Custo declarável (Bens e Direitos) — a soma de "
                         + Plural.De(Componentes, "pagamento", "pagamentos")
                         + " do bem (entrada, parcelas pagas, benfeitorias, impostos da compra), pela via única: entra o que foi pago e agrega ao custo";

                // P2 multiplies the fraction by 100, so 0.5 shows as 50,00%. CustoDoBemInteiro
                // here is the whole cost, not the declared share.
                s += FracaoDeclarada.HasValue
                    ? $" · A SUA PARTE ({FracaoDeclarada.Value.ToString("P2", Br)} de {CustoDoBemInteiro.ToString("N2", Br)})"
                    : " · valor do bem inteiro: nenhuma declaração deste ano diz a sua parte";

                return s;
            }
            return "Custo declarável (Bens e Direitos) — nenhum pagamento do bem lançado ainda (entrada, parcelas, benfeitorias)";
        }
    }

    /// <summary>O valor de mercado informado na edição do bem, com a data da avaliação.</summary>
    public string ValorGerencialFmt => Bem.ValorMercado.HasValue
        ? Bem.ValorMercado.Value.ToString("N2", Br) + " em " + DataDoDominio.ParaTela(Bem.ValorMercadoEm)
        : "não informado";

    /// <summary>A fração do bem declarada neste ano — ou um aviso, se o declarante ainda não informou.</summary>
    public string FracaoFmt => FracaoDeclarada.HasValue
        ? FracaoDeclarada.Value.ToString("P2", Br) + " — a SUA parte, declarada neste ano"
        : "não declarada neste ano";

    /// <summary>Se o bem está INCOMPLETO para a declaração: sem nenhum componente do custo lançado.</summary>
    public bool IncompletoParaDeclarar => Componentes == 0;

    /// <summary>O aviso na própria linha, quando o custo declarável não pode ser apurado.</summary>
    public string AvisoDeclaracao => IncompletoParaDeclarar
        ? "nenhum componente de custo lançado — o custo declarável não pode ser apurado"
        : "";

    /// <summary>
    /// This pt-BR culture sets the separators for every N2 and P2 string, so 1234.5 shows as
    /// 1.234,50. It is created once and shared by all rows.
    /// </summary>
    private static readonly CultureInfo Br = new CultureInfo("pt-BR");

    /// <summary>
    /// Only the optional arguments may be left out. Components at zero marks the row as incomplete
    /// for the return.
    /// </summary>
    public BemLinhaVM(Bem bem, decimal custoAcumulado, PoliticaCusto politica,
                      int componentes, decimal? fracaoDeclarada = null, string? pessoaNome = null,
                      bool saiuAteOCorte = false)
    {
        Bem = bem;
        Politica = politica;
        Componentes = componentes;
        _pessoaNome = pessoaNome;
        // This keeps the unscaled total. Only CustoDeclaravelFmt applies the fraction.
        CustoDoBemInteiro = custoAcumulado;        // o bem inteiro, sem fração
        FracaoDeclarada = fracaoDeclarada;
        // When saiuAteOCorte is true the displayed position is always 0,00, whatever the cost or
        // fraction. Without a fraction the whole cost is shown, e.g. 200000 × 0.5 gives 100.000,00
        // and 200000 with no fraction gives 200.000,00.
        CustoDeclaravelFmt = saiuAteOCorte
            ? 0m.ToString("N2", Br)                // saiu até o corte: nada na posição
            : (custoAcumulado * (fracaoDeclarada ?? 1m)).ToString("N2", Br);
    }

    /// <summary>Frase única para leitor de tela.</summary>
    public string NomeAcessivel =>
        $"{Descricao} · {GrupoDirpf} · custo declarável {CustoAnteriorFmt} no fim do ano anterior e {CustoDeclaravelFmt} na posição";
}
