// Stand-in for the BlingFire tokenizer wrapper (its native library is served by no registry).
// It keeps the members that Renvilia.IntelliPhp.ModelInference calls and hands the work to a
// byte-level BPE tokenizer of Microsoft.ML.Tokenizers, loaded from the model's files.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.ML.Tokenizers;

namespace Renvilia.IntelliPhp.BlingFire
{
    public class BlingFireTokenizer
    {
        private readonly Tokenizer _tokenizer;

        /// <summary>
        /// <paramref name="tokenizerModelPath"/> is the BPE merges file, one "left right" pair per line;
        /// <paramref name="vocabularyPath"/> is the JSON map from token to id. The text is merged
        /// as a whole, with no split into words first, so merges may cross spaces and punctuation.
        /// </summary>
        public BlingFireTokenizer(string tokenizerModelPath, string vocabularyPath)
        {
            _tokenizer = BpeTokenizer.Create(new BpeOptions(vocabularyPath, tokenizerModelPath)
            {
                ByteLevel = true,
                PreTokenizer = new RegexPreTokenizer(new Regex(@"[\s\S]+"), null),
            });
        }

        /// <summary>
        /// Encodes the text; <paramref name="suffixLength"/> more slots, set to 0, are left at the end for the caller to fill.
        /// </summary>
        public int[] Encode(string text, int suffixLength = 0)
        {
            return _tokenizer.EncodeToIds(text).Concat(new int[suffixLength]).ToArray();
        }

        /// <summary>
        /// Decodes each id on its own, so the result has one piece of text per token.
        /// </summary>
        public string[] Decode(IEnumerable<int> ids)
        {
            return ids.Select(Decode).ToArray();
        }

        public string Decode(int id)
        {
            return _tokenizer.Decode(new[] { id });
        }
    }
}
