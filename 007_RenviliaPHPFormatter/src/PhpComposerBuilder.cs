/*
 * Assembles a chain of token composers for PHP formatting, and serves as the service container and
 * whitespace source they are built from. The constructor registers the tree context, the settings,
 * the token source and the builder itself, each keyed by type. Use<TProcessor> builds a composer
 * by reflection, filling its constructor parameters from explicit arguments or those
 * registrations. Use then links it after the previous composer through a Next property, so
 * Processor is the head of the chain. Indentation and newline strings are computed lazily from the
 * settings; the newline falls back to the break found in the source's first line, or to the
 * platform default.
 */
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.CodeSense.Parser;

namespace Renvilia.PHP.Formatter
{
    public class PhpComposerBuilder :
        IServiceProvider,
        IWhiteSpaceService
    {
        /// <summary>
        /// Registrations are keyed by the exact type argument given to AddService, so a lookup
        /// finds an instance only under that type, not under its base types or interfaces; adding
        /// the same type again replaces the earlier instance.
        /// </summary>
        readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        /// <summary>
        /// Cache of repeated newline strings indexed by count; only counts 2 through 9 are stored,
        /// and larger counts are rebuilt on every call.
        /// </summary>
        readonly string[] NewLines = new string[10];

        /// <summary>
        /// The first composer passed to Use; later ones are reached from it through their Next
        /// properties.
        /// </summary>
        public ITokenComposer Processor { get; private set; }

        public IFormatSettings Settings => GetService<IFormatSettings>()
            ?? throw new InvalidOperationException();
        public ISourceTokenProvider SourceTokenProvider => GetService<ISourceTokenProvider>()
            ?? throw new InvalidOperationException();

        /// <summary>
        /// Throws when no TreeContext was registered, as well as when its LineBreaks is null.
        /// </summary>
        public ILineBreaks LineBreaks => GetService<TreeContext>()?.LineBreaks
               ?? throw new InvalidOperationException();

        public TService GetService<TService>()
        {
            // A missing registration comes back as null, which Settings and SourceTokenProvider
            // turn into InvalidOperationException.
            return (TService)((IServiceProvider)this).GetService(typeof(TService));
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            if (_services.TryGetValue(serviceType, out var service))
            {
                return service;
            }
            return null;
        }

        /// <summary>
        /// Created in the constructor with LazyThreadSafetyMode.None, so each value is read from
        /// the settings once, on first use, without locking; concurrent first access is not
        /// supported, and a settings read that throws is rethrown on every later access.
        /// </summary>
        readonly Lazy<bool> InsertSpaces;
        readonly Lazy<int> TabSize;
        readonly Lazy<string> Newline;
        string IWhiteSpaceService.GetIndentationString(int level, int chars)
        {
            return FormatSettingsExtensions.IndentationString(level, chars, InsertSpaces.Value, TabSize.Value);
        }

        public PhpComposerBuilder(IFormatSettings settings, ISourceTokenProvider source, TreeContext context)
        {
            // Each call registers under the parameter's static type (TreeContext, IFormatSettings,
            // ISourceTokenProvider); the builder is added under both interfaces so composers can
            // take it as a constructor parameter.
            AddService(context);
            AddService(settings);
            AddService(source);
            AddService<IServiceProvider>(this);
            AddService<IWhiteSpaceService>(this);
            InsertSpaces = new Lazy<bool>(
                () => Settings.GetSettingValue<bool>(KnownSettings.InsertSpaces),
                LazyThreadSafetyMode.None
            );
            TabSize = new Lazy<int>(
                () => Settings.GetSettingValue<int>(KnownSettings.TabSize),
                LazyThreadSafetyMode.None
            );
            // A null NewLineString setting means detect from the source text, and only then fall
            // back to the platform newline.
            Newline = new Lazy<string>(
                () => Settings.NewLineString() ?? DefaultNewLineString(),
                LazyThreadSafetyMode.None
            );
        }

        string DefaultNewLineString()
        {
            var lineBreaks = LineBreaks;
            var tokenSource = SourceTokenProvider;
            if (lineBreaks != null && lineBreaks.Count > 0 && SourceTokenProvider != null)
            {
                // Only a TokensBuffer source gives access to the text here; any other provider
                // takes the platform default.
                if (tokenSource is TokensBuffer tokensBuffer)
                {
                    // find first non empty line break            
                    string line0 = tokensBuffer.Source.GetText(TextUtils.GetLineSpan(lineBreaks, 0));
                    // If the first line's text holds no line break, as in a file without any, the
                    // platform newline is used.
                    if (FindNewLineString(line0, out var foundNewline))
                    {
                        return foundNewline;
                    }
                }
            }
            return System.Environment.NewLine;
        }

        private static bool FindNewLineString(string text, out string newline)
        {
            if (text != null)
            {
                // Stops at the first index where TextUtils reports a break and returns that many
                // characters, so a multi-character break is kept whole.
                for (int i = 0; i < text.Length; i++)
                {
                    var len = TextUtils.LengthOfLineBreak(text, i);
                    if (len > 0)
                    {
                        newline = text.Substring(i, len);
                        return true;
                    }
                }
            }

            newline = null;
            return false;
        }

        public void AddService<TService>(TService instance)
            where TService : class
        {
            // Null is rejected so that a null from GetService always means the type is not
            // registered.
            _services[typeof(TService)] = instance ?? throw new ArgumentNullException(nameof(instance));
        }

        private object ResolveServiceOrThrow(Type type, object[] services)
        {
            // Explicit services win over registrations: they are scanned in order and the first
            // non-null one assignable to the parameter type is taken, so unlike the dictionary
            // lookup this accepts subclasses and implementations; failing both, ArgumentException
            // names the type.
            if (services is object && services.Length > 0)
            {
                for (int i = 0; i < services.Length; i++)
                {
                    if (services[i] is object && type.IsAssignableFrom(services[i].GetType()))
                    {
                        return services[i];
                    }
                }
            }

            return ((IServiceProvider)this).GetService(type)
                ?? throw new ArgumentException($"Service of type {type} cannot be resolved.");
        }

        public void Use<TProcessor>(params object[] services)
            where TProcessor : ITokenComposer
        {
            // Only public instance constructors declared on TProcessor itself count; with several,
            // constructors[0] is whichever reflection lists first, and with none the method throws
            // ArgumentException.
            var constructors = typeof(TProcessor).GetConstructors(
                BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance
            );
            if (constructors.Length > 0)
            {
                var constructor = constructors[0];
                var parameters = constructor.GetParameters();
                var args = parameters.Length > 0
                    ? new object[parameters.Length]
                    // don't allocate new instance:
                    : EmptyArray<object>.Instance;
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Example: for a constructor (IFormatSettings s, IWhiteSpaceService w) called
                    // with no explicit services, both arguments come from the registrations, the
                    // second being this builder.
                    args[i] = ResolveServiceOrThrow(parameters[i].ParameterType, services);
                }
                Use((ITokenComposer)constructor.Invoke(args));
                return; // success
            }

            throw new ArgumentException();
        }

        private ITokenComposer _lastProcessor;
        public void Use(ITokenComposer processor)
        {
            if (processor == null)
            {
                throw new ArgumentNullException(nameof(processor));
            }

            if (Processor == null)
            {
                Processor = processor;
            }
            else
            {
                // The previous composer must expose a public property named Next of type
                // ITokenComposer; otherwise ArgumentException is thrown and the new composer is
                // neither linked nor remembered as last.
                var prop = _lastProcessor.GetType().GetProperty(
                    "Next",
                    typeof(ITokenComposer));
                if (prop != null)
                {
                    prop.SetValue(_lastProcessor, processor);
                }
                else
                {
                    throw new ArgumentException(
                        $"Processor {_lastProcessor.GetType()} does not have the {"Next"} property."
                    );
                }
            }
            _lastProcessor = processor;
        }

        string NewLinesString(int count, string NewLine)
        {
            // Count 0 gives an empty string and 1 the newline itself without using the cache;
            // count 3 with CR LF builds three CR LF pairs through a pooled StringBuilder and
            // stores them in NewLines[3].
            switch (count)
            {
                case 0: return string.Empty;
                case 1: return NewLine;
                default:
                    // The cache is keyed by count alone, which holds because the only caller
                    // always passes Newline.Value, fixed once computed.
                    if (count < NewLines.Length && NewLines[count] != null)
                    {
                        return NewLines[count];
                    }

                    var builder = DocComments.ObjectPool.StringBuilderPool.Allocate();
                    for (int i = 0; i < count; i++)
                    {
                        builder.Append(NewLine);
                    }
                    if (count < NewLines.Length)
                    {
                        return (NewLines[count] = DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(builder));
                    }
                    return DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(builder);
            }
        }

        string IWhiteSpaceService.NewLineString => Newline.Value;
        string IWhiteSpaceService.NewLines(int count) => NewLinesString(count, Newline.Value);
    }
}
