namespace PHP.Debugger.Protocols
{
	///
	/// Result of attaching to a connecting PHP process; None means it attached.
	///
	public enum ConnErrorMessages
	{
		None,
	}
}
