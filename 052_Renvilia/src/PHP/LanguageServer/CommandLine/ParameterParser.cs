/*
 * Parses command-line arguments into an options object. Each Parameter pairs a name and an
 * optional short name with an action that writes into the options. Parser indexes every parameter
 * under both names, ignoring case. Run walks the argument array, matches dash-prefixed tokens and
 * passes the next token to the action as its value when that token doesn't start with a dash. A
 * built-in help parameter prints the known options and ends the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.LanguageServer.CommandLine
{
    partial class Parameter<TOptions>
    {
        readonly Action<TOptions, string> _action;

        public Parameter(string name, Action<TOptions> action, string description = null)
            : this(name, (string)null, action, description)
        {
        }

        public Parameter(string name, Action<TOptions, string> action, string description = null)
            : this(name, (string)null, action, description)
        {
        }

        /// <summary>
        /// A switch that takes no value; a value given to it is ignored.
        /// </summary>
        public Parameter(string name, string shortName, Action<TOptions> action, string description = null)
            : this(name, shortName, action != null ? (options, _) => action(options) : null, description)
        {
        }

        public Parameter(string name, string shortName, Action<TOptions, string> action, string description = null)
        {
            this.Name = name;
            this.ShortName = shortName;
            this.Description = description;
            // Every constructor leads here, so a null action fails when the parameter is built,
            // not later on Apply; the switch constructor passes null on when its action is null.
            this._action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public string Name { get; }

        /// <summary>
        /// Optional.
        /// </summary>
        public string ShortName { get; }

        public string Description { get; }

        public void Apply(TOptions options, string value)
        {
            _action(options, value);
        }
    }

    class Parser<TOptions>
    {
        readonly Dictionary<string, Parameter<TOptions>> _parameters = new Dictionary<string, Parameter<TOptions>>(StringComparer.OrdinalIgnoreCase);

        public Parser()
        {
            AddParameters([new Parameter<TOptions>("help", "h", (o) =>
            {
                // Groups the dictionary entries by parameter, so a parameter registered under both
                // names prints once, with both keys joined on one line such as "-help, -h".
                var map = _parameters
                    .GroupBy(pair => pair.Value, pair => pair)
                    .Select(x => (string.Join(", ", x.Select(x => "-" + x.Key)), x.Key.Description))
                    .ToList();

                const int PadMax = 20;
                // The column width is the longest key list plus four, capped at 20; "-help, -h" (9
                // characters) gives 13. PadRight leaves longer labels as they are, which pushes
                // their description right.
                var pad = Math.Min(PadMax, map.Max(l => l.Item1.Length) + 4);

                foreach (var l in map)
                {
                    System.Console.Write((l.Item1 + ":").PadRight(pad));
                    System.Console.WriteLine(l.Item2);
                }

                System.Environment.Exit(0);
            }, description: "Shows command-line options help.")]);
        }

        public Parser(IEnumerable<Parameter<TOptions>> parameters)
            : this()
        {
            this.AddParameters(parameters);
        }

        public void AddParameters(IEnumerable<Parameter<TOptions>> parameters)
        {
            foreach (var p in parameters)
            {
                // A later parameter with the same name or short name replaces the earlier entry,
                // and this includes the built-in help.
                if (p.Name != null) _parameters[p.Name] = p;
                if (p.ShortName != null) _parameters[p.ShortName] = p;
            }
        }

        public void Run(TOptions options, string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // An argument without a leading dash keeps arg empty and is skipped unless some
                // parameter is registered under an empty name. "--" alone becomes "-", because the
                // long-form branch needs more than two characters.
                string origArg = args[i], arg = string.Empty;
                if (!string.IsNullOrEmpty(origArg))
                {
                    if (origArg.Length > 2 && origArg[0] == '-' && origArg[1] == '-')   // "--help"
                    {
                        arg = origArg.Substring(2);
                    }
                    else if (origArg[0] == '-')     // "-h"
                    {
                        arg = origArg.Substring(1);
                    }

                    if (_parameters.TryGetValue(arg, out var p))
                    {
                        // look forward and check if there is a parameter value specified, otherwise pass NULL
                        int valueIndex = i + 1;
                        string value = null;
                        // A value is taken only when the next argument exists, is not empty and
                        // doesn't start with a dash, and i then advances past it. So "-x 5"
                        // applies x with "5", while "-x -5" applies x with null and then tries "5"
                        // as a parameter.
                        if (valueIndex < args.Length && !string.IsNullOrEmpty(args[valueIndex]) && args[valueIndex][0] != '-')
                        {
                            value = args[valueIndex];
                            i++;
                        }

                        p.Apply(options, value);
                    }
                }
            }
        }
    }
}
