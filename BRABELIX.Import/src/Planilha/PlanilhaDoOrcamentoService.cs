using System.Globalization;
using System.Security.Cryptography;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.Planilha;

/// <summary>
/// Trazer o realizado de uma planilha de orçamento, do jeito que ela
/// está montada (meses em colunas, linhas com valores mês a mês — ver
/// GradeDaPlanilha).
///
/// O modelo segue o da importação de extrato: o lançamento entra na
/// conta de rótulo Planilha (histórico), com origem_import (tipo
/// «planilha», hash do arquivo) e id_externo determinístico por mês e
/// linha. A planilha traz um valor por mês para cada rubrica, então
/// aqui cada combinação mês x rubrica com valor vira um lançamento no
/// último dia do mês (a soma do mês bate com a soma da planilha), na
/// categoria escolhida para a linha.
///
/// O sinal segue o tipo da linha: receita soma, despesa subtrai.
///
/// Para o lançamento da planilha não pesar em dobro, a cada mês trazido
/// sai um lançamento na categoria de contrapartida V2-11-05-08 para o
/// mês fechar em zero. Ambos ficam na mesma origem_import.
/// </summary>
public sealed class PlanilhaDoOrcamentoService
{
    public const string NomeDaConta = "Planilha (histórico)";
    public const string TipoDaOrigem = "planilha";

    /// <summary>
    /// «Transferência de outra conta» (V2-11-05-08, instituição «Não é
    /// uma conta»): a contrapartida dos lançamentos da planilha.
    /// </summary>
    public const string CodigoContrapartida = "V2-11-05-08";

    private readonly SqliteConnection _conn;

    public PlanilhaDoOrcamentoService(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// As categorias à vista do que se pode escolher em cada linha, com
    /// o caminho inteiro pai › filha: analíticas, ativas, e das duas
    /// naturezas reais (de transferência fica de fora).
    /// </summary>
    public IReadOnlyList<CategoriaDoMapa> Categorias()
    {
        var todas = new CategoriaRepository(_conn).Listar();
        var porId = todas.ToDictionary(c => c.Id);
        // Only active children make a parent non-selectable. A category whose children are all
        // inactive stays in the list as a leaf.
        var comFilha = todas.Where(c => c.Ativa && c.PaiId is not null).Select(c => c.PaiId!.Value).ToHashSet();

        string Caminho(Categoria c)
        {
            var partes = new List<string>();
            // Walks up the parents. A parent id missing from the list ends the path there.
            for (var atual = (Categoria?)c; atual is not null; atual = atual.PaiId is { } pai && porId.TryGetValue(pai, out var p) ? p : null)
                partes.Insert(0, atual.Nome);
            return string.Join(" › ", partes);
        }

        return todas
            .Where(c => c.Ativa && (c.Natureza == "receita" || c.Natureza == "despesa") && !comFilha.Contains(c.Id))
            .Select(c => new CategoriaDoMapa(c.Id, Caminho(c), c.Natureza == "receita"))
            .OrderBy(c => !c.Receita ? 1 : 0).ThenBy(c => c.Caminho, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Lê a grade e monta a prévia, com a sugestão de categoria por
    /// palavras do nome em cada linha e a verificação de importações
    /// anteriores pelo arquivo inteiro.
    /// </summary>
    /// <remarks>
    /// hojeIso (aaaa-mm-dd) marca os meses futuros para desmarcar por
    /// padrão: planilha de orçamento traz de tudo, inclusive o mês
    /// seguinte já montado.
    /// </remarks>
    public PreviaDaPlanilha Analisar(byte[] bytes, string arquivoNome, int anoSemCabecalho, string? hojeIso = null)
    {
        // The whole file is hashed, so any changed byte makes it a new file for the duplicate
        // check. The line ids above still catch repeated rubrics.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var grade = GradeDaPlanilha.Ler(bytes, anoSemCabecalho);
        if (!grade.Lida)
            return new PreviaDaPlanilha(grade, arquivoNome, hash, [], [], null,
                "Não deu para ler a planilha: " + grade.Recusa, false);

        var previa = new OrigemImportRepository(_conn).PorHash(hash);
        // Only an earlier origin of type planilha counts as already imported. An ISO importado_em
        // is shown as dd/mm/aaaa, and anything shorter than ten characters is shown as is.
        var jaVeio = previa is not null && previa.Tipo == TipoDaOrigem
            ? (previa.ImportadoEm.Length >= 10
                ? $"{previa.ImportadoEm[8..10]}/{previa.ImportadoEm[5..7]}/{previa.ImportadoEm[..4]}"
                : previa.ImportadoEm)
            : null;

        var cats = Categorias();
        var linhas = grade.Linhas.Select(l => new LinhaDaPrevia(l, Sugerir(l, cats))).ToList();
        // Linha sem valor em mês nenhum: fica desmarcada (cabeçalho de
        // grupo, por exemplo, vem com o nome e só totais soltos).
        foreach (var l in linhas.Where(l => l.Linha.MesesComValor == 0))
            l.Trazer = false;

        var meses = grade.Meses.Select(m => new MesDaPrevia(m, LancamentosNoMes(m),
            hojeIso is not null && hojeIso.Length >= 7 && string.CompareOrdinal(m, hojeIso[..7]) > 0)).ToList();
        // Planilha montada pelo mais-débito-menos-crédito: coluna de
        // despesa com total negativo (e receita positiva), o inverso do
        // que um extrato traz. Inverte na hora de gravar.
        var despesaNegativa = grade.Linhas.Where(l => !l.Receita).Sum(l => l.Total) < 0;

        string? aviso = jaVeio is null ? null :
            $"Esta planilha já foi trazida em {jaVeio}. Para trazer de novo, desfaça antes a importação anterior: no Extrato da conta «{NomeDaConta}», em «Importações».";
        return new PreviaDaPlanilha(grade, arquivoNome, hash, linhas, meses, jaVeio, aviso, despesaNegativa);
    }

    /// <summary>
    /// Já há lançamentos reais no mês (rótulo de planilha não conta):
    /// na hora de trazer, esses meses vêm desmarcados.
    /// </summary>
    private int LancamentosNoMes(string mes) => _conn.ExecuteScalar<int>(
        "SELECT COUNT(*) FROM lancamento l JOIN categoria k ON k.id = l.categoria_id JOIN conta c ON c.id = l.conta_id WHERE substr(l.data,1,7) = @mes AND k.natureza IN ('receita','despesa') AND NOT (c.nome = @nome AND c.tipo = 'outra')",
        new { mes, nome = NomeDaConta });

    /// <summary>A sugestão por palavras para uma linha, sem visita.</summary>
    private static long? Sugerir(LinhaDaGrade l, IReadOnlyList<CategoriaDoMapa> cats)
        => SugestaoPeloNome(l.Rotulo, l.Receita, cats);

    /// <summary>
    /// Quase todas as linhas da planilha são uma rubrica cotidiana: o
    /// nome bate com o da categoria do plano (energia elétrica→energia
    /// elétrica, feira/açougue/padaria→…), menos aluguel, que existe dos
    /// dois lados.
    ///
    /// Nomes compostos vêm por sinônimo: «Aluguéis» vai para «Aluguel
    /// recebido» (receita) ou «Aluguel pago» (despesa), conforme o lado
    /// da linha. Só chute óbvio: tudo que não casar por nome fica sem
    /// sugestão, e o usuário escolhe.
    /// </summary>
    public static long? SugestaoPeloNome(string? rotulo, bool receita, IReadOnlyList<CategoriaDoMapa> cats)
    {
        var aRubrica = cats.Where(c => c.Receita == receita).ToList();
        var chave = GradeDaPlanilha.Normalizar(rotulo);
        // «aluguel» is picked by side before the exact-name match, since the plan has a leaf for
        // each side.
        if (chave == "aluguel")
            return aRubrica.FirstOrDefault(c => NomeDaFolha(c) == (receita ? "aluguel recebido" : "aluguel pago"))?.Id;

        var exata = aRubrica.FirstOrDefault(c => NomeDaFolha(c) == chave);
        if (exata is not null)
            return exata.Id;

        // Por palavras inteiras: «Freelancer» sugere o sinônimo
        // «Freela/Freelance».
        var palavras = Palavras(chave);
        // Synonyms are tried in table order and the first match wins. Specific entries such as
        // «seguro do carro» must stay ahead of general ones such as «seguro». A synonym matches
        // anywhere in the label, so «conta de luz» matches «luz».
        foreach (var (alvo, candidatos) in Sinonimos)
        {
            if (!CasaPorPalavra(palavras, Palavras(alvo)))
                continue;
            // An ambiguous synonym returns at once, so no later synonym and no substring match are
            // tried.
            if (candidatos.Length == 0)
                return null; // Conhecida como ambígua: escolha à mão.
            // If none of the candidate categories exists on this side, the search moves on to the
            // next synonym.
            foreach (var cat in candidatos)
            {
                var c = aRubrica.FirstOrDefault(c => NomeDaFolha(c) == cat);
                if (c is not null)
                    return c.Id;
            }
        }
        // Substring matching in either direction applies only to keys of five or more characters.
        // When the key contains the leaf, the leaf must also have five or more characters. Short
        // words like «gas» never take this path.
        if (chave.Length >= 5)
        {
            var proxima = aRubrica.FirstOrDefault(c => NomeDaFolha(c).Contains(chave, StringComparison.Ordinal)
                || (NomeDaFolha(c).Length >= 5 && chave.Contains(NomeDaFolha(c), StringComparison.Ordinal)));
            if (proxima is not null)
                return proxima.Id;
        }
        return null;
    }

    private static string[] Palavras(string normalizado)
        => normalizado.Split([' ', '/', '-', ',', '.', '(', ')', '&', '+', ':', ';'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// O sinônimo casa com uma janela de palavras inteiras da linha;
    /// palavra com cinco ou mais letras casa também pelo início, para
    /// singular, plural e flexão regular (audiologista, ortodontia…).
    /// </summary>
    private static bool CasaPorPalavra(string[] rotulo, string[] sinonimo)
    {
        // An empty synonym, or one with more words than the label, never matches.
        if (sinonimo.Length == 0 || sinonimo.Length > rotulo.Length)
            return false;
        for (var i = 0; i + sinonimo.Length <= rotulo.Length; i++)
        {
            var casa = true;
            for (var k = 0; k < sinonimo.Length && casa; k++)
                casa = rotulo[i + k] == sinonimo[k]
                    || (sinonimo[k].Length >= 5 && rotulo[i + k].StartsWith(sinonimo[k], StringComparison.Ordinal));
            if (casa)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sinônimos por nome normalizado, na ordem em que são tentados: o
    /// primeiro que casar leva à primeira das categorias que existir;
    /// lista vazia é nome ambíguo e fica sem sugestão.
    /// </summary>
    private static readonly (string, string[])[] Sinonimos =
    [
        ("renda extra", ["servicos", "outros"]),
        ("rendas extras", ["servicos", "outros"]),
        ("freela", ["servicos", "outros"]),
        ("freelas", ["servicos", "outros"]),
        ("freelance", ["servicos", "outros"]),
        ("freelancer", ["servicos", "outros"]),
        ("bico", ["servicos", "outros"]),
        ("bicos", ["servicos", "outros"]),
        ("autonomo", ["servicos", "outros"]),
        ("trabalho autonomo", ["servicos", "outros"]),
        ("prestacao de servicos", ["servicos", "outros"]),
        ("salario", ["salario"]),
        ("ordenado", ["salario"]),
        ("13", ["13º salario"]),
        ("decimo terceiro", ["13º salario"]),
        ("ferias", ["ferias", "viagens"]),
        ("comissao", ["comissoes"]),
        ("comissoes", ["comissoes"]),
        ("pro labore", ["pro-labore"]),
        ("prolabore", ["pro-labore"]),
        ("plr", ["plr"]),
        ("participacao nos lucros", ["plr"]),
        ("vale alimentacao", ["vale-alimentacao"]),
        ("vale refeicao", ["vale-alimentacao"]),
        ("aposentadoria", ["inss"]),
        ("restituicao", ["restituicao ir"]),
        ("dividendos", ["dividendos/distribuicao de lucros"]),
        ("pensao recebida", ["pensao alimenticia recebida (direito de familia)"]),
        ("aluguel", ["aluguel pago", "aluguel recebido"]),
        ("condominio", ["condominio"]),
        ("iptu", ["iptu"]),
        ("luz", ["energia eletrica"]),
        ("energia", ["energia eletrica"]),
        ("eletricidade", ["energia eletrica"]),
        ("agua", ["agua/esgoto"]),
        ("esgoto", ["agua/esgoto"]),
        ("saneamento", ["agua/esgoto"]),
        ("gas", ["gas"]),
        ("botijao", ["gas"]),
        ("plano de celular", ["celular"]),
        ("telefone", ["celular"]),
        ("telefonia", ["celular"]),
        ("celular", ["celular"]),
        ("internet", ["internet"]),
        ("banda larga", ["internet"]),
        ("wifi", ["internet"]),
        ("tv", ["tv/streaming"]),
        ("streaming", ["tv/streaming"]),
        ("netflix", ["tv/streaming"]),
        ("spotify", ["tv/streaming"]),
        ("tv a cabo", ["tv/streaming"]),
        ("diarista", ["faxineira/diarista"]),
        ("empregada", ["faxineira/diarista"]),
        ("faxina", ["faxineira/diarista"]),
        ("reforma", ["manutencao/reparos"]),
        ("reparos", ["manutencao/reparos"]),
        ("conserto", ["manutencao/reparos"]),
        ("moveis", ["moveis/eletrodomesticos"]),
        ("eletrodomesticos", ["moveis/eletrodomesticos"]),
        ("mercado", ["supermercado"]),
        ("supermercado", ["supermercado"]),
        ("compras do mes", ["supermercado"]),
        ("feira", ["feira/acougue/padaria"]),
        ("padaria", ["feira/acougue/padaria"]),
        ("acougue", ["feira/acougue/padaria"]),
        ("hortifruti", ["feira/acougue/padaria"]),
        ("sacolao", ["feira/acougue/padaria"]),
        ("restaurante", ["restaurantes"]),
        ("restaurantes", ["restaurantes"]),
        ("almoco", ["restaurantes"]),
        ("jantar", ["restaurantes"]),
        ("comer fora", ["restaurantes"]),
        ("refeicao", ["restaurantes"]),
        ("refeicoes", ["restaurantes"]),
        ("ifood", ["lanchonete/delivery"]),
        ("delivery", ["lanchonete/delivery"]),
        ("lanche", ["lanchonete/delivery"]),
        ("lanches", ["lanchonete/delivery"]),
        ("rappi", ["lanchonete/delivery"]),
        ("gasolina", ["combustivel"]),
        ("combustivel", ["combustivel"]),
        ("posto", ["combustivel"]),
        ("etanol", ["combustivel"]),
        ("alcool", ["combustivel"]),
        ("diesel", ["combustivel"]),
        ("seguro do carro", ["seguro veiculo (auto/moto)"]),
        ("seguro auto", ["seguro veiculo (auto/moto)"]),
        ("seguro da moto", ["seguro veiculo (auto/moto)"]),
        ("seguro residencial", ["seguro residencial"]),
        ("seguro da casa", ["seguro residencial"]),
        ("seguro de vida", ["seguro de vida"]),
        ("seguro", ["seguro veiculo (auto/moto)"]),
        ("seguros", ["seguro veiculo (auto/moto)"]),
        ("ipva", ["ipva/licenciamento"]),
        ("licenciamento", ["ipva/licenciamento"]),
        ("mecanico", ["manutencao/pecas"]),
        ("oficina", ["manutencao/pecas"]),
        ("revisao do carro", ["manutencao/pecas"]),
        ("zona azul", ["estacionamento"]),
        ("sem parar", ["pedagio"]),
        ("transporte escolar", ["transporte escolar"]),
        ("onibus", ["onibus/metro/trem"]),
        ("metro", ["onibus/metro/trem"]),
        ("trem", ["onibus/metro/trem"]),
        ("transporte publico", ["onibus/metro/trem"]),
        ("bilhete unico", ["onibus/metro/trem"]),
        ("transporte", ["onibus/metro/trem"]),
        ("uber", ["taxi/apps (uber/99)"]),
        ("99", ["taxi/apps (uber/99)"]),
        ("taxi", ["taxi/apps (uber/99)"]),
        ("corrida", ["taxi/apps (uber/99)"]),
        ("corridas", ["taxi/apps (uber/99)"]),
        ("plano de saude", ["plano de saude"]),
        ("convenio", ["plano de saude"]),
        ("convenio medico", ["plano de saude"]),
        ("saude", ["plano de saude"]),
        ("plano", ["plano de saude"]),
        ("medico", ["medicos/dentista"]),
        ("medicos", ["medicos/dentista"]),
        ("consulta", ["medicos/dentista"]),
        ("consultas", ["medicos/dentista"]),
        ("dentista", ["medicos/dentista"]),
        ("exame", ["exames"]),
        ("laboratorio", ["exames"]),
        ("psicologo", ["psicologo/terapias"]),
        ("terapia", ["psicologo/terapias"]),
        ("farmacia", ["medicamentos"]),
        ("drogaria", ["medicamentos"]),
        ("remedio", ["medicamentos"]),
        ("remedios", ["medicamentos"]),
        ("oculos", ["oculos/lentes"]),
        ("academia", ["academia"]),
        ("ginastica", ["academia"]),
        ("pilates", ["academia"]),
        ("crossfit", ["academia"]),
        ("cabeleireiro", ["cabeleireiro/barbearia"]),
        ("barbeiro", ["cabeleireiro/barbearia"]),
        ("barbearia", ["cabeleireiro/barbearia"]),
        ("cosmetico", ["cosmeticos"]),
        ("maquiagem", ["cosmeticos"]),
        ("escola", ["escola/faculdade"]),
        ("faculdade", ["escola/faculdade"]),
        ("colegio", ["escola/faculdade"]),
        ("universidade", ["escola/faculdade"]),
        ("mensalidade escolar", ["escola/faculdade"]),
        ("creche", ["escola/faculdade"]),
        ("curso", ["cursos livres/idiomas"]),
        ("cursos", ["cursos livres/idiomas"]),
        ("idiomas", ["cursos livres/idiomas"]),
        ("ingles", ["cursos livres/idiomas"]),
        ("viagem", ["viagens"]),
        ("viagens", ["viagens"]),
        ("hotel", ["viagens"]),
        ("passagem", ["viagens"]),
        ("passagens", ["viagens"]),
        ("hospedagem", ["viagens"]),
        ("turismo", ["viagens"]),
        ("cinema", ["cinema/shows"]),
        ("shows", ["cinema/shows"]),
        ("teatro", ["cinema/shows"]),
        ("livro", ["livros/jogos"]),
        ("livros", ["livros/jogos"]),
        ("roupa", ["roupas"]),
        ("roupas", ["roupas"]),
        ("vestuario", ["roupas"]),
        ("calcado", ["calcados"]),
        ("sapato", ["calcados"]),
        ("sapatos", ["calcados"]),
        ("tenis", ["calcados"]),
        ("pet", ["racao"]),
        ("pets", ["racao"]),
        ("racao", ["racao"]),
        ("pet shop", ["racao"]),
        ("petshop", ["racao"]),
        ("veterinario", ["veterinario"]),
        ("vet", ["veterinario"]),
        ("banho e tosa", ["banho/tosa"]),
        ("presente", ["presentes"]),
        ("presentes", ["presentes"]),
        ("festa", ["festas/comemoracoes"]),
        ("aniversario", ["festas/comemoracoes"]),
        ("pensao", ["pensao alimenticia paga"]),
        ("imposto de renda", ["irpf/darf"]),
        ("darf", ["irpf/darf"]),
        ("irpf", ["irpf/darf"]),
        ("cartorio", ["cartorio/taxas"]),
        ("tarifa", ["tarifas bancarias"]),
        ("tarifas", ["tarifas bancarias"]),
        ("tarifa bancaria", ["tarifas bancarias"]),
        ("anuidade", ["anuidade cartao"]),
        ("juros", ["juros"]),
        ("multa", ["multas"]),
        ("cartao de credito", ["nao classificado"]),
        ("cartao", ["nao classificado"]),
        ("fatura", ["nao classificado"]),
        ("diversos", ["nao classificado"]),
        ("outras despesas", ["nao classificado"]),
        ("outros", ["outros", "nao classificado"]),
        ("outras receitas", ["outros"]),
        ("alugueis", ["aluguel pago", "aluguel recebido"]),
        ("lava jato", ["lavagem"]),
        ("wi fi", ["internet"]),
        ("pos graduacao", ["escola/faculdade"]),
        ("impostos", []),
        ("imposto", []),
        ("tributos", []),
        ("taxas e impostos", []),
        ("investimento", []),
        ("investimentos", []),
        ("aporte", []),
        ("aportes", []),
        ("poupanca", []),
        ("reserva", []),
    ];

    internal static string NomeDaFolha(CategoriaDoMapa c)
        => GradeDaPlanilha.Normalizar(c.Caminho[(c.Caminho.LastIndexOf('›') + 1)..]);

    /// <summary>
    /// id_externo da linha do mês: determinístico pelo texto, como todos
    /// os importadores do app, para a releitura não duplicar.
    /// </summary>
    public static string IdDaLinha(string mes, LinhaDaGrade l)
    {
        // The id depends only on group, label and side, never on the file or the row number. The
        // same rubric for the same month in another file gets the same id and is skipped. Two rows
        // with equal group, label and side in one sheet collide, and the second counts as skipped.
        var chave = GradeDaPlanilha.Normalizar($"{l.Grupo}|{l.Rotulo}|{(l.Receita ? "r" : "d")}");
        // The id has the form planilha:aaaa-mm: followed by the first 16 hex characters (64 bits)
        // of the SHA-256 of the normalized key, in lowercase.
        return $"{TipoDaOrigem}:{mes}:{Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(chave))).Substring(0, 16).ToLowerInvariant()}";
    }

    /// <summary>
    /// Grava a previa: uma origem_import «planilha» com o hash do
    /// arquivo, um lançamento por combinação mês x rubrica marcada
    /// (último dia do mês, categoria e sinal da prévia, rótulo da
    /// rubrica), pulando o id_externo que já existe na conta (releitura
    /// não duplica).
    /// </summary>
    public ResultadoDaPlanilha Gravar(PreviaDaPlanilha previa)
    {
        if (previa.Recusa is not null)
            throw new InvalidOperationException(previa.Recusa);
        // The message names at most three lines and gives the count of the rest.
        if (previa.SemCategoria.Count > 0)
            throw new InvalidOperationException("Escolha a categoria de " +
                string.Join(", ", previa.SemCategoria.Take(3).Select(l => $"«{l.Linha.Rotulo}»")) +
                (previa.SemCategoria.Count > 3 ? $" e de mais {previa.SemCategoria.Count - 3}" : "") +
                ", ou desmarque a linha.");
        // Keep the position i from the full month list before filtering, because each line's
        // Valores is indexed by that full list, not by the marked months only.
        var meses = previa.Meses.Select((m, i) => (m, i)).Where(x => x.m.Trazer).ToList();
        if (meses.Count == 0)
            throw new InvalidOperationException("Marque pelo menos um mês para trazer.");

        var catsPorId = Categorias().ToDictionary(c => c.Id);
        foreach (var l in previa.Linhas.Where(l => l.Trazer))
        {
            // Every marked line must have a CategoriaId by now. The category is checked again
            // against the current list, since it may have been deactivated or gained a child since
            // the preview.
            if (!catsPorId.TryGetValue(l.CategoriaId!.Value, out var cat))
                throw new InvalidOperationException($"A categoria escolhida para «{l.Linha.Rotulo}» não está à vista no BRABELIX: escolha outra.");
            // The category's side must match the line's side, because the sign rule above trusts
            // the line's side.
            if (cat.Receita != l.Linha.Receita)
                throw new InvalidOperationException($"«{l.Linha.Rotulo}» é {(l.Linha.Receita ? "receita" : "despesa")} na planilha e a categoria escolhida é de {(cat.Receita ? "receita" : "despesa")}: escolha uma de {(l.Linha.Receita ? "receita" : "despesa")}.");
        }

        // Looked up by codigo before the atomic block, so a base without it fails before anything
        // is written.
        var contrapartida = _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c", new { c = CodigoContrapartida })
            ?? throw new InvalidOperationException("A base está sem a categoria da contrapartida da planilha (migração 187): abra a base com o BRABELIX atualizado.");

        return Atomico.Executar(_conn, "import_planilha", () =>
        {
            var contaId = ContaDaPlanilha();
            var origem = new OrigemImportRepository(_conn).Inserir(OrigemImport.Nova(TipoDaOrigem, previa.ArquivoNome, previa.Hash, "planilha:grade"));
            var lancRepo = new LancamentoRepository(_conn);
            var novos = 0;
            var pulados = 0;
            var meses_ = 0;
            decimal somaReceita = 0m, somaDespesa = 0m;
            foreach (var (m, i) in meses)
            {
                var diaDoMes = UltimoDia(m.Mes); // Fim do mês.
                decimal soma = 0m;
                // Um mês com tudo zero ou vazio nas rubricas escolhidas
                // não vira lançamento nem ganha contrapartida.
                var rubricasDoMes = 0;
                foreach (var l in previa.Linhas.Where(l => l.Trazer))
                {
                    // Skip when the line has fewer values than months, when the cell is empty, or
                    // when it is zero. None of these counts as skipped or new.
                    if (i >= l.Linha.Valores.Count || l.Linha.Valores[i] is not { } v || v == 0m)
                        continue;
                    var id = IdDaLinha(m.Mes, l.Linha);
                    // The duplicate check is scoped to this account, which every planilha import
                    // reuses.
                    var jaExiste = _conn.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM lancamento WHERE conta_id=@conta AND id_externo=@id)",
                        new { conta = contaId, id }) == 1;
                    if (jaExiste) { pulados++; continue; }
                    // Sign rule: receita keeps the sheet value. Despesa keeps it when the sheet
                    // already stores expenses as negative, and is negated otherwise. The result is
                    // rounded to two decimals, so a despesa of 150.456 on a positive sheet becomes
                    // -150.46.
                    var valor = Math.Round(l.Linha.Receita ? v : previa.DespesaNegativa ? v : -v, 2);
                    lancRepo.Inserir(Lancamento.Novo(contaId, diaDoMes, valor, l.CategoriaId!.Value,
                        l.Linha.Rotulo + " (da planilha)", origem.Id, id)
                        with { Observacao = $"Total do mês vindo da planilha «{previa.ArquivoNome}», linha {l.Linha.Numero}" });
                    soma += valor;
                    novos++;
                    rubricasDoMes++;
                    // Totals go by the sign of the stored value, not the line's side. A negative
                    // value on a receita line adds to somaDespesa.
                    if (valor > 0) somaReceita += valor; else somaDespesa += -valor;
                }
                // A month where every marked line was empty or already present gets no counterpart
                // and is not counted in meses_.
                if (rubricasDoMes == 0)
                    continue;
                meses_++;
                // Contrapartida: com a soma na categoria de
                // transferência, o mês da conta fecha em zero.
                if (soma != 0m)
                    lancRepo.Inserir(Lancamento.Novo(contaId, diaDoMes, -soma, contrapartida,
                        "Contrapartida da planilha (o mês fecha em zero)", origem.Id,
                        $"{TipoDaOrigem}:{m.Mes}:contrapartida:{origem.Id}"));
            }
            // Zero new launches ends in an exception rather than a result, even though the origin
            // row was already inserted inside this same Atomico.Executar call.
            if (novos == 0)
                throw new InvalidOperationException(pulados > 0
                    ? $"Nada novo: as {pulados} linhas desta planilha já estão no BRABELIX (vieram de outro arquivo)."
                    : "Nada a trazer: as linhas marcadas estão vazias nos meses marcados.");
            return new ResultadoDaPlanilha(origem.Id, contaId, novos, meses_, pulados, somaReceita, somaDespesa);
        });
    }

    /// <summary>
    /// Conta de tipo outra, oculta: fora do Dashboard, como as contas
    /// de rótulo.
    /// </summary>
    private long ContaDaPlanilha()
    {
        // The lowest-id account with this name and type is reused by every import.
        var existente = _conn.ExecuteScalar<long?>("SELECT id FROM conta WHERE nome=@n AND tipo='outra' ORDER BY id LIMIT 1", new { n = NomeDaConta });
        if (existente is not null)
            return existente.Value;
        var repo = new ContaRepository(_conn);
        var id = repo.Inserir(Conta.Nova(NomeDaConta, "outra"), TitularDaContaNova.TitularDaBase(_conn)).Id;
        // The account is created hidden, so the planilha history stays out of the Dashboard.
        repo.DefinirOculta(id, true);
        return id;
    }

    private static string UltimoDia(string mes)
    {
        // mes must be in aaaa-mm form. February of a leap year gives day 29.
        var ano = int.Parse(mes[..4], CultureInfo.InvariantCulture);
        var m = int.Parse(mes[5..7], CultureInfo.InvariantCulture);
        var fim = new DateTime(ano, m, DateTime.DaysInMonth(ano, m));
        return fim.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Nome do mês em pt-BR, como a coluna aparece na planilha.</summary>
    public static string MesPorExtenso(string mes)
        => new DateTime(int.Parse(mes[..4], CultureInfo.InvariantCulture), int.Parse(mes[5..7], CultureInfo.InvariantCulture), 1)
            .ToString("MMMM", Br) + "/" + mes[..4];
}
