namespace BRABELIX.Data.Services;

/// <summary>Para onde olha um relatório: o que se tem em conjunto, ou o que é de uma pessoa.</summary>
/// <remarks>
/// Quando <see cref="Empresas"/> é <c>true</c> e <see cref="PessoaJuridicaId"/> é <c>null</c>, o relatório é de
/// <b>todas as empresas</b>; com o <c>id</c>, de uma só.
/// <br/>
/// Quando <see cref="PessoaFisicaId"/> está preenchido, o relatório é dessa pessoa.
/// </remarks>
public sealed record RecorteDoRelatorio(
    bool Empresas,
    long? PessoaJuridicaId = null,
    long? PessoaFisicaId = null)
{
    /// <summary>O que se tem em conjunto — a casa, menos o que é de uma pessoa.</summary>
    public static readonly RecorteDoRelatorio Familia = new(false);

    /// <summary>Os lançamentos das empresas — de todas (null) ou de uma (<paramref name="pessoaJuridicaId"/>).</summary>
    public static RecorteDoRelatorio DasEmpresas(long? pessoaJuridicaId = null)
        => new(true, PessoaJuridicaId: pessoaJuridicaId);

    /// <summary>
    /// Empresas stays false and PessoaJuridicaId stays null here, so a person's slice never carries
    /// the company flags. EhDaPessoa becomes true for any id passed, including zero or a negative
    /// value, because it only checks PessoaFisicaId for null.
    /// </summary>
    public static RecorteDoRelatorio DaPessoa(long pessoaFisicaId) => new(false, PessoaFisicaId: pessoaFisicaId);

    /// <summary>É um recorte <b>de uma pessoa</b> (física, ou a jurídica dela)?</summary>
    public bool EhDaPessoa => PessoaFisicaId is not null;
}
