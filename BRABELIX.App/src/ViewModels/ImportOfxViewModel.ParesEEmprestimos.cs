/*
 * Part of the OFX import screen that weighs possible transfer pairs between accounts and links
 * imported repayments to loans. ForcaDosPares queries the database for the people behind each
 * account and grades every free line of another account. FraseDoParSemUnir then explains a pair
 * that stays unjoined. Loan options are loaded through a cache keyed on the current preview object
 * and handed to each grid item as it is added. After rows are written, GravarOsEmprestimos links
 * the chosen loans and FraseDosEmprestimos reports the result. CriarContaDoArquivo creates the
 * account that the file proposes and redoes the preview against it.
 */
using System.Data;

using System.Globalization;


using System.Runtime.CompilerServices;


using System.Text.Json.Nodes;

using System.Text.RegularExpressions;

using CommunityToolkit.Mvvm.Input;

using Dapper;

using BRABELIX.App.Services;

using BRABELIX.Contracts;

using BRABELIX.Data;

using BRABELIX.Import;

using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class ImportOfxViewModel : ViewModelBase

{

    /// <summary>Quão forte é o par entre este lançamento e cada linha livre de outra conta: pleno quando as

    /// pessoas das duas contas não se distinguem e o valor não é pequeno, quando o documento da contraparte

    /// bate com os dígitos da linha ou quando a descrição nomeia a outra ponta; dividido ou fraco nos outros casos.</summary>

    public Dictionary<long, ForcaDoPar> ForcaDosPares(long conta, string memo, decimal valor,

        IReadOnlyList<(long id, string descricao, string dataFmt, string documento)> livres, string docContraparte)

    {

        var forca = new Dictionary<long, ForcaDoPar>();

        // With no candidates, an empty dictionary is returned without touching the database.
        if (livres.Count == 0) return forca;

        // Loads the person and person name of the importing account; LEFT JOIN leaves both null
        // when the account has no person.
        var (pessoaDaConta, nomeDaConta) = _conn.QueryFirstOrDefault<(long? pessoa, string nome)>(

            "SELECT c.pessoa_id, p.nome FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE c.id=@conta", new { conta });

        // One query fetches the other leg's person, name and description for every candidate,
        // keyed by line id for the lookups below.
        var perna = _conn.Query<(long id, long? pessoa, string nome, string descricao)>(

                "SELECT l.id, c.pessoa_id, p.nome, l.descricao FROM lancamento l JOIN conta c ON c.id = l.conta_id LEFT JOIN pessoa p ON p.id = c.pessoa_id WHERE l.id IN @ids",

                new { ids = livres.Select(x => x.id).ToArray() })

            .ToDictionary(x => x.id);

        // Strictly below 1: 0.99 is small, 1.00 is not.
        var pequenoAlvo = Math.Abs(valor) < ValorPequenoDoPar;

        foreach (var x in livres)

        {

            // A candidate the query did not return is graded full rather than dropped.
            if (!perna.TryGetValue(x.id, out var o)) { forca[x.id] = ForcaDoPar.Plena; continue; }

            // People count as different only when both are known and unequal; a missing person on
            // either side counts as the same.
            var pessoasDiferentes = pessoaDaConta is not null && o.pessoa is not null && o.pessoa != pessoaDaConta;

            // Same people and a non-small amount make the pair full with no further checks.
            if (!pessoasDiferentes && !pequenoAlvo) { forca[x.id] = ForcaDoPar.Plena; continue; }

            // Only the digits of the line's document are compared, with an exact match against
            // docContraparte; an empty docContraparte skips this check.
            if (docContraparte is { Length: > 0 } &&

                new string((x.documento ?? "").Where(char.IsDigit).ToArray()) == docContraparte) { forca[x.id] = ForcaDoPar.Plena; continue; }

            (int dela, int oposta)[] linha = { NomeNaDescricao(o.nome, memo), NomeNaDescricao(nomeDaConta, o.descricao) };

            // Each tuple tests one direction: the other leg's person named in this memo, and this
            // account's person named in the other leg's description.
            var total = linha.Any(n => n.dela >= 2 || (n.oposta > 0 && n.dela == n.oposta));

            var um = linha.Any(n => n.dela >= 1);

            // Example: amount 100, different people, neither test reaching total but one hit with
            // dela 1 gives SemUnir, and no hits give Fora; the same people with a small amount and
            // no total give SemUnir.
            forca[x.id] = total ? ForcaDoPar.Plena

                : pessoasDiferentes ? (um ? ForcaDoPar.SemUnir : ForcaDoPar.Fora)

                : ForcaDoPar.SemUnir;

        }

        return forca;

    }

    /// <summary>A frase para o par que veio sem unir: valor pequeno, ou perna que é conta de outra pessoa.</summary>

    private string FraseDoParSemUnir(long pernaId, string contaOposta, string dataFmt, decimal valor)

    {

        if (Math.Abs(valor) < ValorPequenoDoPar)

            return $"Pode ser transferência com a linha de «{contaOposta}» ({dataFmt}), mas o valor é pequeno, como o que as instituições usam para testar uma conta: " +

                   "veio sem unir. Ligue «unir» se for a mesma transferência, ou importe sem unir.";

        // Inner joins yield null when the leg's account has no person, and the text then falls
        // back to a generic phrase.
        var alvo = _conn.ExecuteScalar<string>(

            "SELECT p.nome FROM lancamento l JOIN conta c ON c.id = l.conta_id JOIN pessoa p ON p.id = c.pessoa_id WHERE l.id=@pernaId",

            new { pernaId }) ?? "outra pessoa";

        return $"Pode ser transferência com a linha de «{contaOposta}» ({dataFmt}), conta de {alvo}, outra pessoa: " +

               "veio sem unir, porque a descrição não nomeia a outra ponta por inteiro. Ligue «unir» se for a mesma transferência, ou importe sem unir.";

    }

    /// <summary>A data de hoje pelo relógio do processo.</summary>

    private static string HojeDoProcesso() => PerfilDoProcesso.Relogio().Agora.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Must run before items are added, since only items added after the subscription get options
    /// and listeners.
    /// </summary>
    private void LigarOpcoesDeEmprestimo()

    {

        Itens.CollectionChanged += (_, e) =>

        {

            // A Reset drops the cache key, so the next item reloads the options even if the
            // preview object is the same.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) _previaDosEmprestimos = null;

            if (e.NewItems is null) return;

            foreach (ItemOfxVM vm in e.NewItems)

            {

                // This call comes before the count below because it may refresh the cached list
                // that the count reads.
                vm.OpcoesDeEmprestimo = OpcoesDeEmprestimo();

                // The loan option is offered only when the list holds more than one entry.
                vm.EmprestimoDisponivel = _opcoesDeEmprestimo.Count > 1;

                // Only properties listed in MudaOEmprestimo trigger a renotify; the initial call
                // below covers the item's starting state.
                vm.PropertyChanged += (_, ev) => { if (ev.PropertyName is { } p && ItemOfxVM.MudaOEmprestimo.Contains(p)) vm.NotificarEmprestimo(); };

                vm.NotificarEmprestimo();

            }

        };

    }

    private IReadOnlyList<EmprestimoDoLancamento.EmprestimoOpcao> OpcoesDeEmprestimo()

    {

        // The cache is reused only while Previa is the very same object; a new preview object or a
        // null key forces a reload.
        if (ReferenceEquals(_previaDosEmprestimos, Previa) && _previaDosEmprestimos is not null) return _opcoesDeEmprestimo;

        _previaDosEmprestimos = Previa;

        // The options are computed for today's date from the process clock.
        return _opcoesDeEmprestimo = new EmprestimoDoLancamento(_conn).Opcoes(HojeDoProcesso());

    }

    /// <summary>Cada lançamento que vai ser ligado (id externo) e qual empréstimo o admin escolheu para ele.</summary>

    private List<(string idExterno, long emprestimoId)> FotoDosEmprestimos() =>

        Itens.Where(i => i.VaiLigarEmprestimo).Select(i => (i.Item.IdExterno, i.EmprestimoId!.Value)).ToList();

    /// <summary>Quantas devoluções ligaram a um empréstimo na última importação (na grade aparece o de cada uma).</summary>

    public int UltimosEmprestimosLigados { get; private set; }

    /// <summary>
    /// The counter and refusal list are cleared first, so FraseDosEmprestimos describes only this
    /// run even when nothing is linked.
    /// </summary>
    private void GravarOsEmprestimos(List<(string idExterno, long emprestimoId)> foto, long conta, int gravados)

    {

        UltimosEmprestimosLigados = 0; UltimosEmprestimosRecusados.Clear();

        if (gravados <= 0 || foto.Count == 0) return;

        var liga = new EmprestimoDoLancamento(_conn);

        foreach (var (ide, emprestimoId) in foto)

        {

            // Finds the row just written by its external id within this account, taking the
            // highest id when there are several.
            var id = _conn.QuerySingleOrDefault<long?>("SELECT id FROM lancamento WHERE conta_id=@conta AND id_externo=@ide ORDER BY id DESC LIMIT 1", new { conta, ide });

            // A snapshot entry whose row is not found is skipped silently.
            if (id is null) continue;

            // Only InvalidOperationException is turned into a refusal message; any other exception
            // leaves the loop.
            try { liga.Ligar(id.Value, emprestimoId); UltimosEmprestimosLigados++; }

            catch (InvalidOperationException ex) { UltimosEmprestimosRecusados.Add(ex.Message); }

        }

    }

    /// <summary>
    /// Each part appears only when its count is above zero, and at most two refusal messages are
    /// quoted.
    /// </summary>
    private string FraseDosEmprestimos() =>

        (UltimosEmprestimosLigados > 0 ? " · " + Plural.De(UltimosEmprestimosLigados, "recebimento ligado ao empréstimo concedido", "recebimentos ligados aos empréstimos concedidos") + " (Investimentos › Empréstimos concedidos)" : "") +

        (UltimosEmprestimosRecusados.Count > 0 ? " · Atenção: " + Plural.De(UltimosEmprestimosRecusados.Count, "devolução ficou sem ligação", "devoluções ficaram sem ligação") + ": " + string.Join("; ", UltimosEmprestimosRecusados.Take(2)) : "");

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so words must be compared in upper case.
    /// </summary>
    private static readonly HashSet<string> PalavrasGenericas = new(StringComparer.Ordinal)

    {

        "BANCO", "BCO", "LTDA", "CONTA", "CORRENTE", "PAGAMENTOS", "PAGAMENTO", "FINANCEIRA", "INSTITUICAO", "INVESTIMENTOS", "INVESTIMENTO",

        "SECURITIES", "CORRETORA", "EMPRESAS", "BRASIL", "CREDITO", "FINANCIAMENTO", "SOCIEDADE", "MULTIPLO", "DISTRIBUIDORA", "VALORES",

        "TITULOS", "MOBILIARIOS", "CAPITAL"

    };

    // CPF mascarado na descrição: "•••.123.456-••" ou "***.007.763-**".

    private static readonly Regex RxCpfMascarado = new(@"[•*]{3}[.]([0-9]{3})[.]([0-9]{3})-[•*]{2}", RegexOptions.Compiled);

    /// <summary>
    /// Captures one to six digits after "Agência" or "Agencia" and one or more spaces, ignoring
    /// case.
    /// </summary>
    private static readonly Regex RxAgenciaDoCabecalho = new(@"Ag[eê]ncia[ ]+([0-9]{1,6})",

        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Groups: a 3–4 digit code in parentheses, the agency, and an account of 3–14 digits with an
    /// optional hyphen and check character.
    /// </summary>
    private static readonly Regex RxOutroLado = new(@"[(]([0-9]{3,4})[)][ ]*Ag[eê]ncia:[ ]*([0-9]{1,6})[ ]*Conta:[ ]*([0-9]{3,14}(?:-[0-9A-Za-z])?)",

        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] PalavrasDeTransferencia = { "TRANSFERENCIA", "TRANSF", "PIX", "TED", "DOC", "TEV" };

    /// <summary>
    /// Id 0 marks the choice of recording no transfer.
    /// </summary>
    public static readonly ContaDoApp NaoRegistrarTransferencia = new(0, "não registrar a transferência (par a encontrar)", "outra", null);

    public const decimal ValorPequenoDoPar = 1m;

    private static readonly HashSet<string> PalavrasQueNaoNomeiam = new(StringComparer.Ordinal)

    {

        "LTDA", "EIRELI", "EPP", "CIA", "COMPANHIA", "SERVICOS", "COMERCIO", "CONSULTORIA", "ASSESSORIA", "EMPRESA", "GRUPO", "HOLDING",

        "PARTICIPACOES", "FILHO", "FILHA", "JUNIOR", "NETO", "NETA", "SOBRINHO"

    };

    /// <summary>
    /// Invalid categories (Id ≤ 0) rank 0, primeiro ranks 1, ultimo 3 and any other nature 2; when
    /// primeiro equals ultimo a match ranks 1.
    /// </summary>
    internal static int PosicaoDaNatureza(CategoriaDaLista c, string primeiro, string ultimo) =>

        c.Id <= 0 ? 0 : c.Natureza == primeiro ? 1 : c.Natureza == ultimo ? 3 : 2;

    /// <summary>
    /// Keeps ASCII digits only, with null treated as empty: "123.456-78" gives "12345678".
    /// </summary>
    internal static string SoDigitos(string s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    internal static string DigitosDe(string s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    internal static string ApenasDigitos(string s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>Cria a conta com o nome que o arquivo deu, para a pessoa escolhida, e refaz a prévia contra ela.</summary>

    private void CriarContaDoArquivo()

    {

        // Without a proposal or a preview the method returns without any message.
        if (_propostaNova is not { } proposta || Previa is not { } previa) return;

        var (pessoaDaProposta, descricao, _, moeda, unidade, extra, natureza) = proposta;

        try

        {

            // Called inside the try, so a refusal here reaches the catch and is shown as a
            // message.
            ExigirEscrita();

            var nova = NomeDaContaDoArquivo.Trim();

            if (nova.Length == 0) { VozDaContaDoArquivo = "Dê um nome à conta antes de criar. Nada foi gravado."; return; }

            // When this helper handles the situation it sets the message itself through the
            // callback, and creation stops.
            if (LevarAPrimeiraPessoa(v => VozDaContaDoArquivo = v)) return;

            // With a single person in the base the choice may be left empty; with several it is
            // required.
            if (PessoasDaBase.Count > 1 && PessoaDaNovaConta is null) { VozDaContaDoArquivo = "Escolha de quem é a conta antes de criar. Nada foi gravado."; return; }

            var pessoa = PessoaDaNovaConta?.Id;

            CriarContaPelaTela(

                nova, moeda, natureza, descricao, pessoaDaProposta, unidade, extra, pessoa, ChaveOrigem);

            // The account list is reloaded before the preview is analysed again.
            CarregarContasDoApp();

            AnalisarPrevia(previa);

            VozDaContaDoArquivo = $"Conta «{nova}» criada ({DadosDe(proposta, PessoaDaNovaConta?.Nome ?? PessoasDaBase.FirstOrDefault(x => x.Id == pessoa)?.Nome)}) e escolhida para receber; " +

                                  "a prévia foi refeita contra ela. Os dados dela ficam em Cadastros › Contas.";

            // Runs last, after the preview has been redone against the new account.
            RecontarRevisao();

        }

        catch (Exception ex) when (ex is not OutOfMemoryException) { VozDaContaDoArquivo = "Não criei a conta: " + MensagemDeErroDaBase.Para(ex, "gravação"); }

    }

    public sealed record ImportacaoCerta(string Rota, string Tela, string Frase);

    private sealed record FotoDaPrevia(

        List<(string, long)> Linhas,

        List<(string, long?)> Regras,

        List<(string, string, decimal, string, string, OpcaoDeAtivo)> Proventos,

        List<(string, long, List<(decimal, long)>)> Divisoes);

}
