using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M017 — A **FUNDAÇÃO da declaração anual**, migration forward-only nº 17.
///
/// ## O que esta fatia constrói
/// Cria `pessoa`, o LOOKUP aberto `tipo_unidade_declaratoria` (seed só com `'pessoa'`),
/// `unidade_declaratoria`, `declaracao`, `declaracao_membro` e `bem_fracao_declarada`, e as
/// travas que tornam a declaração **entregue** imutável.
///
/// ## 🔑 **O DELETE**
/// As travas de `BEFORE UPDATE` sozinhas deixariam **apagar** uma fração ou um membro de uma
/// declaração **entregue** e assim **reescrever o retrato do ano**. Por isso esta migration cria
/// também três `BEFORE DELETE`: na declaração entregue, nas frações e nos membros dela.
///
/// ## Decisões
/// - `declaracao.ano` é **o ano-calendário (base)**, não o de entrega; fica entre 1900 e 2200,
///   **não se troca** depois de gravado, e `UNIQUE (unidade_declaratoria_id, ano)`.
/// - `entregue` é porta de mão única; forma canônica:
///   `(estado='entregue') = (entregue_em IS NOT NULL)` — **meia declaração entregue nunca se
///   escreve**.
/// - `bem_fracao_declarada` é **a FRAÇÃO DO USUÁRIO**, em (0, 1], uma por bem por declaração
///   (UNIQUE `(bem_id, declaracao_id)`), e **NÃO existe Σ=100%**.
/// - `declaracao_membro`: papel `declarante`, `dependente` ou `conjuge_incluido`, com
///   **exatamente um** declarante por declaração (índice único parcial).
/// - **`exige_pessoa` é LINHA na tabela-alvo, NÃO `CHECK`**, o que mantém o conjunto de tipos
///   de unidade aberto.
/// </summary>
public sealed class M017_PessoaEDeclaracao : IMigration
{
    public int Version => 17;
    public string Name => "pessoa-e-declaracao";

    // ── formas textuais validadas por CHECK; `v` é trocado pelo nome da coluna (Para) ──────────
    // Carimbo `yyyy-MM-ddTHH:mm:ss` e data `yyyy-MM-dd` (a partir de 1900-01-01).
    private const string ChkCarimbo =
        "v GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9]' "
      + "AND substr(v,6,2) BETWEEN '01' AND '12' AND substr(v,9,2) BETWEEN '01' AND '31' "
      + "AND substr(v,12,2) BETWEEN '00' AND '23' AND substr(v,15,2) BETWEEN '00' AND '59' "
      + "AND substr(v,18,2) BETWEEN '00' AND '59'";
    /// <summary>
    /// The year floor works as plain text comparison because the GLOB fixes the shape at ten
    /// zero-padded characters, so text order equals date order. Month and day are only checked as
    /// ranges, 01–12 and 01–31.
    /// </summary>
    private const string ChkDate =
        "v GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]' "
      + "AND v >= '1900-01-01' "
      + "AND substr(v,6,2) BETWEEN '01' AND '12' AND substr(v,9,2) BETWEEN '01' AND '31'";

    // ── fração estrita (0, 1] como texto decimal ───────────────────────────────────────────────
    // Só dígitos e um ponto, sem ponto nas pontas (`'0.5.5'`, `'.5'` e `'1.'` não entram).
    private const string ChkRateEstrito =
        "((v = '0' OR v = '1' OR "
      + "((v GLOB '0.[0-9]*' OR (v GLOB '1.[0]*' AND v NOT GLOB '1.*[1-9]*')) "
      + "AND v NOT GLOB '*[^0-9.]*' AND v NOT GLOB '*.*.*' AND v NOT GLOB '.*' "
      + "AND v NOT GLOB '*.')) AND v GLOB '*[1-9]*')";

    /// <summary>
    /// The \b boundaries replace v only as a whole token, so substr(v,6,2) becomes
    /// substr(data_nascimento,6,2) while longer words are left intact. The column name goes into
    /// the SQL text verbatim and must be a fixed identifier.
    /// </summary>
    private static string Para(string expr, string coluna)
        => Regex.Replace(expr, @"\bv\b", coluna);

    /// <summary>
    /// All statements go in one command text. IF NOT EXISTS on every table, index and trigger, plus
    /// INSERT OR IGNORE on the seed, let a rerun pass without duplicate-object or duplicate-row
    /// errors.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The fraction template carries its own outer parentheses, which is why its CHECK is
        // written without them. Worked cases: '0.25', '1' and '1.000' pass. '0' and '0.000' fail
        // because no digit 1–9 appears, and '1.5' fails because only zeros may follow '1.'.
        cmd.CommandText = $@"
-- ═══ §A.1 · pessoa ═══════════════════════════════════════════════════════════════════════════
CREATE TABLE IF NOT EXISTS pessoa (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    nome            TEXT NOT NULL,
    cpf             TEXT,
    data_nascimento TEXT CHECK ({Para(ChkDate, "data_nascimento")}),
    -- §A.1: inativa NÃO apaga histórico
    estado_ciclo    TEXT NOT NULL DEFAULT 'ativa'   CHECK (estado_ciclo IN ('ativa','inativa')),
    visibilidade    TEXT NOT NULL DEFAULT 'visivel' CHECK (visibilidade IN ('visivel','oculta')),
    criado_em       TEXT NOT NULL CHECK ({Para(ChkCarimbo, "criado_em")})
);
-- nome único CASE-INSENSITIVE (§A.1)
CREATE UNIQUE INDEX IF NOT EXISTS ux_pessoa_nome ON pessoa (nome COLLATE NOCASE);
-- 🔑 A-1d: UNIQUE **PARCIAL**, porque o CPF é OPCIONAL POR DESENHO (recém-nascido pode não ter).
--    Sem o parcial, dois sem CPF colidiriam; sem o único, a mesma pessoa entrava duas vezes.
CREATE UNIQUE INDEX IF NOT EXISTS ux_pessoa_cpf ON pessoa (cpf) WHERE cpf IS NOT NULL;

-- ═══ §A.4 · tipo_unidade_declaratoria — LOOKUP, conjunto ABERTO (a reserva de forma) ══════════
CREATE TABLE IF NOT EXISTS tipo_unidade_declaratoria (
    codigo           TEXT PRIMARY KEY,
    rotulo           TEXT NOT NULL,
    tem_fim_previsto INTEGER NOT NULL DEFAULT 0 CHECK (tem_fim_previsto IN (0,1)),
    -- 🔑 A-1d: é ESTE DADO que diz se a unidade exige `pessoa_id`. A regra saiu do CHECK e virou LINHA,
    --    que é o que mantém o conjunto ABERTO — a porta do espólio.
    exige_pessoa     INTEGER NOT NULL DEFAULT 1 CHECK (exige_pessoa IN (0,1))
);
-- §A.4: «seed: 'pessoa', e só ele». 'espolio' é LINHA FUTURA — aditiva, sem redesenho.
INSERT OR IGNORE INTO tipo_unidade_declaratoria (codigo, rotulo, tem_fim_previsto, exige_pessoa)
VALUES ('pessoa', 'Pessoa física', 0, 1);

-- ═══ §A.5 · unidade_declaratoria ═════════════════════════════════════════════════════════════
CREATE TABLE IF NOT EXISTS unidade_declaratoria (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    tipo_codigo     TEXT NOT NULL REFERENCES tipo_unidade_declaratoria(codigo) ON DELETE RESTRICT,
    -- ⚠️ NULL-ável no BANCO de propósito: a obrigatoriedade depende de `exige_pessoa` na tabela-alvo,
    --    e o SQLite não faz CHECK cruzando tabelas. É invariante de APLICAÇÃO — dito, não fingido.
    pessoa_id       INTEGER REFERENCES pessoa(id) ON DELETE RESTRICT,
    rotulo          TEXT NOT NULL,
    vigencia_inicio TEXT NOT NULL CHECK ({Para(ChkDate, "vigencia_inicio")}),
    vigencia_fim    TEXT          CHECK ({Para(ChkDate, "vigencia_fim")}),
    ativa           INTEGER NOT NULL DEFAULT 1 CHECK (ativa IN (0,1)),
    criado_em       TEXT NOT NULL CHECK ({Para(ChkCarimbo, "criado_em")})
);

-- ═══ §A.6 · declaracao — A ENTIDADE NOVA (ADR 0043 · D-33) ═══════════════════════════════════
CREATE TABLE IF NOT EXISTS declaracao (
    id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    unidade_declaratoria_id INTEGER NOT NULL REFERENCES unidade_declaratoria(id) ON DELETE RESTRICT,
    -- ano-CALENDÁRIO (base), não o de entrega
    ano                     INTEGER NOT NULL CHECK (ano BETWEEN 1900 AND 2200),
    forma                   TEXT CHECK (forma IN ('completa','simplificada')),
    arranjo_conjugal        TEXT NOT NULL DEFAULT 'solteiro'
                            CHECK (arranjo_conjugal IN ('solteiro','conjuge_junto','conjuge_separado')),
    -- `entregue` é PORTA DE MÃO ÚNICA: dispara a R-IMU-1 em tudo que aponta para esta declaração
    estado                  TEXT NOT NULL DEFAULT 'rascunho' CHECK (estado IN ('rascunho','entregue')),
    entregue_em             TEXT CHECK ({Para(ChkDate, "entregue_em")}),
    criado_em               TEXT NOT NULL CHECK ({Para(ChkCarimbo, "criado_em")}),
    -- §0.5, forma canônica do `sse`: entregue SEM data e data SEM entrega são ambos ficção
    CHECK ((estado = 'entregue') = (entregue_em IS NOT NULL))
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_declaracao_unidade_ano
    ON declaracao (unidade_declaratoria_id, ano);

-- ═══ §A.7 · declaracao_membro — o conjunto que SOMA ══════════════════════════════════════════
CREATE TABLE IF NOT EXISTS declaracao_membro (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    declaracao_id       INTEGER NOT NULL REFERENCES declaracao(id) ON DELETE RESTRICT,
    pessoa_id           INTEGER NOT NULL REFERENCES pessoa(id)     ON DELETE RESTRICT,
    papel_na_declaracao TEXT NOT NULL
                        CHECK (papel_na_declaracao IN ('declarante','dependente','conjuge_incluido')),
    criado_em           TEXT NOT NULL CHECK ({Para(ChkCarimbo, "criado_em")})
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_declaracao_membro
    ON declaracao_membro (declaracao_id, pessoa_id);
-- §A.7: EXATAMENTE 1 declarante — índice único PARCIAL (dependentes podem ser vários)
CREATE UNIQUE INDEX IF NOT EXISTS ux_declaracao_um_declarante
    ON declaracao_membro (declaracao_id) WHERE papel_na_declaracao = 'declarante';

-- ═══ §A.8 · bem_fracao_declarada — co-propriedade = a FRAÇÃO DO USUÁRIO, DATADA ══════════════
-- 🔑 «a granularidade % no cadastro fingiria uma verdade que só se decide ao declarar»
-- ⚠️ NÃO existe Σ=100%: o app registra APENAS a fração do usuário e não conhece os co-proprietários.
CREATE TABLE IF NOT EXISTS bem_fracao_declarada (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    bem_id        INTEGER NOT NULL REFERENCES bem(id)        ON DELETE RESTRICT,
    declaracao_id INTEGER NOT NULL REFERENCES declaracao(id) ON DELETE RESTRICT,
    fracao        TEXT NOT NULL DEFAULT '1' CHECK {Para(ChkRateEstrito, "fracao")},
    criado_em     TEXT NOT NULL CHECK ({Para(ChkCarimbo, "criado_em")})
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_bem_fracao_declarada
    ON bem_fracao_declarada (bem_id, declaracao_id);

-- ═══ §0.4 · AS TRAVAS — copiadas do documento, não reinventadas ═══════════════════════════════

-- §0.4 nº2 · a PORTA DE MÃO ÚNICA
CREATE TRIGGER IF NOT EXISTS tr_declaracao_mao_unica BEFORE UPDATE OF estado ON declaracao
FOR EACH ROW WHEN OLD.estado = 'entregue' AND NEW.estado <> 'entregue'
BEGIN SELECT RAISE(ABORT, 'Declaracao ENTREGUE nao volta a rascunho.'); END;

-- §0.4-bis nº5 · mudar o ANO muda a LEI aplicavel a linha inteira
CREATE TRIGGER IF NOT EXISTS tr_declaracao_ano_imutavel BEFORE UPDATE OF ano ON declaracao
FOR EACH ROW WHEN NEW.ano <> OLD.ano
BEGIN SELECT RAISE(ABORT, 'O ano da declaracao define a LEI aplicavel: nao se troca.'); END;

-- §0.4-bis nº6 · a FRACAO declarada de um bem
CREATE TRIGGER IF NOT EXISTS tr_bem_fracao_declarada_imutavel
BEFORE UPDATE OF fracao ON bem_fracao_declarada
FOR EACH ROW WHEN NEW.fracao IS NOT OLD.fracao
BEGIN SELECT RAISE(ABORT, 'R-IMU-1: a fracao DECLARADA e historica.'); END;

-- §0.4-bis nº7 · o PAPEL na declaracao ENTREGUE (cross-table: o CHECK nao alcanca)
CREATE TRIGGER IF NOT EXISTS tr_declaracao_membro_papel_imutavel
BEFORE UPDATE OF papel_na_declaracao ON declaracao_membro
FOR EACH ROW WHEN NEW.papel_na_declaracao <> OLD.papel_na_declaracao
              AND EXISTS (SELECT 1 FROM declaracao WHERE id = OLD.declaracao_id AND estado = 'entregue')
BEGIN SELECT RAISE(ABORT, 'Declaracao ENTREGUE: quem somou nela nao troca de papel.'); END;

-- ═══ 🔴 A SEXTA CEGUEIRA — a metade que esta fatia solda ══════════════════════════════════════
-- Os treze TRIGGER do §0.4 sao TODOS `BEFORE UPDATE`. Sem estes, bastaria APAGAR para reescrever
-- o retrato do ano — e a imutabilidade seria meia.
CREATE TRIGGER IF NOT EXISTS tr_declaracao_entregue_nao_apaga BEFORE DELETE ON declaracao
FOR EACH ROW WHEN OLD.estado = 'entregue'
BEGIN SELECT RAISE(ABORT, 'Declaracao ENTREGUE nao se apaga: e o retrato do ano que foi a Receita.'); END;

CREATE TRIGGER IF NOT EXISTS tr_fracao_de_entregue_nao_apaga BEFORE DELETE ON bem_fracao_declarada
FOR EACH ROW WHEN EXISTS (SELECT 1 FROM declaracao WHERE id = OLD.declaracao_id AND estado = 'entregue')
BEGIN SELECT RAISE(ABORT, 'R-IMU-1: a fracao de uma declaracao ENTREGUE nao se apaga.'); END;

CREATE TRIGGER IF NOT EXISTS tr_membro_de_entregue_nao_apaga BEFORE DELETE ON declaracao_membro
FOR EACH ROW WHEN EXISTS (SELECT 1 FROM declaracao WHERE id = OLD.declaracao_id AND estado = 'entregue')
BEGIN SELECT RAISE(ABORT, 'Declaracao ENTREGUE: quem somou nela nao se apaga.'); END;
";
        // A failing statement stops the batch there, and statements already run stay applied
        // unless an enclosing transaction rolls them back. The IF NOT EXISTS guards let a later
        // run finish the rest.
        cmd.ExecuteNonQuery();
    }
}
