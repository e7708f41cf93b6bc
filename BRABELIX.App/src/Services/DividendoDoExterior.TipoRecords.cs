namespace BRABELIX.App.Services;

// A escolha do cadastro da aplicação, com o que o formulário mostra. O valor de cada opção é o
// código de gravar (Id/Codigo); o texto é o que o cliente lê.
public sealed partial class DividendoDoExterior
{
    /// <summary>Uma aplicação cadastrada na lista da Movimentação; a opção final (<c>Id = -1</c>) abre o cadastro.</summary>
    public sealed record AplicacaoOpcao(long Id, string Nome)
    {
        /// <summary>
        /// Only the register option (-1) is negative; stored application ids are expected to be
        /// positive.
        /// </summary>
        public bool EhCadastrar => Id < 0;
        public override string ToString() => Nome;
    }

    /// <summary>Uma linha de onde a retenção pode ter vindo: <c>Id = 0</c> é "não veio em outra linha".</summary>
    public sealed record RetencaoOpcao(long Id, string Texto)
    {
        /// <summary>
        /// Zero is reserved for "não veio em outra linha" and never treated as a row id.
        /// </summary>
        public bool EhNenhuma => Id == 0;
        public override string ToString() => Texto;
    }

    /// <summary>Um grupo e código de Bens e Direitos (ex.: 03.01) com o nome que o cliente escolhe.</summary>
    public sealed record TipoDoExterior(string GrupoECodigo, string Descricao,
        CondicaoDoTipo Condicao = CondicaoDoTipo.Nenhuma)
    {
        /// <summary>Os dois dígitos do grupo.</summary>
        public string Grupo => GrupoECodigo[..2];
        /// <summary>
        /// Assumes the "GG.CC" form: the group is two digits, the separator is skipped, and the
        /// rest is the code, e.g. "03.01" gives Grupo 03 · Código 01.
        /// </summary>
        public string Codigo => GrupoECodigo[3..];
        public string GrupoECodigoFmt => $"Grupo {Grupo} · Código {Codigo}";
        public override string ToString() => $"{Descricao} — {GrupoECodigoFmt}";
    }

    /// <summary>Um país da lista curada (<see cref="BRABELIX.Vocabulario.Paises"/>).</summary>
    public sealed record PaisOpcao(string Codigo, string Nome)
    {
        public override string ToString() => $"{Nome} ({Codigo})";
    }

    /// <summary>A ligação que a linha já tem: a aplicação, o rendimento, o bruto, o imposto e a linha da retenção, quando é outra.</summary>
    public sealed record LigacaoAoExterior(long AplicacaoId, long RendimentoId, decimal Bruto, decimal Imposto, long? LinhaDaRetencaoId);

    /// <summary>
    /// How a catalogue type qualifies as a foreign financial investment; EhAplicacaoFinanceira maps
    /// each value to the flag it requires.
    /// </summary>
    public enum CondicaoDoTipo
    {
        Nenhuma,
        SoRemunerada,
        SoEmprestimoDeDinheiro,
        SoNaoControlada,
        SoSeRepresentaAplicacaoFinanceira,
    }
}
