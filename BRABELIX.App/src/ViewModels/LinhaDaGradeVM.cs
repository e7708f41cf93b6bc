using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

// Uma linha da Grade: o nome, uma célula por mês e o total do ano
public sealed class LinhaDaGradeVM
{
    public LinhaDaGradeVM(string nome, IReadOnlyList<string> celulas, string total, bool ehGrupo = false, bool ehSecao = false, bool ehTotal = false, string detalhe = "", string? naoESoma = null)
    {
        Nome = nome;
        Celulas = celulas;
        TotalFmt = total;
        EhGrupo = ehGrupo;
        EhSecao = ehSecao;
        EhTotal = ehTotal;
        Detalhe = detalhe;
        DicaDoTotal = naoESoma;
    }

    // Quando o total da linha não é a soma das linhas acima, a dica diz isso ao leitor de tela
    public string? DicaDoTotal { get; }

    // O nome mostrado, com o texto do banco ao lado no Detalhe, como nas planilhas antigas
    public string Nome { get; }
    public string Detalhe { get; }
    /// <summary>
    /// Detalhe defaults to an empty string, so a row without bank text never adds a trailing space
    /// to NomeInteiro.
    /// </summary>
    public bool TemDetalhe => Detalhe.Length > 0;
    public string NomeInteiro => TemDetalhe ? Nome.Trim() + " " + Detalhe : Nome.Trim();
    public IReadOnlyList<string> Celulas { get; }
    public string TotalFmt { get; }
    public bool EhGrupo { get; }
    public bool EhSecao { get; }
    public bool EhTotal { get; }
    /// <summary>
    /// A row counts as a category only when none of the three flags is set; flags are not checked
    /// for exclusivity.
    /// </summary>
    public bool EhCategoria => !EhGrupo && !EhSecao && !EhTotal;

    // Uma seção diz só o nome; as demais linhas dizem o total do ano, ou o total com a dica quando ele não é soma
    public string NomeAcessivel => EhSecao
        ? Nome
        : DicaDoTotal is null ? NomeInteiro + ": total do ano " + TotalFmt : $"{NomeInteiro}: {TotalFmt}. {DicaDoTotal}";
}
