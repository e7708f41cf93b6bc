using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRABELIX.App;

namespace BRABELIX.App.Services
{
    /// <summary>
    /// O andamento da atualização das conexões: quantas estão em curso, qual
    /// delas está sendo atualizada agora, há quanto tempo cada uma espera a
    /// instituição, e quais já estão prontas.
    ///
    /// A conta é por PESO, não por conexões prontas: cada conexão pesa em
    /// unidades de uma conta, e cada conta que chega anda uma unidade. O
    /// percentual fica em no máximo 99 enquanto a atualização não termina.
    /// </summary>
    public sealed class AndamentoDaAtualizacao
    {
        private readonly System.Func<System.DateTimeOffset> _agora;
        private readonly List<Conexao> _conexoes = new List<Conexao>();

        public AndamentoDaAtualizacao(System.Func<System.DateTimeOffset>? agora = null)
        {
            _agora = agora ?? (() => PerfilDoProcesso.Relogio().Agora);
        }

        public event System.Action<Conexao>? Mudou;

        public bool EmCurso { get; private set; }

        public IReadOnlyList<Conexao> Conexoes => _conexoes;

        public void Comecar(IEnumerable<(string Id, string Instituicao, int Peso)> conexoes)
        {
            _conexoes.Clear();
            foreach ((string id, string instituicao, int peso) in conexoes)
            {
                // Ids repeated in the input are dropped after the first, and any weight below 1
                // becomes 1, so every connection counts toward the total.
                if (_conexoes.All(c => c.Id != id))
                    _conexoes.Add(new Conexao(id, instituicao, Math.Max(1, peso)) { Fase = Fase.NaFila });
            }
            // An empty list leaves the refresh not in progress, so Terminar then raises no Acabou.
            EmCurso = _conexoes.Count > 0;
        }

        public void Comecou(string id)
        {
            var c = Achar(id);
            // Only a queued connection can start; a repeated or unknown id changes nothing and
            // raises no event.
            if (c == null || c.Fase != Fase.NaFila) return;
            c.Fase = Fase.Atualizando;
            c.Desde = _agora();
            Mudou?.Invoke(c);
        }

        /// Mais uma das contas da conexão chegou.
        public void ContaTerminou(string id)
        {
            var c = Achar(id);
            if (c == null || c.Fase == Fase.Pronta) return;
            // An account can arrive before Comecou is called, so the first arrival also moves the
            // connection out of the queue.
            if (c.Fase == Fase.NaFila) { c.Fase = Fase.Atualizando; c.Desde = _agora(); }
            // Arrivals stop one short of the weight, so a connection is never counted as complete
            // until its institution reports the end. With weight 3, a fourth arrival still leaves
            // 2.
            if (c.Terminadas < c.Peso - 1) c.Terminadas++;
            Mudou?.Invoke(c);
        }

        public void InstituicaoTerminou(string id)
        {
            var c = Achar(id);
            if (c == null || c.Fase == Fase.Pronta) return;
            // Whatever accounts arrived before, the connection now counts its full weight.
            c.Terminadas = c.Peso;
            c.Fase = Fase.Pronta;
            c.TerminouEm = _agora();
            Mudou?.Invoke(c);
        }

        public void Terminar()
        {
            if (!EmCurso) return;
            EmCurso = false;
            Acabou?.Invoke();
        }

        public event System.Action? Acabou;

        public int PesoTotal => _conexoes.Sum(c => c.Peso);
        public int PesoFeito => _conexoes.Sum(c => c.Terminadas);

        /// <summary>
        /// Integer division rounds down and is capped at 99. For example, weights 3 and 1 with 3
        /// done give 300/4 = 75, and all 4 done still shows 99. The value is null when there are no
        /// connections.
        /// </summary>
        public int? Percentual => PesoTotal > 0 ? Math.Min(99, PesoFeito * 100 / PesoTotal) : (int?)null;

        public int Prontas => _conexoes.Count(c => c.Fase == Fase.Pronta);

        public string Frase()
        {
            if (_conexoes.Count == 0) return "";
            if (!EmCurso)
            {
                // The value is null when no connection got to Pronta, and then the time is left
                // out.
                var fim = _conexoes.Max(c => c.TerminouEm);
                return "Pronto: " + Plural.De(Prontas, "conexão atualizada", "conexões atualizadas")
                    + (fim is { } t ? " às " + t.ToString("HH:mm", CultureInfo.InvariantCulture) : "") + ".";
            }
            var agora = _conexoes.FirstOrDefault(c => c.Fase == Fase.Atualizando);
            // The number shown is the one being worked on, so it is done plus one, kept from going
            // past the total.
            int n = Math.Min(_conexoes.Count, Prontas + 1);
            return $"Atualizando {n} de {_conexoes.Count} {(_conexoes.Count == 1 ? "conexão" : "conexões")} ({Percentual}%)"
                + (agora != null ? ": agora " + agora.Instituicao + "." : ".");
        }

        /// <summary>O andamento de UMA instituição — o que o cartão dela mostra.</summary>
        public string? SituacaoDe(System.Func<string, bool> daInstituicao)
        {
            var da = _conexoes.Where(c => daInstituicao(c.Instituicao)).ToList();
            if (da.Count == 0) return null;
            if (da.All(c => c.Fase == Fase.Pronta))
                return "Pronta · " + da.Max(c => c.TerminouEm)!.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
            var agora = da.FirstOrDefault(c => c.Fase == Fase.Atualizando);
            if (agora != null)
            {
                // Sem nenhuma conta chegada ainda, a espera é da instituição:
                // mostra há quanto tempo ela começou.
                if (agora.Terminadas == 0 && agora.Desde is { } inicio)
                {
                    var espera = _agora() - inicio;
                    // Minutes are not wrapped at an hour. A wait of 75 s shows as 1:15, and one of
                    // 65 min shows as 65:00.
                    return $"Esperando a instituição · {(int)espera.TotalMinutes}:{espera.Seconds:00}";
                }
                return $"Atualizando · {agora.Terminadas} de {agora.Peso} {(agora.Peso == 1 ? "conta" : "contas")}";
            }
            // Connections that are neither done nor updating are still waiting only while the
            // refresh is in progress. Once it ends, the card shows no status.
            return EmCurso ? "Na fila" : null;
        }

        private Conexao? Achar(string id) => _conexoes.FirstOrDefault(c => c.Id == id);

        public sealed class Conexao
        {
            internal Conexao(string id, string instituicao, int peso)
            {
                Id = id; Instituicao = instituicao; Peso = peso;
            }

            public string Id { get; }
            public string Instituicao { get; }

            /// Em unidades de uma conta.
            public int Peso { get; }
            public int Terminadas { get; internal set; }
            public Fase Fase { get; internal set; } = AndamentoDaAtualizacao.Fase.NaFila;
            public System.DateTimeOffset? Desde { get; internal set; }
            public System.DateTimeOffset? TerminouEm { get; internal set; }
        }
        public enum Fase { NaFila, Atualizando, Pronta }
    }
}
