using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha do autocompletar ao cadastrar um ativo: o que já existe no catálogo.</summary>
public sealed record SugestaoAtivo(AtivoDoCatalogo A)
{
    public string Ticker => A.Ticker;
    public string Nome => A.Nome;
    public string Classe => A.Classe;
    public string Setor => A.SetorOuTraco;
    public string Rotulo => $"{A.Ticker} · {A.Nome} · {A.SetorOuTraco}";
    /// <summary>
    /// The screen reader hears exactly the visible label, with ticker, name and sector.
    /// </summary>
    public string NomeAcessivel => Rotulo;
}

/// <summary>A linha da grade de ativos: o cadastro, e de onde vieram os dados que o complementam
/// (o setor, o nome do catálogo e o CNPJ).</summary>
public sealed record AtivoLinha(Ativo A, bool NoCatalogo, string Setor, string? NomeDoCatalogo = null, string? Cnpj = null)
{
    /// <summary>O CNPJ como aparece na tela; quando ele falta, o texto avisa isso no lugar.</summary>
    public string CnpjFmt => string.IsNullOrWhiteSpace(Cnpj) ? "não está no catálogo" : Cnpj!;
    /// <summary>
    /// This uses the same whitespace test as CnpjFmt and NomeAcessivel, so the flag, the
    /// placeholder text and the screen-reader line stay in step. A CNPJ of "  " counts as missing
    /// in all three.
    /// </summary>
    public bool SemCnpj => string.IsNullOrWhiteSpace(Cnpj);
    public string Ticker => A.Ticker;
    public string Classe => A.Classe;
    /// <summary>O nome que vale como referência para o ativo: o do catálogo quando houver, o do
    /// cadastro caso contrário.</summary>
    public string Nome => string.IsNullOrWhiteSpace(NomeDoCatalogo) ? A.Nome ?? "—" : NomeDoCatalogo!;
    /// <summary>
    /// A blank or whitespace sector shows as a dash, never as an empty cell.
    /// </summary>
    public string SetorFmt => string.IsNullOrWhiteSpace(Setor) ? "—" : Setor;
    /// <summary>De onde vieram os dados do ativo, legível para leigo: catálogo CVM ou cadastrado à mão.</summary>
    public string Procedencia => NoCatalogo ? "catálogo CVM" : "cadastrado à mão";
    /// <summary>
    /// This is the negation of A.Ativo_, which Estado and NomeAcessivel read directly, so all three
    /// must change together.
    /// </summary>
    public bool Inativo => !A.Ativo_;
    /// <summary>O estado do registro, em rótulo: preenchido só quando ele é "inativo".</summary>
    public string Estado => A.Ativo_ ? "" : "inativo";
    /// <summary>A descrição desta linha para o leitor de tela: ticker, nome, classe, procedência,
    /// mais CNPJ quando houver e inativo quando for o caso.</summary>
    public string NomeAcessivel =>
        $"{Ticker} · {Nome} · {Classe} · {Procedencia}"
        + (string.IsNullOrWhiteSpace(Cnpj) ? "" : " · CNPJ " + Cnpj)
        + (A.Ativo_ ? "" : " · inativo");
}
