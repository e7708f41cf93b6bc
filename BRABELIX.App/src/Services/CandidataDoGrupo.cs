/*
 * Records for an aporte: a labeled account, a destination keyed by type and target id, and a
 * scheduled aporte tied to a meta.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services
{
    public sealed record ContaDoAporte(long Id, string Rotulo);
    public sealed record DestinoDoAporte(string Tipo, long AlvoId, string Nome, bool DaMeta)
    {
        /// <summary>
        /// Joins type and id, so Tipo "conta" with AlvoId 7 gives "conta:7".
        /// </summary>
        public string Chave => $"{Tipo}:{AlvoId}";
        public string Rotulo => DaMeta ? Nome + " (já está nesta meta)" : Nome;
    }
    public sealed record AporteNaAgenda(string Grupo, long MetaId, string Tipo, long AlvoId);
}
