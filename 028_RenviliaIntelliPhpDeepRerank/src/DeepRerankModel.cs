using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Renvilia.IntelliPhp.DeepRerank;

/// <summary>
/// The re-ranking model of a model folder. <c>vocab.txt</c> holds the tokens, one a line, line n being id n; a token it
/// lacks takes the id of <c>&lt;UNK&gt;</c>. <c>model.onnx</c> takes the int64 inputs <c>context</c> [1, context length]
/// and <c>candidates</c> [candidate count] and gives the float output <c>scores</c> [candidate count].
/// </summary>
public sealed class DeepRerankModel : IDisposable
{
    /// <summary>
    /// How many candidates a result gives at most (the starred suggestions).
    /// </summary>
    public const int TopCount = 5;

    const string UnknownToken = "<UNK>";

    readonly InferenceSession _session;
    readonly Dictionary<string, long> _vocabulary = new Dictionary<string, long>(StringComparer.Ordinal);
    readonly long _unknownId;

    /// <summary>
    /// Loads the model in <paramref name="modelPath"/>; a missing file or a vocabulary without <c>&lt;UNK&gt;</c> throws.
    /// </summary>
    public DeepRerankModel(string modelPath, SessionOptions? options)
    {
        var tokens = File.ReadAllLines(Path.Combine(modelPath, "vocab.txt"));
        for (int i = 0; i < tokens.Length; i++)
        {
            _vocabulary[tokens[i]] = i;
        }

        if (!_vocabulary.TryGetValue(UnknownToken, out _unknownId))
        {
            throw new InvalidDataException($"The vocabulary of '{modelPath}' has no {UnknownToken} token.");
        }

        var model = Path.Combine(modelPath, "model.onnx");
        _session = options != null ? new InferenceSession(model, options) : new InferenceSession(model);
    }

    /// <summary>
    /// Scores each of <paramref name="members"/>, given by its token, after the <paramref name="context"/> tokens and
    /// gives the <see cref="TopCount"/> best; equal scores keep the order of the list.
    /// </summary>
    public DeepRerankResult Predict<T>(ArraySegment<string> context, IReadOnlyList<T> members, MemberToToken<T> toToken)
    {
        if (members.Count == 0)
        {
            return default;
        }

        var contextIds = new long[context.Count];
        for (int i = 0; i < contextIds.Length; i++)
        {
            contextIds[i] = GetId(context.Array![context.Offset + i].AsSpan());
        }

        var candidateIds = new long[members.Count];
        Span<char> buffer = stackalloc char[128];
        for (int i = 0; i < candidateIds.Length; i++)
        {
            candidateIds[i] = GetId(toToken(buffer, members[i]));
        }

        var inputs = new[]
        {
            NamedOnnxValue.CreateFromTensor("context", new DenseTensor<long>(contextIds, new[] { 1, contextIds.Length })),
            NamedOnnxValue.CreateFromTensor("candidates", new DenseTensor<long>(candidateIds, new[] { candidateIds.Length })),
        };

        using var outputs = _session.Run(inputs);
        var scores = outputs.First(output => output.Name == "scores").AsEnumerable<float>().ToArray();

        return new DeepRerankResult(Enumerable.Range(0, members.Count)
            .Select(i => new DeepRerankResult.Item(i, scores[i]))
            .OrderByDescending(item => item.Score)
            .Take(TopCount)
            .ToArray());
    }

    long GetId(ReadOnlySpan<char> token) => _vocabulary.TryGetValue(token.ToString(), out var id) ? id : _unknownId;

    public void Dispose() => _session.Dispose();
}
