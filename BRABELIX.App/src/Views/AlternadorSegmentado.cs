using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace BRABELIX.App.Views {

    /// <summary>Interruptor de opções num único retângulo (estilo "segmentado"), em vez de um par de botões-rádio.
    /// Os <see cref="RadioButton"/> de posição são descendentes lógicos; o grupo tem a classe "segmentado" e
    /// comporta-se como um interruptor nativo: Tab pára no grupo UMA vez (no escolhido) e as setas movem o
    /// foco E escolhem, com volta.</summary>
    public class AlternadorSegmentado : Border {

        /// <summary>
        /// This control reuses the Border style instead of needing its own theme.
        /// </summary>
        protected override Type StyleKeyOverride {
            get { return typeof(Border); }
        }

        /// <summary>Os botões de posição descendentes lógicos, na ordem da árvore.</summary>
        public IReadOnlyList<RadioButton> Posicoes {
            // A new list is built on each read, so callers keep a snapshot rather than re-reading.
            get { return LogicalExtensions.GetLogicalDescendants(this).OfType<RadioButton>().ToList(); }
        }

        public AlternadorSegmentado() {
            Classes.Add("segmentado");
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Once);  // Tab pára no grupo uma vez
            // O filho também fica com navegação Tab de uma só paragem.
            PropertyChanged += (_, e) => {
                if (e.Property == ChildProperty && Child != null) KeyboardNavigation.SetTabNavigation(Child, KeyboardNavigationMode.Once);
            };
            // Setas do teclado trocam de banda (com volta).
            AddHandler(KeyDownEvent, AoTeclar, RoutingStrategies.Tunnel);
            // Qualquer mudança de escolha atualiza a paragem Tab; também ao entrar na árvore visual.
            AddHandler(ToggleButton.IsCheckedChangedEvent, (_, _) => LembrarAEscolhida(), RoutingStrategies.Bubble);
            AttachedToVisualTree += (_, _) => LembrarAEscolhida();
        }

        /// <summary>A banda escolhida (ou, sem escolha, a primeira ativa) fica como única paragem Tab do grupo.</summary>
        private void LembrarAEscolhida() {
            var escolhida = Posicoes.FirstOrDefault(r => r.IsChecked == true);
            var posicoes = Posicoes;
            // With nothing checked, the first enabled option becomes the tab stop so the group can
            // still be reached; if none is enabled, no option is a tab stop.
            var paragemTab = escolhida ?? posicoes.FirstOrDefault(r => r.IsEnabled);
            foreach (var pos in posicoes)
                KeyboardNavigation.SetIsTabStop(pos, ReferenceEquals(pos, paragemTab));
            if (escolhida != null)
                KeyboardNavigation.SetTabOnceActiveElement(this, escolhida);   // Tab entra DENTRO do grupo, na escolhida
        }

        private void AoTeclar(object sender, KeyEventArgs e) {
            int passo;
            switch (e.Key) {
                case Key.Left:
                case Key.Up:
                    passo = -1;
                    break;
                case Key.Right:
                case Key.Down:
                    passo = 1;
                    break;
                default:
                    passo = 0;
                    break;
            }
            // Arrow keys with any modifier are left to other handlers.
            if (passo == 0 || e.KeyModifiers != KeyModifiers.None) return;
            if (Mover(passo)) e.Handled = true;
        }

        /// <summary>Escolhe e foca o botão seguinte (ativo e visível), a partir do escolhido ou focado, com volta.
        /// Devolve <c>true</c> se chegou a mover (há, no mínimo, outro botão visível e ativo).</summary>
        public bool Mover(int passo) {
            var posicoes = Posicoes;
            if (posicoes.Count == 0) return false;
            int atual = -1;
            for (int i = 0; i < posicoes.Count; i++) {
                // A checked option takes priority over a focused one: the loop stops at the first
                // checked option but keeps going after a focused one.
                if (posicoes[i].IsChecked == true || posicoes[i].IsFocused) {
                    atual = i;
                    if (posicoes[i].IsChecked == true) break;
                }
            }
            for (int passos = 1; passos <= posicoes.Count; passos++) {
                // With no current option, the start is -1 going forward and 0 going back, so the
                // first step lands on index 0 or on the last index. Example with 4 options: (0 +
                // -1*1) % 4 = -1, then 90 adds 4 to give 3.
                int idx = ((atual < 0 ? (passo > 0 ? -1 : 0) : atual) + passo * passos) % posicoes.Count;
                // C# % keeps the sign of the dividend, so a negative remainder is shifted back
                // into 0..Count-1.
                if (idx < 0) idx += posicoes.Count;
                var destino = posicoes[idx];
                // Coming back to the start means every other option is disabled or hidden, so
                // nothing moves.
                if (idx == atual) return false;      // deu a volta inteira e ficou
                if (destino.IsEnabled && destino.IsVisible) {
                    destino.IsChecked = true;
                    destino.Focus(NavigationMethod.Directional);  // mostra o anel de foco na banda escolhida
                    LembrarAEscolhida();
                    return true;
                }
            }
            return false;
        }
    }
}
