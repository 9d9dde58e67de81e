namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// Settings of one generation: how many tokens go in and come out, and how many beams run.
    /// </summary>
    public class GenerationConfig
    {
        /// <summary>
        /// The most tokens generated for each completion.
        /// </summary>
        public int OutputSeqLength { get; set; }

        /// <summary>
        /// The number of beams searched for each context.
        /// </summary>
        public int BeamSize { get; set; }

        /// <summary>
        /// The number of completions returned for each context; 0 or more than <see cref="BeamSize"/> returns one per beam.
        /// </summary>
        public int NumberOfResults { get; set; }

        /// <summary>
        /// The most tokens kept from the context, counted from its end.
        /// </summary>
        public int MaxContextLength { get; set; }

        /// <summary>
        /// The most tokens kept from the extended context and the context together.
        /// </summary>
        public int MaxExtendedContextLength { get; set; }

        /// <summary>
        /// A token put after the encoded context, if any.
        /// </summary>
        public int? SuffixToken { get; set; }

        /// <summary>
        /// Whether a completion ends at its first literal that is not among the model's top literals.
        /// </summary>
        public bool TerminateOnUnknownLiteral { get; set; }
    }
}
