using BRABELIX.App.Services;
using BRABELIX.Contracts;

namespace BRABELIX.App.ViewModels;

/// <summary>Um bloco de declaração DE PESSOA: quem e a declaração dela.</summary>
public sealed class BlocoDaaPorPessoa
{
    public BlocoDaaPorPessoa(string nome, ResultadoDaa r) { Nome = nome; Resultado = r; }

    /// <summary>Por pessoa: a mesma declaração, com o CPF do titular, a renda de cada CPF
    /// e o aviso de dependentes.</summary>
    public BlocoDaaPorPessoa(string nome, LeituraDaa leitura, ResultadoDaa r) : this(nome, r)
    {
        // Without a per-CPF breakdown the block keeps an empty CPF, and NomeECpf falls back to the
        // name alone.
        var pessoas = leitura.PorCpf ?? Array.Empty<RendaDoCpf>();
        CpfTxt = pessoas.FirstOrDefault(x => x.EhTitular)?.CpfTxt ?? "";
        PorCpf = pessoas.Select(x => $"{x.Nome} · {x.PapelTxt} · {x.CpfTxt} · rendimentos tributáveis {x.Tributaveis.ToString("N2", Br)}" +
                                     (x.CarnePago > 0 ? " · carnê-leão pago " + x.CarnePago.ToString("N2", Br) : "")).ToList();
        // Only people with a PessoaId who are not the holder count as dependents, so entries
        // without a PessoaId never enter this count.
        var deps = pessoas.Count(x => x.PessoaId is not null && !x.EhTitular);
        DependentesTxt = deps == 0 ? "Sem dependentes nesta declaração."
                                   : Plural.De(deps, "dependente", "dependentes") +
                                     " nesta declaração: a renda de cada um entra nela, separada por CPF.";
    }
    public string Nome { get; }
    public string CpfTxt { get; } = "";
    public string NomeECpf => CpfTxt.Length == 0 ? Nome : Nome + " · " + CpfTxt;
    /// <summary>Rendas de cada CPF: a de cada um, como foram para a conta.</summary>
    public IReadOnlyList<string> PorCpf { get; } = Array.Empty<string>();

    /// <summary>O aviso de dependentes: quantos há, e que a declaração junta a renda
    /// de cada um, separada por CPF.</summary>
    public string DependentesTxt { get; } = "";
    public ResultadoDaa Resultado { get; }
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    public string DevidoFmt => Resultado.ImpostoDevido.ToString("N2", Br);
    public string RetidoFmt => Resultado.RetidoEPago.ToString("N2", Br);
    /// <summary>
    /// A negative balance is a refund and is shown as a positive amount; zero is written out as
    /// "0,00" with no "to pay" or "to refund" label.
    /// </summary>
    public string SaldoFinalFmt => Resultado.SaldoFinal < 0
        ? (-Resultado.SaldoFinal).ToString("N2", Br) + " a restituir"
        : Resultado.SaldoFinal > 0 ? Resultado.SaldoFinal.ToString("N2", Br) + " a pagar" : "0,00";
    /// <summary>
    /// Any model other than "completo", including null, is shown as Simplificado.
    /// </summary>
    public string ModeloTxt => Resultado.Modelo == "completo" ? "Completo" : "Simplificado";
}
