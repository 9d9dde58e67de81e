using System;
using System.Text;
using System.Resources;
using Renvilia.PHP.ControlFlow.Analysis.Errors.Resources;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Declares informations about an error - name, description, source resource and id.
    /// </summary>
    public class ErrorInfo
    {
        /// <summary>
        /// The ID of the error
        /// </summary>
        private readonly int _id;

        /// <summary>
        /// Identification of the error – the part of the name of the <see cref="FormatString"/> and <see cref="Description"/>.
        /// </summary>
        protected readonly string _key;

        /// <summary>
        /// Default error severity.
        /// </summary>
        private readonly ErrorSeverity _severity;

        /// <summary>
        /// Associated group.
        /// </summary>
        private readonly ErrorGroup _group;

        /// <summary>
        /// A null value means the error code has not been computed yet. If two threads read
        /// ErrorCode at the same time, both may compute it. Both produce equal strings from the
        /// same Id, so either stored value gives the same result.
        /// </summary>
        private string _lazy_error_code;

        /// <summary>
        /// The ID of the error
        /// </summary>
        public int Id => _id;

        /// <summary>
        /// Default error severity.
        /// </summary>
        public ErrorSeverity Severity => _severity;

        /// <summary>
        /// Associated group of messages. Group determines basic behavior of the message.
        /// </summary>
        public ErrorGroup Group => _group;

        /// <summary>
        /// Localized name of the error.
        /// </summary>
        public string Name => NameResourceManager?.GetString(_key) ?? _key;

        /// <summary>
        /// Localized description of the error. May contain format specifiers.
        /// </summary>
        public string Description => DescriptionResourceManager?.GetString(_key) ?? _key;

        /// <summary>
        /// Localized format string for the message.
        /// </summary>
        public virtual string FormatString => FormatStringResourceManager?.GetString(_key) ?? _key;

        /// <summary>
        /// Error code <c>PHPXXXX</c> where <c>XXXX</c> is <see cref="Id"/>.
        /// </summary>
        public string ErrorCode => _lazy_error_code ?? (_lazy_error_code = GetErrorCode(Id));

        #region Resources

        /// <summary>
        /// The resource manager containing localized format strings.
        /// </summary>
        protected virtual ResourceManager FormatStringResourceManager => FormatStrings.ResourceManager;

        /// <summary>
        /// The resource manager containing localized names.
        /// </summary>
        protected virtual ResourceManager NameResourceManager => Names.ResourceManager;

        /// <summary>
        /// The resource manager containing localized descriptions.
        /// </summary>
        protected virtual ResourceManager DescriptionResourceManager => Descriptions.ResourceManager;

        #endregion


        /// <summary>
        /// New instance of <see cref="ErrorInfo"/>.
        /// </summary>
        /// <param name="id">Error id.</param>
        /// <param name="key">Key to be used to lookup format strings, names and descriptions.</param>
        /// <param name="severity">Default error severity.</param>
        /// <param name="group">Error group.</param>
        public ErrorInfo(int id, string key, ErrorSeverity severity, ErrorGroup group)
        {
            // The key is required because it is the lookup key for names, descriptions and format
            // strings, and it is also their fallback text. A null or empty key is rejected here at
            // construction rather than producing blank messages later.
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException();
            }

            // The id is not range-checked. GetErrorCode pads it to at least four digits, so the
            // value stored here decides the public code.
            _id = id;
            _key = key;
            _severity = severity;
            _group = group;
        }

        /// <summary>
        /// Converts legacy error info.
        /// </summary>
        public static ErrorInfo FromLegacy(Renvilia.PHP.Errors.ErrorInfo legacyerr, string key = null) => new LegacyErrorInfo(legacyerr, key);

        /// <summary>
        /// The D4 format pads with zeros to four digits and never truncates. So 401 gives
        /// "PHP0401", 6401 gives "PHP6401", 12345 gives "PHP12345", and -1 gives "PHP-0001".
        /// </summary>
        protected static string GetErrorCode(int id) => string.Format("PHP{0:D4}", id);

        /// <summary>
        /// Creates error having currently specified state.
        /// </summary>
        public CommonError At(Renvilia.PHP.Text.Span span) => Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError.Create(span, this);

        /// <summary>
        /// Creates error at specified position.
        /// </summary>
        public CommonError At(Renvilia.PHP.Text.Span span, string param0) => Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError.Create(span, this, param0);

        /// <summary>
        /// Creates error with specified parameters.
        /// </summary>
        public CommonError At(Renvilia.PHP.Text.Span span, params object[] parameters) => Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError.Create(span, this, parameters);
    }
}
