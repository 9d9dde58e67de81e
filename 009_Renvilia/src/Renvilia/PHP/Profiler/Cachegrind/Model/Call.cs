namespace Renvilia.PHP.Profiler.Cachegrind.Model
{
    /// <summary>
    /// Represents a single call.
    /// </summary>
    public struct Call<Target>
    {
        /// <summary>
        /// Invoked function.
        /// </summary>
        public Target Callee { get; }

        ///<summary>The count of such calls. Always returns 1.</summary>
        public int CallCount => 1;

        /// <summary>
        /// Source file line number.
        /// </summary>
        public int Line { get; }

        /// <summary>Cost of executed opcodes.</summary>
        public long Cost { get; }

        ///<summary>Allocated memory in bytes.</summary>
        public long Memory { get; }

        /// <summary>For UI non-related purposes.</summary>
        public override string ToString() => $"Calling '{Callee}' at line {Line} (call count: {CallCount})";

        /// <summary>Creates a new instance of <see cref="Call{Target}"/>.</summary>
        public Call(Target callee, int line, int callCount, long cost, long memory)
        {
            Callee = callee;
            Line = line;
            Cost = cost;
            Memory = memory;
        }
    }
}
