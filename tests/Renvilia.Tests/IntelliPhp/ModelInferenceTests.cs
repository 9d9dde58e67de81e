/*
 * Builds a complete model folder in a temporary directory and runs InProcessCodeGenerator over it.
 * The folder holds metadata, a byte-level BPE vocabulary and merges, a literals file and an ONNX
 * graph. The graph ignores its attention inputs and passes its cache through, so each step emits
 * the id after the previous one and the expected generations and log probabilities follow by
 * counting. The tests vary the metadata and generation settings to check stopping, result count,
 * confidence filtering, context trimming, the extended context budget and zipped model folders.
 * They also check the errors for a missing model and for a tokenizer that cannot form the end
 * token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.IntelliPhp.ModelInference;
using Xunit;

namespace Renvilia.Tests.IntelliPhp
{
    /// <summary>
    /// Runs the generator on a tiny model written here: a byte-level BPE vocabulary and an ONNX graph
    /// with four beams that each generate the id after the last input token, lose 0.1 of log
    /// probability per step, and finish on "&lt;eol&gt;". After "(" it generates "$", "x", ")", "y", ";", "&lt;eol&gt;".
    /// </summary>
    public class ModelInferenceTests : IDisposable
    {
        /// <summary>
        /// Id of "&lt;eol&gt;" in the vocabulary written below; the graph compares every generated
        /// id with it.
        /// </summary>
        const int EolId = 6;

        readonly string _root = Directory.CreateTempSubdirectory("intelliphp").FullName;

        string ModelPath => Path.Combine(_root, "intelliphp_test");

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Beam size 4 matches the four rows that the graph's beam shapes expand to.
        /// </summary>
        static GenerationConfig Config(int outputSeqLength = 10, int maxContextLength = 256) => new GenerationConfig
        {
            OutputSeqLength = outputSeqLength,
            BeamSize = 4,
            MaxContextLength = maxContextLength,
        };

        /// <summary>
        /// One context per request. EnableDebugInfo makes the response carry the input tokens.
        /// </summary>
        static GenerationRequest Request(string context, string extended = null) => new GenerationRequest
        {
            Contexts = new() { context },
            ExtendedContexts = extended == null ? null : new() { extended },
            EnableDebugInfo = true,
        };

        [Fact]
        public async Task GeneratesUntilEndOfSequence()
        {
            WriteModel();
            var generator = new InProcessCodeGenerator(ModelPath);

            var response = await generator.ExecuteAsync(Request("if ("), Config(), CancellationToken.None);

            // Four beams give four completions, all alike because every beam emits the same ids.
            Assert.Equal(4, response.Generations[0].Count);
            // "(" is id 0, so the generated ids run from 1 to 6: "$", "x", ")", "y", ";", "<eol>".
            Assert.Equal(new[] { "$", "x", ")", "y", ";", "<eol>" }, response.Generations[0][0]);
            // Each step adds -0.1 to the running total, so the sixth value is -0.6.
            Assert.Equal(new[] { -0.1f, -0.2f, -0.3f, -0.4f, -0.5f, -0.6f }, response.LogProbs[0][0].Select(p => (float)Math.Round(p, 3)));
            // The context "if (" is four byte-level tokens: "i", "f", the space and "(".
            Assert.Equal(4, response.ContextLength);
            // Normalizer is read from metadata.json, and the literals path points at literals.txt
            // in the model folder.
            Assert.Equal(3, generator.Normalizer);
            Assert.Equal(Path.Combine(ModelPath, "literals.txt"), generator.TopLiteralsPath);
        }

        [Fact]
        public void NumberOfResultsLimitsCompletions()
        {
            WriteModel();
            var config = Config();
            // Caps the four beam results at two.
            config.NumberOfResults = 2;

            var response = new InProcessCodeGenerator(ModelPath).Execute(Request("if ("), config, CancellationToken.None);

            Assert.Equal(2, response.Generations[0].Count);
        }

        [Fact]
        public void WithoutEndTokenCompletionEndsAtLastPunctuation()
        {
            WriteModel();

            var response = new InProcessCodeGenerator(ModelPath).Execute(Request("if ("), Config(outputSeqLength: 4), CancellationToken.None);

            // With only four steps no <eol> appears. "$", "x", ")", "y" is therefore cut back to
            // end after ")", the last punctuation.
            Assert.Equal(new[] { "$", "x", ")" }, response.Generations[0][0]);
        }

        [Fact]
        public void EndTokenFromMetadataWins()
        {
            WriteModel(eos: 4);

            var response = new InProcessCodeGenerator(ModelPath).Execute(Request("if ("), Config(), CancellationToken.None);

            // With Eos 4 in the metadata, id 4 ("y") ends the completion instead of <eol>, and it
            // is kept in the output.
            Assert.Equal(new[] { "$", "x", ")", "y" }, response.Generations[0][0]);
        }

        [Fact]
        public void CompletionsBelowConfidenceThresholdAreDropped()
        {
            WriteModel(confidenceThreshold: 0.95);

            var response = new InProcessCodeGenerator(ModelPath).Execute(Request("if ("), Config(), CancellationToken.None);

            // A threshold of 0.95 drops every completion, while the 0.5 used by the other tests
            // keeps them.
            Assert.Empty(response.Generations[0]);
        }

        [Fact]
        public void ContextKeepsItsLastTokensAndSuffixToken()
        {
            WriteModel();
            var config = Config(maxContextLength: 2);
            config.SuffixToken = 2; // "x"

            var response = new InProcessCodeGenerator(ModelPath).Execute(Request("if ("), config, CancellationToken.None);

            // A context budget of 2 keeps only the last context token, "(", and the suffix token
            // "x" is appended after it.
            Assert.Equal(new[] { "[(]", "[x]" }, response.DebugInfo.InputTokens);
            // Generation continues from "x", id 2, so it yields ids 3 to 6.
            Assert.Equal(new[] { ")", "y", ";", "<eol>" }, response.Generations[0][0]);
        }

        [Fact]
        public void ShortExtendedContextLeavesItsBudgetToTheContext()
        {
            WriteModel();
            var config = Config(maxContextLength: 2);
            config.MaxExtendedContextLength = 4;

            var response = new InProcessCodeGenerator(ModelPath).Execute(Request("if (", extended: "1"), config, CancellationToken.None);

            // The one-token extended context comes first. The context then keeps its last three
            // tokens, dropping "i".
            Assert.Equal(new[] { "[1]", "[f]", "[ ]", "[(]" }, response.DebugInfo.InputTokens);
        }

        [Fact]
        public void ExtendedContextOverModelInputsThrows()
        {
            WriteModel();
            var config = Config(maxContextLength: 2);
            config.MaxExtendedContextLength = 100; // the model takes 64 inputs, 10 of them generated

            // The failure surfaces wrapped in an AggregateException.
            var error = Assert.Throws<AggregateException>(() => new InProcessCodeGenerator(ModelPath).Execute(Request("if (", extended: "1"), config, CancellationToken.None));

            Assert.IsType<IndexOutOfRangeException>(error.InnerException);
        }

        [Fact]
        public void EmptyContextGivesNoCompletion()
        {
            WriteModel();

            var response = new InProcessCodeGenerator(ModelPath).Execute(Request(""), Config(), CancellationToken.None);

            // An empty context still yields one generation list, with no completions in it.
            Assert.Empty(Assert.Single(response.Generations));
        }

        [Fact]
        public void ZippedModelIsExtractedBesideTheZip()
        {
            WriteModel();
            // Zips the folder as ModelPath.zip and deletes the folder, so only the archive
            // remains.
            ZipFile.CreateFromDirectory(ModelPath, ModelPath + ".zip");
            Directory.Delete(ModelPath, true);

            // Given the zip path, the generator extracts the archive into the folder of the same
            // name without .zip.
            var generator = new InProcessCodeGenerator(ModelPath + ".zip");

            Assert.True(File.Exists(Path.Combine(ModelPath, "model.onnx")));
            Assert.Equal(new[] { "$", "x", ")", "y", ";", "<eol>" }, generator.Execute(Request("if ("), Config(), CancellationToken.None).Generations[0][0]);
        }

        [Fact]
        public void MissingModelThrowsFileNotFound()
        {
            var error = Assert.Throws<FileNotFoundException>(() => new InProcessCodeGenerator(ModelPath));

            // With neither the folder nor the archive present, the error names the .zip path.
            Assert.Equal(ModelPath + ".zip", error.FileName);
        }

        [Fact]
        public void TokenizerWithoutEndOfSequenceTokenIsRejected()
        {
            // Without merges, "<eol>" can only be split into single characters, so the tokenizer
            // has no end of sequence token.
            WriteModel(eolMerges: false);

            var error = Assert.Throws<ApplicationException>(() => new InProcessCodeGenerator(ModelPath));

            Assert.Contains("end of sequence", error.Message);
        }

        /// <summary>
        /// Writes the model folder: metadata, vocabulary, merges and the ONNX graph.
        /// </summary>
        void WriteModel(double confidenceThreshold = 0.5, int? eos = null, bool eolMerges = true)
        {
            Directory.CreateDirectory(ModelPath);
            // MaxInputs 64 bounds the model input length. A null Eos leaves "<eol>" as the end
            // token, as the other tests show.
            File.WriteAllText(Path.Combine(ModelPath, "metadata.json"), JsonSerializer.Serialize(new
            {
                Layers = 1,
                AttentionHeads = 1,
                EmbeddingSize = 2,
                ConfidenceThreshold = confidenceThreshold,
                Normalizer = 3,
                MaxInputs = 64,
                Eos = eos,
            }));

            // Byte-level tokens: "Ġ" is the space. The ids run in this order.
            var tokens = new List<string> { "(", "$", "x", ")", "y", ";", "<eol>", "Ġ" };
            // Adds every printable ASCII character not already listed, so plain text can be
            // tokenized character by character, with a space mapping to "Ġ".
            for (var c = '!'; c <= '~'; c++)
            {
                if (!tokens.Contains(c.ToString()))
                {
                    tokens.Add(c.ToString());
                }
            }
            // Intermediate merge results, which must be in the vocabulary for the merges to build
            // "<eol>" step by step.
            tokens.AddRange(new[] { "<e", "<eo", "<eol" });
            // The vocabulary maps each token to its position in the list.
            File.WriteAllText(Path.Combine(ModelPath, "vocab.json"), JsonSerializer.Serialize(tokens.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i)));
            // Each merge line joins two symbols: "<" and "e", then "<e" and "o", then "<eo" and
            // "l", then "<eol" and ">".
            File.WriteAllText(Path.Combine(ModelPath, "merges.txt"), "#version: 0.2\n" + (eolMerges ? "< e\n<e o\n<eo l\n<eol >\n" : ""));
            File.WriteAllText(Path.Combine(ModelPath, "literals.txt"), "'id'\n");
            File.WriteAllBytes(Path.Combine(ModelPath, "model.onnx"), BeamModel());
        }

        #region ONNX protobuf

        /// <summary>
        /// Tensor element type codes for the float, int64 and bool values used below.
        /// </summary>
        const int Float = 1, Int64 = 7, Bool = 9;

        /// <summary>
        /// Protobuf base-128 varint, seven bits per byte with the high bit marking that more bytes
        /// follow.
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
        /// Varint field whose tag is the field number shifted left by three with wire type 0.
        /// </summary>
        static byte[] Field(int number, long value) => Varint((ulong)(number << 3)).Concat(Varint((ulong)value)).ToArray();

        /// <summary>
        /// Length-delimited field with wire type 2, used for strings and nested messages.
        /// </summary>
        static byte[] Field(int number, byte[] value) => Varint((ulong)(number << 3 | 2)).Concat(Varint((ulong)value.Length)).Concat(value).ToArray();

        static byte[] Field(int number, string value) => Field(number, Encoding.UTF8.GetBytes(value));

        static byte[] Message(int number, IEnumerable<byte[]> fields) => Field(number, fields.SelectMany(f => f).ToArray());

        /// <summary>
        /// A node with its inputs, one output and an operator name, and no attributes.
        /// </summary>
        static byte[] Node(string op, string output, params string[] inputs) => NodeWithAxis(op, output, null, inputs);

        /// <summary>
        /// Adds an integer attribute named axis when one is given; both Concat nodes below pass
        /// axis 1.
        /// </summary>
        static byte[] NodeWithAxis(string op, string output, int? axis, params string[] inputs) => Message(1, inputs.Select(i => Field(1, i))
            .Append(Field(2, output))
            .Append(Field(4, op))
            .Append(axis is int a ? Message(5, new[] { Field(1, "axis"), Field(3, a), Field(20, 2) }) : Array.Empty<byte>()));

        /// <summary>
        /// A one-dimensional int64 initializer whose values are stored as raw BitConverter bytes.
        /// </summary>
        static byte[] Int64s(string name, params long[] values) => Message(5, new[]
        {
            Field(1, values.Length), Field(2, Int64), Field(8, name), Field(9, values.SelectMany(BitConverter.GetBytes).ToArray()),
        });

        /// <summary>
        /// A one-dimensional float initializer whose values are stored as raw BitConverter bytes.
        /// </summary>
        static byte[] Floats(string name, params float[] values) => Message(5, new[]
        {
            Field(1, values.Length), Field(2, Float), Field(8, name), Field(9, values.SelectMany(BitConverter.GetBytes).ToArray()),
        });

        /// <summary>
        /// Describes a named graph input or output of the given element type.
        /// </summary>
        static byte[] Value(int number, string name, int type) => Message(number, new[] { Field(1, name), Message(2, new[] { Message(1, new[] { Field(1, type) }) }) });

        /// <summary>
        /// Encodes a graph with nine inputs and seven outputs whose nodes compute a fixed next
        /// token for each beam and extend the running results. The attention mask and position ids
        /// are declared but never read by any node.
        /// </summary>
        static byte[] BeamModel()
        {
            // Slice takes the last input id along axis 1, starting at -1 and ending at max. Expand
            // copies it into the 4x1 beam column and Add produces the next id. past_0 passes
            // through as present_0, while beam_select_idx and the input log probabilities are
            // broadcast to a 1x4 row, with -0.1 added each step.
            var graph = new[]
            {
                Node("Slice", "last", "input_ids", "minus_one", "max", "one"),
                Node("Expand", "last_beams", "last", "beam_column"),
                Node("Add", "tokens", "last_beams", "one"),
                Node("Identity", "present_0", "past_0"),
                Node("Expand", "beam_idx", "beam_select_idx", "beam_row"),
                Node("Expand", "log_probs_beams", "input_log_probs", "beam_row"),
                Node("Add", "log_probs", "log_probs_beams", "step_log_prob"),
                Node("Reshape", "token_row", "tokens", "beam_row"),
                Node("Equal", "is_eos", "token_row", "eos"),
                Node("Not", "not_eos", "is_eos"),
                Node("And", "unfinished_sents", "input_unfinished_sents", "not_eos"),
                Node("Expand", "prev_results_beams", "prev_step_results", "beam_column"),
                NodeWithAxis("Concat", "step_results", 1, "prev_results_beams", "tokens"),
                Node("Expand", "prev_scores_beams", "prev_step_scores", "beam_column"),
                Node("Reshape", "log_prob_column", "log_probs", "beam_column"),
                NodeWithAxis("Concat", "step_scores", 1, "prev_scores_beams", "log_prob_column"),
                Field(2, "beams"),
                Int64s("minus_one", -1), Int64s("max", long.MaxValue), Int64s("one", 1), Int64s("eos", EolId),
                Int64s("beam_column", 4, 1), Int64s("beam_row", 1, 4), Floats("step_log_prob", -0.1f),
                Value(11, "input_ids", Int64), Value(11, "attention_mask", Float), Value(11, "position_ids", Int64),
                Value(11, "beam_select_idx", Int64), Value(11, "input_log_probs", Float), Value(11, "input_unfinished_sents", Bool),
                Value(11, "prev_step_results", Int64), Value(11, "prev_step_scores", Float), Value(11, "past_0", Float),
                Value(12, "tokens", Int64), Value(12, "present_0", Float), Value(12, "beam_idx", Int64), Value(12, "log_probs", Float),
                Value(12, "unfinished_sents", Bool), Value(12, "step_results", Int64), Value(12, "step_scores", Float),
            };
            // A beam stays unfinished only while its new token differs from id 6. step_results and
            // step_scores append the new ids and log probabilities as a column after the previous
            // ones, expanded to four rows. The model message wraps the graph together with two
            // header fields.
            return Field(1, 8).Concat(Message(8, new[] { Field(2, 13) })).Concat(Message(7, graph)).ToArray();
        }

        #endregion
    }
}
