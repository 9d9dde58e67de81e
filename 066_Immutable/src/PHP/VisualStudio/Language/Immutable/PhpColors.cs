namespace PHP.VisualStudio.Language.Immutable
{
	/// <summary>
	/// These names are the display keys under which colours are registered, so renaming one changes
	/// the user-visible setting.
	/// </summary>
	public static class PhpColors
	{
		/// <summary>
		/// Color name for PHP encapsulated String variable color
		/// </summary>
		public const string EncapsulatedVariableColorName = "PHP - Encapsulated Variable";
		/// <summary>
		/// Color name for PHP string literal Variable color
		/// </summary>
		public const string VariableColorName = "PHP - Variable";
		/// <summary>
		/// Color name for PHP Label color
		/// </summary>
		public const string LabelColorName = "PHP - Label";
		/// <summary>
		/// Color name for PHPDoc Variable color
		/// </summary>
		public const string PHPDocVariableColorName = "PHP Doc - Variable";
		/// <summary>
		/// Color name for PHPDoc Delimiter color
		/// </summary>
		public const string PHPDocDelimiterColorName = "PHP Doc - Delimiter";
		/// <summary>
		/// Color name for PHPDoc Tag color
		/// </summary>
		public const string PHPDocTagColorName = "PHP Doc - Tag";
		/// <summary>
		/// Color name for inline code.
		/// </summary>
		public const string InlineCode = "PHP - Inline Code";
		/// <summary>
		/// Color name for unnecessary code.
		/// </summary>
		public const string UnnecessaryCode = "PHP - Unnecessary Code";
		/// <summary>
		/// Color name for ToDo comment keywords.
		/// </summary>
		public const string ToDoKeyword = "PHP - TODOs";
	}
}
