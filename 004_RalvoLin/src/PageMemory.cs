/*
 * Attaches cleanup actions to UI elements through a weak table that doesn't keep them alive; Bind
 * chains actions, and Release runs the chain once.
 */
using Microsoft.UI.Xaml;
using System;
using System.Runtime.CompilerServices;

namespace RalvoLin {
    static class PageMemory {
        static readonly ConditionalWeakTable<UIElement, ReleaseNode> Nodes = new();
        sealed class ReleaseNode { public Action? Release; }

        public static void Bind(UIElement root, Action release) {
            var node = Nodes.GetOrCreateValue(root);
            var previous = node.Release;
            // Earlier actions run first: binding A then B makes Release run A, then B.
            node.Release = previous == null ? release : () => { previous(); release(); };
        }

        public static void Release(UIElement root) {
            if (!Nodes.TryGetValue(root, out var node)) return;
            var release = node.Release;
            if (release == null) return;
            // Cleared before invoking, so a nested or repeated Release finds nothing to run.
            node.Release = null;
            release();
        }
    }
}
