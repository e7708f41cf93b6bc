using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O espelho da declaração de um ano: criá-lo com o declarante, ligar a ele as apurações soltas do
/// ano que são de seus membros (ver <see cref="LigarAsDoAno"/>) e tirá-lo.
/// </summary>
public sealed class DeclaracaoDoAno(SqliteConnection conn)
{
    private readonly DeclaracaoRepository _declaracoes = new(conn);
    private readonly DeclaracaoMembroRepository _membros = new(conn);
    private readonly ApuracaoRepository _apuracoes = new(conn);
    private readonly PessoaRepository _pessoas = new(conn);

    /// <summary>O intervalo de anos-calendário que o programa aceita.</summary>
    public const int PrimeiroAno = 2010;
    public const int UltimoAno = 2099;

    /// <summary>
    /// O motivo pelo qual <paramref name="ano"/> não entra na base — ou <c>null</c> se é um ano de
    /// verdade.
    /// </summary>
    public static string? RecusaDoAno(int ano)
    {
        // Both ends are inclusive: 2010 and 2099 are accepted, and a two-digit 25 is refused.
        if (ano >= PrimeiroAno && ano <= UltimoAno) return null;
        return $"«{ano}» não é um ano-calendário que o BRABELIX aceita: informe o ano com quatro dígitos, de {PrimeiroAno} a {UltimoAno} (ex.: 2025). Nada foi gravado.";
    }

    /// <summary>
    /// O ano que vem preenchido ao abrir «criar o espelho de X», dado por
    /// <see cref="HojeDaTela.AnoDaProximaDeclaracao"/>.
    /// </summary>
    public static int AnoPadrao(DateTime hoje) => HojeDaTela.AnoDaProximaDeclaracao(hoje);

    /// <summary>
    /// O ano foge <b>dos dois</b> — o corrente e o que se entrega agora — e só então há quem deva
    /// confirmá-lo.
    /// </summary>
    public static bool AnoPedeConfirmacao(int ano, DateTime hoje) =>
        ano != hoje.Year && ano != AnoPadrao(hoje);

    /// <summary>
    /// A pergunta de confirmação do ano; o da declaração que se entrega agora só entra quando difere
    /// do corrente.
    /// </summary>
    public static string PerguntaDoAno(int ano, DateTime hoje)
        => $"O ano é {ano}; está certo? O ano corrente é {hoje.Year}"
          + (AnoPadrao(hoje) != hoje.Year ? $" e o da declaração que se entrega agora, {AnoPadrao(hoje)}" : "")
          + ".";

    /// <summary>
    /// <b>Tirar a declaração própria.</b> Numa transação, as apurações ligadas a ela <b>soltam</b>
    /// (<c>declaracao_id = null</c>) e as frações declaradas, os membros e a própria declaração são apagados.
    /// </summary>
    /// <returns><c>null</c> se saiu; a mensagem do erro, se não.</returns>
    public string? TirarDeclaracaoPropria(long declaracaoId)
    {
        try
        {
            // The three deletes and the unlinking commit or roll back together. Linked assessments
            // go back to being loose instead of being deleted.
            Atomico.Executar(conn, "tirar_declaracao_propria", () =>
            {
                // Solta as apurações e apaga o que pende da declaração.
                conn.Execute("UPDATE apuracao SET declaracao_id=NULL WHERE declaracao_id=@declaracaoId", new { declaracaoId });
                // Dependent rows are removed before the declaration row, so any foreign key to
                // declaracao is already clear when it is deleted.
                conn.Execute("DELETE FROM bem_fracao_declarada WHERE declaracao_id=@declaracaoId", new { declaracaoId });
                conn.Execute("DELETE FROM declaracao_membro WHERE declaracao_id=@declaracaoId", new { declaracaoId });
                conn.Execute("DELETE FROM declaracao WHERE id=@declaracaoId", new { declaracaoId });
                return 0;
            });
            return null;
        }
        catch (SqliteException ex)
        {
            // Only SQLite errors become a message; any other exception propagates to the caller.
            return $"a declaração própria não pôde sair ({ex.Message}).";
        }
    }

    /// <summary>A unidade ativa da pessoa.</summary>
    public UnidadeDeclaratoria? UnidadeDa(long pessoaId) =>
        new UnidadeDeclaratoriaRepository(conn).Listar().FirstOrDefault(u => u.PessoaId == pessoaId && u.Ativa);

    /// <summary>
    /// Cria a declaração do <paramref name="ano"/> na <paramref name="unidade"/>: o ano <b>e o declarante</b>,
    /// quando a unidade tem pessoa. Uma unidade sem pessoa nasce sem membro — e o texto diz isso.
    /// Um ano fora de <see cref="PrimeiroAno"/>..<see cref="UltimoAno"/> é recusado antes.
    /// </summary>
    public (Declaracao? Aberta, string Mensagem) Criar(UnidadeDeclaratoria unidade, int ano)
    {
        // The year is checked before the transaction opens, so a refused year writes nothing and
        // throws nothing.
        var recusa = RecusaDoAno(ano);
        if (recusa is not null) return (null, recusa);

        try
        {
            // Ano + declarante numa transação.
            return Atomico.Executar(conn, "criar_declaracao", () =>
            {
                // Every new declaration starts with the "solteiro" status.
                var d = _declaracoes.Inserir(Declaracao.Nova(unidade.Id, ano, "solteiro"));

                string quemEcoa;
                if (unidade.PessoaId is { } pessoaId)
                {
                    // The declarant is inserted in the same transaction as the declaration, so a
                    // failure here also undoes the declaration row.
                    _membros.Inserir(DeclaracaoMembro.Novo(d.Id, pessoaId, "declarante"));
                    quemEcoa = $" Declarante: «{_pessoas.Obter(pessoaId)?.Nome ?? "pessoa"}».";
                }
                else
                {
                    quemEcoa = " A unidade não tem pessoa: a declaração nasceu SEM declarante.";
                }

                return (d, $"Espelho de {ano} aberto para «{unidade.Rotulo}»: as fichas do ano passam a se apoiar nele.{quemEcoa}");
            });
        }
        catch (SqliteException ex) when (ex.Message.Contains("declaracao.ano"))
        {
            return (null, $"«{unidade.Rotulo}» já tem o Espelho de {ano}.");
        }
        catch (SqliteException ex)
        {
            return (null, "Não foi possível criar: " + ex.Message);
        }
    }

    /// <summary>
    /// Puxa as apurações soltas — sem declaração — do <paramref name="ano"/> para dentro do espelho.
    /// <para>
    /// As de uma pessoa que não é membro do espelho ficam de fora, e o programa conta, em voz alta,
    /// quantas ficaram — criar a declaração dessa pessoa é um gesto à parte.
    /// </para>
    /// </summary>
    public (int Puxadas, string Mensagem) LigarAsDoAno(long declaracaoId, int ano)
    {
        // Com mais de uma declaração do mesmo ano, o puxão não adivinha: as apurações do ano seriam divididas entre elas.
        if (_declaracoes.Listar().Count(d => d.Ano == ano) > 1)
            return (0, $"Há mais de uma declaração de {ano}: ligar todas as apurações " +
                       "a uma delas seria escolher o dono por você. Grave as apurações já ligadas à declaração certa (o gesto de apurar por declarante), ou ligue uma a uma.");

        // Person ids of the members go into a set, so each assessment's membership check is a
        // single lookup.
        var membros = _membros.Da(declaracaoId).Select(x => x.PessoaId).ToHashSet();
        int quantas = 0, naoMembros = 0;

        Atomico.Executar(conn, "ligar_apuracoes", () =>
        {
            foreach (var a in _apuracoes.DoAno(ano).Where(a => a.DeclaracaoId is null))
            {
                // De pessoa que não é membro: fica de fora e conta. Sem pessoa, entra.
                if (a.PessoaId is { } pessoaId && !membros.Contains(pessoaId)) { naoMembros++; continue; }
                _apuracoes.LigarADeclaracao(a.Id, declaracaoId);
                quantas++;
            }
        });

        // The pattern order matters: any left-out assessments, even with zero linked, take the
        // first branch, so the missing declaration is always mentioned.
        var nota = (quantas, naoMembros) switch
        {
            (_, > 0) => $"{Plural.De(quantas, "apuração", "apurações")} de {ano} {(quantas == 1 ? "ligada" : "ligadas")}. " +
                          $"{Plural.De(naoMembros, "apuração", "apurações")} de quem não é membro desta declaração {(naoMembros == 1 ? "ficou" : "ficaram")} de fora — " +
                          $"crie a declaração dessa pessoa para {(naoMembros == 1 ? "ligá-la" : "ligá-las")}.",
            (> 0, _) => $"{Plural.De(quantas, "apuração", "apurações")} de {ano} {(quantas == 1 ? "ligada" : "ligadas")}.",
            _ => $"Nenhuma apuração de {ano} sem declaração — nada a ligar.",
        };
        return (quantas, nota);
    }

    /// <summary>O gesto da janela que <b>começa</b> o espelho: criá-lo e, na mesma transação, ligar as apurações do ano.</summary>
    public (Declaracao? Aberta, string Mensagem) CriarELigar(UnidadeDeclaratoria unidade, int ano)
    {
        try
        {
            // Criar and LigarAsDoAno each call Atomico.Executar again inside this outer call. The
            // outer catches are meant to report that nothing was saved when either step throws.
            return Atomico.Executar(conn, "criar_e_ligar", () =>
            {
                var (aberta, msg) = Criar(unidade, ano);
                // A refused year or a duplicate is returned as a message without throwing, so in
                // that case nothing gets linked.
                if (aberta is null) return (aberta, msg);
                return (aberta, $"{msg} {LigarAsDoAno(aberta.Id, ano).Mensagem}");
            });
        }
        catch (SqliteException ex)
        {
            return (null, $"Não foi possível começar o Espelho de {ano} com as apurações ligadas: {ex.Message} Nada foi gravado.");
        }
        catch (InvalidOperationException ex)
        {
            return (null, $"Não foi possível começar o Espelho de {ano} com as apurações ligadas: {ex.Message} Nada foi gravado.");
        }
    }

    /// <summary>Quantas apurações de <paramref name="ano"/> o puxão de <see cref="LigarAsDoAno"/> traria.</summary>
    public int SoltasQueAlcanca(long declaracaoId, int ano)
    {
        var membros = _membros.Da(declaracaoId).Select(x => x.PessoaId).ToHashSet();
        // This count uses the same filter as LigarAsDoAno (loose, and either without a person or
        // with a member person). It does not apply the check for more than one declaration per
        // year.
        return _apuracoes.DoAno(ano).Count(a => a.DeclaracaoId is null && (a.PessoaId is not { } p || membros.Contains(p)));
    }
}
