/*
 * Writes a vocabulary file and a hand-encoded ONNX model into a temporary folder, loads them with
 * ModelLoader, and ranks completion items through ModelRunner or through the model directly. Each
 * candidate name maps to a vocabulary id, with unknown names taking <UNK>, and its score is the
 * weight at that id. The expected orders therefore follow from the Weights table. Further tests
 * check the context tokens that ContextProvider builds from a completion position and which
 * positions it supports. The protobuf helpers at the end encode the model bytes field by field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renvilia.IntelliPhp.DeepRerank;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.Tests.CodeSense;
using Xunit;

namespace Renvilia.Tests.IntelliPhp
{
    /// <summary>
    /// Re-ranks completion items with a tiny model written here: a vocabulary and an ONNX graph whose score of a
    /// candidate is the weight of its token id.
    /// </summary>
    public class DeepRerankTests : IDisposable
    {
        /// <summary>
        /// Line order in vocab.txt gives the ids: &lt;UNK&gt; is 0, "$a" is 1, "foo" is 2, and so
        /// on.
        /// </summary>
        static readonly string[] Vocabulary = { "<UNK>", "$a", "foo", "bar", "baz", "one", "two", "six" };

        /// <summary>
        /// Weights[i] is the score of vocabulary id i.
        /// </summary>
        static readonly float[] Weights = { 0f, 0.1f, 0.9f, 0.5f, 0.7f, 0.2f, 0.3f, 0.4f };

        /// <summary>
        /// Each test instance gets its own folder, which Dispose deletes with everything in it.
        /// </summary>
        readonly string _root = Directory.CreateTempSubdirectory("deeprerank").FullName;

        string ModelPath => Path.Combine(_root, "models", "deeprerank");

        public void Dispose() => Directory.Delete(_root, true);

        static List<NodeItem> Items(params string[] names) => names.Select(name => new NodeItem(name, null)).ToList();

        void WriteModel(IEnumerable<string> vocabulary)
        {
            Directory.CreateDirectory(ModelPath);
            File.WriteAllLines(Path.Combine(ModelPath, "vocab.txt"), vocabulary);
            File.WriteAllBytes(Path.Combine(ModelPath, "model.onnx"), GatherModel());
        }

        [Fact]
        public void CandidatesAreOrderedByTheModelsScores()
        {
            WriteModel(Vocabulary);
            using var loader = new ModelLoader(_root);
            using var runner = new ModelRunner(new ContextProvider(), loader);

            // "qux" is not in the vocabulary and scores as <UNK>
            var ranked = runner.Predict(CompletionContextTests.At("<?php\nfunction f($a) {\n    $x = str|;\n}"), Items("bar", "foo", "qux", "baz"));

            // bar, foo, qux and baz score 0.5, 0.9, 0 and 0.7. Sorted by score from highest, their
            // input indexes are 1, 3, 0, 2.
            Assert.Equal(new[] { 1, 3, 0, 2 }, ranked.Select(item => item.Index));
            Assert.Equal(new[] { 0.9f, 0.7f, 0.5f, 0f }, ranked.Select(item => item.Score));
        }

        [Fact]
        public void AtMostTheTopFiveAreGiven()
        {
            WriteModel(Vocabulary);
            using var loader = new ModelLoader(_root);

            var result = loader.GetOrCreateModel().Predict(new ArraySegment<string>(new[] { "$a" }), Items("one", "two", "six", "foo", "bar", "baz", "$a"), new ContextProvider().BuildToken);

            // The scores are one 0.2, two 0.3, six 0.4, foo 0.9, bar 0.5, baz 0.7 and $a 0.1. The
            // best five are foo, baz, bar, six and two at indexes 3, 5, 4, 2, 1, so one and $a are
            // cut.
            Assert.Equal(new[] { 3, 5, 4, 2, 1 }, result.TopCandidates.Select(item => item.Index));
            // With no candidates, TopCandidates is null rather than empty.
            Assert.Null(loader.GetOrCreateModel().Predict(new ArraySegment<string>(new[] { "$a" }), Items(), new ContextProvider().BuildToken).TopCandidates);
        }

        [Fact]
        public void WithoutModelNothingIsRanked()
        {
            using var loader = new ModelLoader(_root);
            using var runner = new ModelRunner(new ContextProvider(), loader);

            Assert.Null(loader.GetOrCreateModel());
            // Without a model, Predict returns an empty list, even for a null context.
            Assert.Empty(runner.Predict(null, Items("foo", "bar")));
        }

        [Fact]
        public void AFailedLoadIsNotRetried()
        {
            WriteModel(Vocabulary.Skip(1));
            using var loader = new ModelLoader(_root);

            // a vocabulary without <UNK> fails the load
            Assert.Null(loader.GetOrCreateModel());

            WriteModel(Vocabulary);
            // The same loader keeps its failed result after valid files are written, while a fresh
            // loader reads them.
            Assert.Null(loader.GetOrCreateModel());
            Assert.NotNull(new ModelLoader(_root).GetOrCreateModel());
        }

        [Fact]
        public void ContextHoldsTheRoutineHeaderAndTheNormalizedTokensBeforeTheCursor()
        {
            var info = CompletionContextTests.At(
                "<?php\nnamespace App;\nclass C {\n    function run($a, $b) {\n        $n = 'id'; $i = 10 + 11;\n        return -1 + foo() . \"some long text\";\n        str|;\n    }\n}");

            // The namespace, class, routine name and parameters come first, then <SEP_WLS>, then
            // the body tokens before the cursor. In the expected list 'id' becomes s:id, 11
            // becomes <NUM> and the long string becomes <STR>, while 10 and -1 stay as written.
            var context = new ContextProvider().BuildContext(info);

            Assert.Equal(
                new[]
                {
                    "App", "C", "run", "$a", "$b", "<SEP_WLS>",
                    "$n", "=", "s:id", ";", "$i", "=", "10", "+", "<NUM>", ";",
                    "return", "-1", "+", "foo", "()", ".", "<STR>", ";", "str",
                },
                context.ToArray());
        }

        [Fact]
        public void OnlyExpressionPositionsAreReranked()
        {
            var provider = new ContextProvider();

            // A bare identifier is an expression position. A member access after -> is not, and a
            // null context is rejected.
            Assert.True(provider.IsSupportedContext(CompletionContextTests.At("<?php str|")));
            Assert.False(provider.IsSupportedContext(CompletionContextTests.At("<?php $obj->|")));
            Assert.False(provider.IsSupportedContext(null));
        }

        #region ONNX protobuf

        /// <summary>
        /// Tensor element type codes for the int64 and float types used below.
        /// </summary>
        const int Int64 = 7, Float = 1;

        /// <summary>
        /// Protobuf base-128 varint: seven bits per byte, lowest group first, with the high bit set
        /// on every byte except the last. For example, 300 becomes 0xAC 0x02. Negative values cast
        /// to ulong take ten bytes.
        /// </summary>
        static byte[] Varint(ulong value)
        {
            var bytes = new List<byte>();
            for (; value >= 0x80; value >>= 7)
            {
                bytes.Add((byte)(value | 0x80));
            }
            bytes.Add((byte)value);
            return bytes.ToArray();
        }

        /// <summary>
        /// Varint field: the tag is the field number shifted left by three with wire type 0,
        /// followed by the value.
        /// </summary>
        static byte[] Field(int number, long value) => Varint((ulong)(number << 3)).Concat(Varint((ulong)value)).ToArray();

        /// <summary>
        /// Length-delimited field: the tag with wire type 2, then the byte length as a varint, then
        /// the bytes. Strings and nested messages use this form.
        /// </summary>
        static byte[] Field(int number, byte[] value) => Varint((ulong)(number << 3 | 2)).Concat(Varint((ulong)value.Length)).Concat(value).ToArray();

        static byte[] Field(int number, string value) => Field(number, Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// A nested message is its fields' bytes concatenated and written as one length-delimited
        /// field.
        /// </summary>
        static byte[] Message(int number, IEnumerable<byte[]> fields) => Field(number, fields.SelectMany(f => f).ToArray());

        /// <summary>
        /// Describes a named graph input or output of the given element type, nested as a type
        /// message holding a tensor message.
        /// </summary>
        static byte[] Value(int number, string name, int type) => Message(number, new[] { Field(1, name), Message(2, new[] { Message(1, new[] { Field(1, type) }) }) });

        /// <summary>
        /// scores = Gather(weights, candidates); the context is an input the graph does not use.
        /// </summary>
        static byte[] GatherModel()
        {
            // The graph holds one Gather node, the graph name, and the weights initializer as raw
            // float bytes in the machine's byte order. It also declares the context and candidates
            // inputs and the scores output.
            var graph = new[]
            {
                Message(1, new[] { Field(1, "weights"), Field(1, "candidates"), Field(2, "scores"), Field(4, "Gather") }),
                Field(2, "rerank"),
                Message(5, new[]
                {
                    Field(1, Weights.Length), Field(2, Float), Field(8, "weights"), Field(9, Weights.SelectMany(BitConverter.GetBytes).ToArray()),
                }),
                Value(11, "context", Int64), Value(11, "candidates", Int64), Value(12, "scores", Float),
            };
            // The graph is wrapped in the model message together with two header fields.
            return Field(1, 8).Concat(Message(8, new[] { Field(2, 13) })).Concat(Message(7, graph)).ToArray();
        }

        #endregion
    }
}
