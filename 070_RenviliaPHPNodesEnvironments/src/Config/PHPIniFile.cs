using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Renvilia.PHP.Nodes.Environments.Config
{
    /// <summary>
    /// A php.ini file: its lines in order, with the settings and extension lines recognized. Lines it
    /// does not change are written back as they were read.
    /// </summary>
    public sealed class PHPIniFile
    {
        /// <summary>
        /// One line of the file; <see cref="Entry"/> is set for setting and extension lines.
        /// </summary>
        sealed class Line
        {
            public string Text;
            public string Section;
            public object Entry;
        }

        readonly List<Line> _lines = new List<Line>();

        public string FileName { get; }

        /// <summary>
        /// Version of the PHP the file belongs to (the product version of php.exe), or <c>null</c>.
        /// </summary>
        public string PhpVersion { get; }

        public PHPIniFile(string fileName, string phpVersion)
        {
            FileName = fileName;
            PhpVersion = phpVersion;
        }

        /// <summary>
        /// Settings in file order, extension lines excluded.
        /// </summary>
        public IList<PHPIniSetting> Settings => _lines.Select(l => l.Entry).OfType<PHPIniSetting>().ToList();

        /// <summary>
        /// Extension and zend_extension lines in file order, disabled (commented out) ones included.
        /// </summary>
        public IList<PHPIniExtension> Extensions => _lines.Select(l => l.Entry).OfType<PHPIniExtension>().ToList();

        /// <summary>
        /// Reads <see cref="FileName"/>.
        /// </summary>
        public void Parse()
        {
            Parse(File.ReadAllLines(FileName));
        }

        /// <summary>
        /// Reads the given lines of a php.ini.
        /// </summary>
        public void Parse(IEnumerable<string> lines)
        {
            _lines.Clear();
            string section = string.Empty;

            foreach (var text in lines)
            {
                var trimmed = text.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                }

                _lines.Add(new Line { Text = text, Section = section, Entry = ParseEntry(trimmed, section, text) });
            }
        }

        static object ParseEntry(string trimmed, string section, string text)
        {
            bool enabled = true;
            if (trimmed.StartsWith(";"))
            {
                // a commented out extension line is a disabled extension, other comments are text
                trimmed = trimmed.TrimStart(';', ' ', '\t');
                enabled = false;
            }

            int eq = trimmed.IndexOf('=');
            if (eq <= 0)
            {
                return null;
            }

            var name = trimmed.Substring(0, eq).Trim();
            var value = StripComment(trimmed.Substring(eq + 1)).Trim();

            if (name.IndexOfAny(new[] { ' ', '\t', ';' }) >= 0)
            {
                return null;
            }

            if (string.Equals(name, "extension", StringComparison.OrdinalIgnoreCase))
            {
                return new PHPIniExtension(PHPIniExtension.NameFromPath(value), enabled) { RawPath = value, Text = text };
            }

            if (string.Equals(name, PHPIniZendExtension.ZendExtension, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, PHPIniZendExtension.ZendExtensionTs, StringComparison.OrdinalIgnoreCase))
            {
                return new PHPIniZendExtension(name, PHPIniExtension.NameFromPath(value), enabled, value) { Text = text };
            }

            if (!enabled)
            {
                // a commented out setting does not count
                return null;
            }

            return new PHPIniSetting(name, value, section);
        }

        /// <summary>
        /// Cuts a <c>;</c> comment that is not inside quotes.
        /// </summary>
        static string StripComment(string value)
        {
            char quote = '\0';
            for (int i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (quote != '\0')
                {
                    if (ch == quote) quote = '\0';
                }
                else if (ch == '"' || ch == '\'')
                {
                    quote = ch;
                }
                else if (ch == ';')
                {
                    return value.Substring(0, i);
                }
            }

            return value;
        }

        /// <summary>
        /// The last enabled setting of the given name (the one PHP uses), or <c>null</c>.
        /// </summary>
        public PHPIniSetting GetSetting(string name)
        {
            PHPIniSetting result = null;
            foreach (var line in _lines)
            {
                if (line.Entry is PHPIniSetting setting && string.Equals(setting.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    result = setting;
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the given values: an existing setting gets the new value, a missing one is added to
        /// the end of its section (the section is added if missing).
        /// </summary>
        /// <returns>Whether the file changed.</returns>
        public bool AddOrUpdateSettings(IEnumerable<PHPIniSetting> settings)
        {
            bool changed = false;
            foreach (var setting in settings)
            {
                if (setting == null) continue;

                int index = _lines.FindLastIndex(l => l.Entry is PHPIniSetting s && string.Equals(s.Name, setting.Name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    var existing = (PHPIniSetting)_lines[index].Entry;
                    if (existing.Value != setting.Value)
                    {
                        var updated = new PHPIniSetting(existing.Name, setting.Value, existing.Section);
                        _lines[index] = new Line { Text = updated.GetText(), Section = existing.Section, Entry = updated };
                        changed = true;
                    }
                }
                else
                {
                    var section = string.IsNullOrEmpty(setting.Section) ? "PHP" : setting.Section;
                    var added = new PHPIniSetting(setting.Name, setting.Value, section);
                    Insert(section, new Line { Text = added.GetText(), Section = section, Entry = added });
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Removes every line of the setting.
        /// </summary>
        /// <returns>Whether the file changed.</returns>
        public bool Remove(PHPIniSetting setting)
        {
            if (setting == null) throw new ArgumentNullException(nameof(setting));

            return _lines.RemoveAll(l => l.Entry is PHPIniSetting s && string.Equals(s.Name, setting.Name, StringComparison.OrdinalIgnoreCase)) != 0;
        }

        /// <summary>
        /// Removes every line (enabled or not) of the extension.
        /// </summary>
        /// <returns>Whether the file changed.</returns>
        public bool RemoveExtensionByName(string name)
        {
            return _lines.RemoveAll(l => l.Entry is PHPIniExtension e && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) != 0;
        }

        /// <summary>
        /// Enables or disables the listed extensions; one not in the file is added after the last
        /// extension line (or to the end of the <c>[PHP]</c> section).
        /// </summary>
        /// <returns>Whether the file changed.</returns>
        public bool UpdateExtensions(IEnumerable<PHPIniExtension> extensions)
        {
            bool changed = false;
            foreach (var extension in extensions)
            {
                if (extension == null) continue;

                int index = _lines.FindLastIndex(l => l.Entry is PHPIniExtension e && string.Equals(e.Name, extension.Name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    var existing = (PHPIniExtension)_lines[index].Entry;

                    // an extension made by its name alone keeps the path written in the file
                    var rawPath = extension.RawPath == extension.Name ? existing.RawPath : extension.RawPath;
                    if (existing.GetType() != extension.GetType())
                    {
                        _lines[index] = new Line { Text = extension.GetText(), Section = _lines[index].Section, Entry = extension };
                        changed = true;
                    }
                    else if (existing.Enabled != extension.Enabled || existing.RawPath != rawPath)
                    {
                        existing.Enabled = extension.Enabled;
                        existing.RawPath = rawPath;
                        _lines[index].Text = existing.GetText();
                        changed = true;
                    }
                }
                else
                {
                    var line = new Line { Text = extension.GetText(), Section = "PHP", Entry = extension };
                    int last = _lines.FindLastIndex(l => l.Entry is PHPIniExtension);
                    if (last >= 0)
                    {
                        line.Section = _lines[last].Section;
                        _lines.Insert(last + 1, line);
                    }
                    else
                    {
                        Insert("PHP", line);
                    }

                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Adds the line after the last setting of the section, adding the section at the end of the
        /// file if it is not there.
        /// </summary>
        void Insert(string section, Line line)
        {
            int header = _lines.FindIndex(l => l.Text.Trim() == "[" + section + "]");
            if (header < 0)
            {
                if (_lines.Count != 0 && _lines[_lines.Count - 1].Text.Trim().Length != 0)
                {
                    _lines.Add(new Line { Text = string.Empty, Section = section });
                }

                _lines.Add(new Line { Text = "[" + section + "]", Section = section });
                _lines.Add(line);
                return;
            }

            int at = header;
            for (int i = header + 1; i < _lines.Count && _lines[i].Section == _lines[header].Section; i++)
            {
                if (_lines[i].Entry != null)
                {
                    at = i;
                }
            }

            line.Section = _lines[header].Section;
            _lines.Insert(at + 1, line);
        }

        /// <summary>
        /// The text of the file.
        /// </summary>
        public string GetText()
        {
            var sb = new StringBuilder();
            foreach (var line in _lines)
            {
                sb.Append(line.Text).Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes the file. Where this process may not write it (e.g. under Program Files), the text
        /// is written to a temporary file and copied over with administrator rights through
        /// <paramref name="host"/>.
        /// </summary>
        public void Save(string path, IElevatedHost host)
        {
            var text = GetText();
            try
            {
                File.WriteAllText(path, text);
            }
            catch (UnauthorizedAccessException) when (host != null)
            {
                var temp = Path.GetTempFileName();
                try
                {
                    File.WriteAllText(temp, text);
                    var exitCode = host.ExecuteCommandAsync(Path.GetDirectoryName(path), "cmd.exe", new[] { "/c", "copy", "/y", temp, path }).GetAwaiter().GetResult();
                    if (exitCode != 0)
                    {
                        throw new UnauthorizedAccessException(string.Format("'{0}' could not be written (copy exited with {1}).", path, exitCode));
                    }
                }
                finally
                {
                    try { File.Delete(temp); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// A <c>name = value</c> line of php.ini.
    /// </summary>
    [DebuggerDisplay("[{Section,nq}] {Name,nq} = {Value,nq}")]
    public class PHPIniSetting
    {
        public string Name { get; }

        /// <summary>
        /// The value as written (quotes kept, comment cut).
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// The section the setting stands in (without brackets).
        /// </summary>
        public string Section { get; }

        public PHPIniSetting(string name, string value, string section)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Value = value ?? string.Empty;
            Section = section;
        }

        /// <summary>
        /// The value without surrounding white space and quotes.
        /// </summary>
        public string GetTrimmedValue() => Unquote(Value);

        internal static string Unquote(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
            {
                value = value.Substring(1, value.Length - 2).Trim();
            }

            return value;
        }

        public string GetText() => Name + " = " + Value;

        public override string ToString() => GetText();
    }

    /// <summary>
    /// An <c>extension=</c> line of php.ini; commented out it is a disabled extension.
    /// </summary>
    [DebuggerDisplay("{Name,nq} ({Enabled})")]
    public class PHPIniExtension
    {
        /// <summary>
        /// File name of the extension (<c>php_curl.dll</c>; <c>extension=curl</c> gives the same).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Setting it drops the line as read, so the line is written anew.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; Text = null; }
        }
        bool _enabled;

        /// <summary>
        /// The path as written (quotes kept). Setting it drops the line as read.
        /// </summary>
        public string RawPath
        {
            get => _rawPath;
            set { _rawPath = value; Text = null; }
        }
        string _rawPath;

        /// <summary>
        /// The line as read, or <c>null</c> for one made here.
        /// </summary>
        internal string Text { get; set; }

        protected virtual string Directive => "extension";

        public PHPIniExtension(string name, bool enabled)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Enabled = enabled;
            RawPath = name;
        }

        public string GetTrimmedRawPath() => PHPIniSetting.Unquote(RawPath);

        /// <summary>
        /// The line of the extension.
        /// </summary>
        public string GetText() => Text ?? ((Enabled ? string.Empty : ";") + Directive + "=" + RawPath);

        /// <summary>
        /// The extension file name for a path or a short name (PHP loads <c>php_NAME.dll</c> for <c>extension=NAME</c>).
        /// </summary>
        internal static string NameFromPath(string rawPath)
        {
            var name = Utils.GetFileNameSafe(PHPIniSetting.Unquote(rawPath));
            if (name.Length != 0 && name.IndexOf('.') < 0 && name == PHPIniSetting.Unquote(rawPath))
            {
                name = (name.StartsWith("php_", StringComparison.OrdinalIgnoreCase) ? name : "php_" + name) + ".dll";
            }

            return name;
        }
    }

    /// <summary>
    /// A <c>zend_extension=</c> (before PHP 5.3 <c>zend_extension_ts=</c>) line of php.ini.
    /// </summary>
    public class PHPIniZendExtension : PHPIniExtension
    {
        internal const string ZendExtension = "zend_extension";
        internal const string ZendExtensionTs = "zend_extension_ts";

        readonly string _directive;

        protected override string Directive => _directive;

        internal PHPIniZendExtension(string directive, string name, bool enabled, string rawPath)
            : base(name, enabled)
        {
            _directive = directive;
            RawPath = rawPath;
        }

        /// <summary>
        /// The zend extension of an extension line: the directive is the one of the PHP version
        /// (<c>zend_extension</c> from 5.3 on), the rest of <paramref name="text"/> is kept.
        /// </summary>
        public PHPIniZendExtension(string phpVersion, string name, bool enabled, string rawPath, string text)
            : this(Utils.IsVersionEqualOrHigher(phpVersion, new Version(5, 3)) ? ZendExtension : ZendExtensionTs, name, enabled, rawPath)
        {
            if (text != null)
            {
                int eq = text.IndexOf('=');
                if (eq > 0)
                {
                    Text = (enabled ? string.Empty : ";") + _directive + text.Substring(eq);
                }
            }
        }
    }
}
