using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Smarty.Syntax {
	class Trie {
		static char[] _split = { ' ', '\t', '\r', '\n' };

		bool _terminal = false;
		SmartyTokens _match;
		Dictionary<string, Trie> _child = new Dictionary<string, Trie>();

		private Trie(bool terminal, SmartyTokens match) {
			_terminal = terminal;
			_match = match;
		}

		/// <summary>
		/// Words are split on whitespace, so "is not div by" becomes a four-level path; a null root
		/// creates a fresh one, so callers must keep the returned root for later calls.
		/// </summary>
		public static Trie Build(Trie root, string text, SmartyTokens token) {
			if (root == null) {
				root = new Trie(false, SmartyTokens.End);
			}

			Trie trie = root;
			string[] words = text.Split(_split, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < words.Length; i++) {
				Trie subTrie;

				if (trie._child.TryGetValue(words[i], out subTrie)) {
					trie = subTrie;
				} else {
					// A node added mid-path for a longer entry keeps this entry's token until a
					// shorter entry ending there sets Terminal and its own token below.
					trie._child.Add(words[i], trie = new Trie(i == words.Length - 1, token));
				}
			}

			// Marks an existing node reached by a shorter phrase as terminal; an empty or
			// all-whitespace text marks the root itself.
			trie._terminal = true;
			trie._match = token;
			return root;
		}

		/// <summary>
		/// Returns null when the word does not continue any phrase, which ends a match walk.
		/// </summary>
		public Trie Next(string word) {
			Trie child;

			if (_child.TryGetValue(word, out child)) {
				return child;
			} else {
				return null;
			}
		}

		public bool Terminal { get { return _terminal; } }

		public SmartyTokens Match { get { return _match; } }
	}
}
