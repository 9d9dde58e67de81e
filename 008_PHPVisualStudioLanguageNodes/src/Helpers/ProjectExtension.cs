using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using static Renvilia.PHP.ControlFlow.NameUtils;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
	public static class ProjectExtension
	{
		/// <summary>
		/// Gets checked <see cref="ClassRefGraph"/> for the current project.
		/// </summary>
		public static ClassRefGraph GetClassRefGraph(this IProject project)
		{
			if (project == null) throw new ArgumentNullException(nameof(project));

			return ClassRefGraph.Get(project.Tables);
		}

		/// <summary>
		/// Resolves an expression that names a callable: a string "Class::method" or "Class@method",
		/// an array [Class::class or 'Class' or $object, 'method'], or a variable holding an object
		/// with __invoke (variables need the project container's analysis).
		/// </summary>
		public static bool TryResolveCallable(this IProject project, ILangElement expr, out ITableFunction? callable)
		{
			callable = null;
			switch (expr)
			{
				case StringLiteral str:
					var value = str.Value;
					int sep = value.IndexOf("::", StringComparison.Ordinal);
					int sepLength = 2;
					if (sep < 0)
					{
						sep = value.IndexOf('@');
						sepLength = 1;
					}
					if (sep > 0)
					{
						callable = TryResolveCallable(project, value.AsSpan(0, sep), value.Substring(sep + sepLength));
					}
					break;

				case ArrayEx array when array.Items.Length == 2 && array.Items[1]?.Value is StringLiteral method:
					switch (array.Items[0]?.Value)
					{
						case DirectClassConstUse classConst when classConst.Name.Value.Equals("class", StringComparison.OrdinalIgnoreCase) && classConst.TargetType.QualifiedName.HasValue:
							callable = TryResolveCallable(project, classConst.TargetType.QualifiedName.Value, method.Value);
							break;
						case StringLiteral className:
							callable = TryResolveCallable(project, className.Value.AsSpan(), method.Value);
							break;
						case DirectVarUse instance when project is IProjectContainer container:
							callable = TryResolveCallable(container, instance, method.Value);
							break;
					}
					break;

				case DirectVarUse variable when project is IProjectContainer container:
					callable = TryResolveCallable(container, variable);
					break;
			}
			return callable != null;
		}

		/// <summary>
		/// An empty span returns null before parsing, so QualifiedName.Parse never sees empty
		/// input.
		/// </summary>
		private static ITableFunction? TryResolveCallable(IProject project, ReadOnlySpan<char> classname, string methodname)
		{
			if (!classname.IsEmpty)
			{
				var qname = QualifiedName.Parse(classname, true);

				return TryResolveCallable(project, qname, methodname);
			}

			return null;
		}

		private static ITableFunction? TryResolveCallable(IProject project, QualifiedName qname, string methodname)
		{
			// Both an empty class name and a null or empty method name return null rather than
			// querying the graph.
			if (!qname.IsEmpty() && !string.IsNullOrEmpty(methodname))
			{
				var graph = GetClassRefGraph(project);

				var type = graph[qname];
				if (type != null && type.Exists)
				{
					// Static methods count as matches too, so a name that resolves only to a
					// static method is still returned.
					return type.GetMethod(new Name(methodname), false, graph).Member;
				}
			}

			return null;
		}

		private static ITableFunction? TryResolveCallable(IProjectContainer project, DirectVarUse classinst, string methodname)
		{
			// The containing routine is analysed on demand with AnalysisOnly flags; its type info
			// is what lets the variable's possible object types be read.
			var routine = classinst.GetContainingRoutine();
			var ctx = new AnalysisContext();
			ctx.Flags = AnalysisContext.ContextFlags.AnalysisOnly;
			var scope = project.Analysis.EnsureRoutineAnalysed(routine, ref ctx);

			var psref = scope.TypeRefContext.GetObjectTypes(classinst.TypeInfoValue);

			var graph = GetClassRefGraph(project);

			// The variable may hold several types; the first one in the list that defines the
			// method wins, and types missing from the graph are skipped.
			foreach (var t in psref)
			{
				var type = graph[t.QualifiedName];
				if (type.Exists)
				{
					var func = type.GetMethod(new Name(methodname), false, graph).Member;
					if (func != null)
					{
						return func;
					}
				}
			}

			// not found, but that's ok, can be assigned in the code dynamically
			return null;
		}

		private static ITableFunction? TryResolveCallable(IProjectContainer project, DirectVarUse obj)
		{
			var routine = obj.GetContainingRoutine();
			var ctx = new AnalysisContext();
			ctx.Flags = AnalysisContext.ContextFlags.AnalysisOnly;
			var scope = project.Analysis.EnsureRoutineAnalysed(routine, ref ctx);
			if (scope != null)
			{
				var psref = scope.TypeRefContext.GetObjectTypes(obj.TypeInfoValue);

				var graph = GetClassRefGraph(project);

				foreach (var t in psref)
				{
					var type = graph[t.QualifiedName];
					if (type.Exists)
					{
						// Only __invoke is looked up here; an object that has it is what makes the
						// value callable.
						var func = type.GetMethod(SpecialNames.__invoke, false, graph).Member;
						if (func != null)
						{
							return func;
						}
						else if (graph.IsAssignableFrom(SpecialNames.Closure, type))
						{
							// we know it's a Closure, but we don't know its signature
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Gets the project's <see cref="IPhpFramework"/> of given type if such framework has been added to the project.
		/// </summary>
		/// <typeparam name="T">Type of framework.</typeparam>
		/// <returns>Reference or <c>null</c> if <typeparamref name="T"/> framework is not contained.</returns>
		public static T? TryGetFramework<T>(this IProject project) where T : class
		{
			// A null project or a null framework list both yield null instead of throwing.
			if (project != null)
			{
				var frameworks = project.Frameworks;
				if (frameworks != null)
				{
					// Frameworks are checked in list order, so if several implement T only the
					// first is returned.
					for (int i = 0; i < frameworks.Count; i++)
						if (frameworks[i] is T tframework)
							return tframework;
				}
			}

			//
			return default(T);
		}

		/// <summary>
		/// Enumerates project root directories.
		/// </summary>
		public static ProjectRootDirsEnumerable ProjectRootDirectories(this IProject project, bool ignoreEmpty = true) => new ProjectRootDirsEnumerable(project, ignoreEmpty: ignoreEmpty);

		#region test framework helpers

		/// <summary>
		/// Gets the test framework if added.
		/// </summary>
		[Obsolete]
		public static ITestCaseProviderFramework? TryGetTestCaseProvider(this IProject project) => project.TryGetFramework<ITestCaseProviderFramework>();

		#endregion

		/// <summary>
		/// Gets <see cref="LanguageFeatures"/> based on the php environment and php version.
		/// </summary>
		/// <param name="env">Environment instance.</param>
		/// <param name="shortOpenTagOption">Whether the short open tags option is on or off.</param>
		/// <returns><see cref="LanguageFeatures"/>.</returns>
		public static LanguageFeatures GetLanguageFeaturesForEnvironment(this IPhpEnvironment env, bool? shortOpenTagOption)
		{
			LanguageFeatures languageFeatures = LanguageFeatures.None;
			// This is the short-tag value used when env is null; a null option then counts as off.
			var shortOpenTagValue = shortOpenTagOption ?? false;
			if (env != null)
			{
				var envId = env.Id;
				var version = envId.RuntimeVersion;
				// An explicit option always wins; otherwise the environment's own setting is read,
				// and only if that is absent does the version decide.
				if (shortOpenTagOption == null)
				{
					if (!TryGetShortOpenTagsSetting(env, out shortOpenTagValue))
					{
						// && binds tighter than ||: short tags default on for PHP below 7, and for
						// any non-PHP environment whatever its version.
						shortOpenTagValue = (version != null && version.Major < 7 || !envId.IsPhp);
					}
				}
				// if it's PHP
				if (envId.IsPhp && version != null)
				{
					// The bool result is ignored; an unknown major version still gives All through
					// the out value.
					TryGetLanguageFeaturesForPhpVersion(version.Major, version.Minor, out var versionLanguageFeatures);
					languageFeatures |= versionLanguageFeatures;
				}
				else
				{
					// allow all features if php version is not set;
					languageFeatures |= LanguageFeatures.All;
				}
			}
			else
			{
				// allow all features if environment is not set;
				languageFeatures |= LanguageFeatures.All;
			}

			// ShortOpenTags is added after the version mask, so it applies even when the version
			// bits are All.
			if (shortOpenTagValue)
			{
				languageFeatures |= LanguageFeatures.ShortOpenTags;
			}

			return languageFeatures;
		}

		/// <summary>
		/// Gets <see cref="LanguageFeatures"/> for a specified PHP version.
		/// </summary>
		/// <param name="major">Major version.</param>
		/// <param name="minor">Minor version.</param>
		/// <param name="features">Result features.</param>
		/// <returns>Whether the <paramref name="major"/> version is supported.</returns>
		public static bool TryGetLanguageFeaturesForPhpVersion(int major, int minor, out LanguageFeatures features)
		{
			// Each case relies on the version flags being consecutive bits that start at Basic.
			// Shifting a version bit left and subtracting Basic sets every bit from Basic up to
			// that version. If Basic were 1 and Php74 were 8, (8 << 1) - 1 = 15 would set the four
			// lowest bits.
			switch (major)
			{
				case 8:
					// A minor above the newest known one is treated as the newest release of that
					// major.
					if (minor >= 5)
						features = LanguageFeatures.Php85Set;

					else if (minor == 4)
						features = LanguageFeatures.Php84Set;

					else if (minor == 3)
						features = LanguageFeatures.Php83Set;

					else if (minor == 2)
						features = LanguageFeatures.Php82Set;

					else if (minor == 1)
						features = LanguageFeatures.Php81Set;

					else
						features = LanguageFeatures.Php80Set;

					return true;

				case 7:
					if (minor >= 4)
						features = LanguageFeatures.Php74Set;

					else if (minor == 3)
						features = LanguageFeatures.Php73Set;

					else if (minor == 2)
						features = LanguageFeatures.Php72Set;

					else if (minor == 1)
						features = LanguageFeatures.Php71Set;

					else
						features = LanguageFeatures.Php70Set;

					return true;

				case 5:
					if (minor >= 6)
						features = LanguageFeatures.Php56Set;

					else if (minor == 5)
						features = LanguageFeatures.Php55Set;

					else
						features = LanguageFeatures.Basic;

					return true;

				default:
					// Majors with no case return All but report false, so callers can tell the
					// version was not recognised.
					features = LanguageFeatures.All;
					return false;
			}
		}

		/// <summary>
		/// Gets the short open tag setting's value if exist.
		/// </summary>
		/// <param name="env">Environment.</param>
		/// <param name="shortOpenTag">Whether the short open tag setting is on or off. If the setting does not exist, out value defaults to <c>false</c>.</param>
		/// <returns>indicates whether the short open tag setting exists.</returns>
		public static bool TryGetShortOpenTagsSetting(IPhpEnvironment env, out bool shortOpenTag)
		{
			try
			{
				// Configuration providers may throw NotImplementedException or
				// NotSupportedException; both are treated as "setting absent" below.
				var shortOpenTagValue = env.Configuration?.AllowShortTags;

				if (shortOpenTagValue != null)
				{
					shortOpenTag = shortOpenTagValue.GetValueOrDefault();
					return true;
				}
			}
			catch (NotImplementedException)
			{ }
			catch (NotSupportedException)
			{ }

			shortOpenTag = false;
			return false;
		}

		/// <summary>
		/// Determines if the project is set up as PHP version of 8.0+.
		/// </summary>
		/// <param name="project">The project.</param>
		/// <returns><B>true</B> if the project is PHP 8.0+, <B>false</B> if the project is PHP 7.4-, <B>null</B> if the version of the PHP is not set.</returns>
		public static bool? IsPhp80OrGreater(this IProject project) => project.IsPhpVersionOrHigher(8, 0);

		/// <summary>
		/// Determines if the project is set up as PHP version of 8.1+.
		/// </summary>
		/// <param name="project">The project.</param>
		/// <returns><B>true</B> if the project is PHP 8.1+, <B>false</B> if the project is PHP 8.0-, <B>null</B> if the version of the PHP is not set.</returns>
		public static bool? IsPhp81OrGreater(this IProject project) => project.IsPhpVersionOrHigher(8, 1);

		/// <summary>
		/// A ProjectContainer supplies its logger directly; any other project goes through the
		/// service lookup, and either may give null, in which case the log calls do nothing.
		/// </summary>
		public static IProjectLogger? TryGetProjectLogger(this IProject project) => project is Project.Containers.ProjectContainer projectContainer ? projectContainer.Logger : project.GetService<IProjectLogger>();

		/// <summary>
		/// Logs an error message.
		/// </summary>
		/// <param name="project">A valid instance, not null.</param>
		/// <param name="message">The message content.</param>
		public static void LogError(this IProject project, string message) => project.TryGetProjectLogger()?.Log(isError: true, message);

		/// <summary>
		/// Logs a message.
		/// </summary>
		/// <param name="project">A valid instance, not null.</param>
		/// <param name="message">The message content.</param>
		public static void LogMessage(this IProject project, string message) => project.TryGetProjectLogger()?.Log(isError: false, message);

		#region Nested struct: ProjectRootDirsEnumerable, ProjectRootDirsEnumerator

		public struct ProjectRootDirsEnumerable
		{
			private readonly IProject _project;
			private readonly bool _ignoreEmpty;

			public ProjectRootDirsEnumerable(IProject project, bool trimScheme = false, bool ignoreEmpty = true)
			{
				_project = project;
				_ignoreEmpty = ignoreEmpty;
			}

			public ProjectRootDirsEnumerator GetEnumerator() => new ProjectRootDirsEnumerator(_project, _ignoreEmpty);
		}

		/// <summary>
		/// A multi-folder project yields each folder's ProjectDir in order; any other project
		/// yields its single ProjectDir once.
		/// </summary>
		public struct ProjectRootDirsEnumerator
		{
			private readonly IProject _project;
			private readonly IProjectMultipleFolders? _folders;
			private readonly bool _ignoreEmpty;
			private int _i;

			public ProjectRootDirsEnumerator(IProject project, bool ignoreEmpty = true)
			{
				_project = project;
				_folders = project as IProjectMultipleFolders;
				_ignoreEmpty = ignoreEmpty;
				// Starting at -1 lets the first MoveNext advance to index 0.
				_i = -1;
#nullable disable
				Current = null;
#nullable restore
			}

			public string Current { get; private set; }

			public bool MoveNext()
			{
				do
				{
					_i++;

					if (_folders != null)
					{
						if (_i < _folders.FoldersCount)
						{
							Current = _folders.GetFolder(_i)?.ProjectDir;
							// continue jumps to the while condition, so with ignoreEmpty an empty
							// or null folder path is skipped and the next index is tried.
							continue;
						}
					}
					else if (_i == 0)
					{
						Current = _project.ProjectDir;

						// A single-folder project with an empty ProjectDir yields nothing when
						// ignoreEmpty is set.
						return !_ignoreEmpty || !string.IsNullOrEmpty(Current);
					}

#nullable disable
					// Past the end Current is reset to null, and MoveNext keeps returning false on
					// later calls.
					Current = null;
#nullable restore
					return false;

				} while (_ignoreEmpty && string.IsNullOrEmpty(Current));

				return true;
			}
		}

		#endregion
	}
}
