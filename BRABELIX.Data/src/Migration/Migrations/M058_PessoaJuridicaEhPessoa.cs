/*
 * Lets pessoa hold legal entities by adding natureza, which defaults to 'fisica' so every existing
 * row stays valid, and an optional cnpj that must be unique only where present. Triggers on insert
 * and update of pessoa reject rows that mix the two kinds. An insert trigger on
 * unidade_declaratoria refuses to point at a 'juridica' person. Each trigger is dropped if it
 * exists before being created, so a repeated run does not fail on a name already in use.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Pessoa jurídica — o MEI, a sociedade, o fundo.
/// <para><b>A lição</b>: <c>pessoa</c> é o titular de aplicação financeira, e o titular de aplicação
/// financeira é <i>aquele que recebe informe de rendimentos</i> — o banco não pergunta a natureza
/// de quem abre a conta.</para>
/// <para>A pessoa ganha a <c>natureza</c> ('fisica' | 'juridica') e o <c>cnpj</c>; os gatilhos
/// mantêm os invariantes: PJ sem CPF, nascimento ou dependência de IRPF, PF sem CNPJ, e PJ fora da
/// unidade declaratória.</para>
/// </summary>
public sealed class M058_PessoaJuridicaEhPessoa : IMigration
{
    public int Version => 58;
    public string Name => "pessoa-juridica-eh-pessoa";

    /// <summary>
    /// Worked cases for the pessoa triggers: natureza 'juridica' with cpf, data_nascimento and cnpj
    /// all NULL and dependente_irpf 0 is accepted. The same row with dependente_irpf 1, or with any
    /// cpf, aborts. Natureza 'fisica' with cnpj '123' aborts. The update triggers test NEW, so an
    /// update aborts on any row whose final values break the rule, even if only an unrelated column
    /// changed.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The partial unique index lets any number of rows keep cnpj NULL, while a second row with
        // the same non-NULL cnpj fails. In the unidade_declaratoria trigger, the subquery yields
        // NULL when pessoa_id matches no pessoa, so the comparison is not true and the trigger
        // does not fire. The rule only applies when the referenced row exists and is 'juridica'.
        cmd.CommandText = """

            -- ═══ 1 · A NATUREZA ═══════════════════════════════════════════════════════════════════════
            -- ⚠️ DEFAULT 'fisica': numa base existente TODA pessoa é física, e é isso que ela é. Deixar
            --    NULL obrigaria cada leitura a tratar «natureza desconhecida», que ⛔ existe de verdade.
            ALTER TABLE pessoa ADD COLUMN natureza TEXT NOT NULL DEFAULT 'fisica'
                CHECK (natureza IN ('fisica','juridica'));

            -- ═══ 2 · O CNPJ ═══════════════════════════════════════════════════════════════════════════
            -- 🔑 OPCIONAL, como o CPF é — e pelo mesmo motivo de lá: o usuário pode cadastrar a empresa
            --    antes de ter o número à mão, e recusar o cadastro por causa disso seria travar o começo.
            ALTER TABLE pessoa ADD COLUMN cnpj TEXT;

            -- ⚠️ ÚNICO PARCIAL, igual ao do CPF: sem o parcial, duas PJ sem CNPJ colidiriam; sem o único, a
            --    mesma empresa entraria duas vezes e o saldo dela ficaria dividido em dois galhos.
            CREATE UNIQUE INDEX IF NOT EXISTS ux_pessoa_cnpj ON pessoa (cnpj) WHERE cnpj IS NOT NULL;

            CREATE INDEX IF NOT EXISTS ix_pessoa_natureza ON pessoa(natureza);

            -- ═══ 3 · OS INVARIANTES ════════════════════════════════════════════════════════════════════
            -- 🔴 PJ ⛔ tem CPF, ⛔ nasce e ⛔ é dependente de IRPF. Uma PJ marcada `dependente_irpf` entraria
            --    na base de cálculo da declaração de alguém — e isso é dinheiro errado ao fisco, ⛔ estética.
            DROP TRIGGER IF EXISTS tr_pessoa_juridica_nao_e_fisica_ins;
            CREATE TRIGGER tr_pessoa_juridica_nao_e_fisica_ins
            BEFORE INSERT ON pessoa
            WHEN NEW.natureza = 'juridica'
                 AND (NEW.cpf IS NOT NULL OR NEW.data_nascimento IS NOT NULL OR NEW.dependente_irpf = 1)
            BEGIN
                SELECT RAISE(ABORT, 'pessoa juridica nao tem CPF, data de nascimento nem dependencia de IRPF');
            END;

            DROP TRIGGER IF EXISTS tr_pessoa_juridica_nao_e_fisica_upd;
            CREATE TRIGGER tr_pessoa_juridica_nao_e_fisica_upd
            BEFORE UPDATE ON pessoa
            WHEN NEW.natureza = 'juridica'
                 AND (NEW.cpf IS NOT NULL OR NEW.data_nascimento IS NOT NULL OR NEW.dependente_irpf = 1)
            BEGIN
                SELECT RAISE(ABORT, 'pessoa juridica nao tem CPF, data de nascimento nem dependencia de IRPF');
            END;

            -- 🔑 E o contrário: PF ⛔ tem CNPJ. Sem esta perna, o invariante seria de mão única e a base
            --    aceitaria uma pessoa física com CNPJ — que é o mesmo erro, virado do avesso.
            DROP TRIGGER IF EXISTS tr_pessoa_fisica_nao_tem_cnpj_ins;
            CREATE TRIGGER tr_pessoa_fisica_nao_tem_cnpj_ins
            BEFORE INSERT ON pessoa
            WHEN NEW.natureza = 'fisica' AND NEW.cnpj IS NOT NULL
            BEGIN
                SELECT RAISE(ABORT, 'pessoa fisica nao tem CNPJ');
            END;

            DROP TRIGGER IF EXISTS tr_pessoa_fisica_nao_tem_cnpj_upd;
            CREATE TRIGGER tr_pessoa_fisica_nao_tem_cnpj_upd
            BEFORE UPDATE ON pessoa
            WHEN NEW.natureza = 'fisica' AND NEW.cnpj IS NOT NULL
            BEGIN
                SELECT RAISE(ABORT, 'pessoa fisica nao tem CNPJ');
            END;

            -- 🔴 E a PJ ⛔ DECLARA IRPF. A `unidade_declaratoria` é a unidade da DECLARAÇÃO de pessoa física;
            --    apontá-la para uma PJ faria o espelho DIRPF somar patrimônio de empresa ao do titular — que é
            --    exatamente o «não soma» do ADR 0031, e o pior jeito de quebrá-lo.
            DROP TRIGGER IF EXISTS tr_unidade_declaratoria_nao_aceita_pj_ins;
            CREATE TRIGGER tr_unidade_declaratoria_nao_aceita_pj_ins
            BEFORE INSERT ON unidade_declaratoria
            WHEN NEW.pessoa_id IS NOT NULL
                 AND (SELECT natureza FROM pessoa WHERE id = NEW.pessoa_id) = 'juridica'
            BEGIN
                SELECT RAISE(ABORT, 'pessoa juridica nao declara IRPF: a unidade declaratoria e da pessoa fisica');
            END;

            """;
        // Any failing statement raises an exception, and the remaining statements of the command
        // do not run.
        cmd.ExecuteNonQuery();
    }
}
