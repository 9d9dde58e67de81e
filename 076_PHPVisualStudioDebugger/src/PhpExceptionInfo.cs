namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// An exception type to stop on (or not). Id is embedded in the transaction id of the DBGp
    /// exception breakpoint set for it.
    /// </summary>
    internal sealed class PhpExceptionInfo
    {
        public PhpExceptionInfo(long id, string name, ExceptionHitTreatment hitTreatment)
        {
            Id = id;
            Name = name;
            HitTreatment = hitTreatment;
        }

        public long Id { get; }

        public string Name { get; }

        public ExceptionHitTreatment HitTreatment { get; }
    }
}
