/*
 * Keeps per-property validation errors for a WPF view model and reports them through
 * INotifyDataErrorInfo. ErrorsChanged is raised whenever one property's errors are added or
 * removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.VisualStudio.PlatformUI;

namespace Renvilia.VisualStudio.ProjectSystem.PropertyPages
{
    internal class BaseControlViewModel : ObservableObject, INotifyDataErrorInfo
    {
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Empties every entry without raising ErrorsChanged, so bound views are not told of the
        /// removal by this call.
        /// </summary>
        public void ClearErrors() => _controlErrors.Clear();

        /// <summary>
        /// Replaces rather than appends, so a property holds at most one message at a time.
        /// </summary>
        protected void AddError(string propertyName, string errorString)
        {
            _controlErrors.Remove(propertyName);
            _controlErrors.Add(propertyName, new List<string> { errorString });
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        protected void RemoveErrors(string propertyName)
        {
            if (_controlErrors.TryGetValue(propertyName, out List<string> errorsForProperty))
            {
                _controlErrors.Remove(propertyName);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        public IEnumerable GetErrors(string propertyName) => GetErrorsForProperty(propertyName);

        protected List<string> GetErrorsForProperty(string propertyName)
        {
            if (_controlErrors.TryGetValue(propertyName, out List<string> errorsForProperty))
            {
                return errorsForProperty;
            }

            // Returns null, not an empty list, when the property has no recorded errors.
            return null;
        }

        public bool HasErrors
        {
            get
            {
                return (_controlErrors.Count > 0);
            }
        }

        /// <summary>
        /// The ordinal comparer means property names must match with exact case.
        /// </summary>
        private readonly Dictionary<string, List<string>> _controlErrors = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        public const string RemoteDebugPropertyName = "RemoteDebug";
    }
}
