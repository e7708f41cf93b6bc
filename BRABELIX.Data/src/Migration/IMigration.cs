namespace BRABELIX.Data.Migration;

/// <summary>
/// Uma mudança de esquema. Regras que valem pra toda migration deste projeto:
/// <list type="bullet">
///   <item>Só AVANÇA. Nunca reescreve migration já publicada — corrige-se com uma nova.</item>
///   <item>Não abre transação nem commita: roda <b>dentro da transação do runner</b>, que também grava a
///   versão em <c>__schema_migrations</c>. Se o <see cref="Up"/> lançar, tudo volta — inclusive o registro.</item>
///   <item>Migration de <b>reescrita de tabela</b> (copiar colunas pra mudar uma constraint) não é
///   segura dentro de transação quando <c>PRAGMA foreign_keys=ON</c> — por isso marca
///   <see cref="PrecisaFkDesligada"/>. Migration de ADIÇÃO (<c>ADD COLUMN</c>, <c>CREATE INDEX</c>) pode
///   deixar false.</item>
/// </list>
/// O banco guarda a versão do esquema no próprio arquivo, o que amarra cada banco à versão do binário
/// que o aplicou.
/// </summary>
public interface IMigration
{
    /// <summary>Versão monotônica, exclusiva. Define a ordem de aplicação.</summary>
    int Version { get; }

    /// <summary>Descrição curta — vai pra tabela <c>__schema_migrations</c>.</summary>
    string Name { get; }

    /// <summary>Aplica a mudança. Roda dentro de transação gerida pelo runner.</summary>
    void Up(Microsoft.Data.Sqlite.SqliteConnection conn);

    /// <summary>True quando o <see cref="Up"/> reconstrói tabela com dados (cria-copia-apaga-renomeia) e o
    /// runner tem de DESLIGAR o <c>PRAGMA foreign_keys</c> enquanto aplica. Falso em migration de adição.</summary>
    bool PrecisaFkDesligada => false;
}
