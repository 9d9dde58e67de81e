/*
 * Maps WebPI product IDs, which are built from ProductIdFlags bit fields, to two facts the setup
 * needs. The first is the Xdebug version that goes with a PHP version. The second is the absolute
 * install path of a PHP or Xdebug binary. GetSupportedXdebugVersionForPHP reads only the major and
 * minor version bits, so one answer covers the 32-bit, 64-bit, IIS Express and plain variants of a
 * version. GetProductInstalledPath matches the whole ID exactly, picks a Program Files variable
 * from OS and product bitness, and expands it last. Both methods call Debug.Fail and throw
 * ArgumentException for an ID they do not list, and they share no state.
 */
using System;
using System.Diagnostics;

namespace Renvilia.PHP.WebPISetup
{
	/// <summary>
	/// Helper routines to Renvilia WebPI gallery feed.
	/// </summary>
	public static class WebPIRenviliaFeed
	{
		/// <summary>
		/// The URL of the Renvilia gallery feed.
		/// </summary>
		public const string RenviliaFeedUrl = @"https://api.feed.example/webpi/3.0/webproducts.xml";

		/// <summary>
		/// Determines a Xdebug version corresponding to the given PHP product.
		/// PHP version shall be part of the product parameter.
		/// </summary>
		public static Version GetSupportedXdebugVersionForPHP(ProductIdFlags product)
		{
			// The mask uses PhpMajorVersionMask (0x38) and PhpMinorVersionMask (0xFFC00), which
			// drops the product type bits (0x7) and the Is64Bit, IsCustom and IsForIisExpress
			// flags. For example, XDebugForPHP73x64 is 0x2 | 0x2010 | 0x100000; the mask leaves
			// 0x2010, which equals v73 and yields 3.0.3. An ID with no version bits, such as IIS
			// (0x3), masks to 0 and falls through to the throw.
			switch(product & (ProductIdFlags.PhpMajorVersionMask | ProductIdFlags.PhpMinorVersionMask))
			{
				// Each label holds both a minor bit and a major bit. The major bit keeps v54
				// (0x4008) apart from v74 (0x4010), and v70 (0x410) apart from v80 (0x420), even
				// though each pair shares a minor bit.
				case ProductIdFlags.v74:
					return new Version(3, 0, 3);
				case ProductIdFlags.v71:
					return new Version(2, 9, 8);
				case ProductIdFlags.v73:
					return new Version(3, 0, 3);
				case ProductIdFlags.v55:
					return new Version(2, 5, 5);
				case ProductIdFlags.v70:
					return new Version(2, 6, 1);
				case ProductIdFlags.v72:
					return new Version(3, 0, 3);
				case ProductIdFlags.v56:
					return new Version(2, 5, 5);
				case ProductIdFlags.v80:
					return new Version(3, 0, 3);
				case ProductIdFlags.v54:
					return new Version(2, 4, 1);
			}

			// Reached for any version combination not listed above, including a value with two
			// minor bits set. Debug.Fail raises an assertion only in debug builds, but the
			// ArgumentException is thrown in every build, so callers must pass a listed version or
			// handle the exception.
			string message = string.Format("No Xdebug is defined for {0}.", product);
			Debug.Fail(message);
			throw new ArgumentException(message);
		}

		/// <summary>
		/// Resolves the on-disk location of php-cgi.exe or php_xdebug.dll for the given product ID.
		/// The switch compares the full ID, so every flag matters: the PHP 8.0 IDs include
		/// IsCustom, and an Xdebug | v80 value without IsCustom is not listed and throws. Xdebug
		/// IDs resolve to the ext subfolder of the matching PHP folder. IsForIisExpress IDs live
		/// under an IIS Express\PHP tree instead of a top-level PHP tree.
		/// </summary>
		public static string GetProductInstalledPath(ProductIdFlags product)
		{
			string path = string.Empty;
			// The OS bitness, not the process bitness, chooses the branch. On a 64-bit OS both
			// 32-bit and 64-bit products are accepted, while on a 32-bit OS only IDs without
			// Is64Bit are listed.
			if (Environment.Is64BitOperatingSystem)
			{
				switch (product)
				{
					// 64-bit products use %ProgramW6432%, which names the native 64-bit Program
					// Files folder whether the calling process is 32-bit or 64-bit; %ProgramFiles%
					// would point a 32-bit process at the x86 folder instead. Example: PHP74x64 is
					// 0x1 | 0x4010 | 0x100000 = 0x104011 and resolves to
					// %ProgramW6432%\PHP\v7.4\php-cgi.exe.
					case (ProductIdFlags)ProductIds.XDebugForPHP74x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP74x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP74x64:
						path = @"%ProgramW6432%\PHP\v7.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP74x64:
						path = @"%ProgramW6432%\PHP\v7.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP71x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.1\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP71x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.1\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP71x64:
						path = @"%ProgramW6432%\PHP\v7.1\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP71x64:
						path = @"%ProgramW6432%\PHP\v7.1\php-cgi.exe";
						break;
					// IDs without Is64Bit stand for 32-bit builds, so on a 64-bit OS they are
					// placed under %ProgramFiles(x86)%.
					case (ProductIdFlags)ProductIds.XDebugForPHP73ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.3\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP73ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.3\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP73:
						path = @"%ProgramFiles(x86)%\PHP\v7.3\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP73:
						path = @"%ProgramFiles(x86)%\PHP\v7.3\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP55ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v5.5\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP55ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v5.5\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP55:
						path = @"%ProgramFiles(x86)%\PHP\v5.5\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP55:
						path = @"%ProgramFiles(x86)%\PHP\v5.5\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP70x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP70x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP70x64:
						path = @"%ProgramW6432%\PHP\v7.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP70x64:
						path = @"%ProgramW6432%\PHP\v7.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP72ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.2\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP72ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.2\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP72:
						path = @"%ProgramFiles(x86)%\PHP\v7.2\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP72:
						path = @"%ProgramFiles(x86)%\PHP\v7.2\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP56ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v5.6\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP56ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v5.6\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP56:
						path = @"%ProgramFiles(x86)%\PHP\v5.6\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP56:
						path = @"%ProgramFiles(x86)%\PHP\v5.6\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP72x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.2\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP72x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.2\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP72x64:
						path = @"%ProgramW6432%\PHP\v7.2\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP72x64:
						path = @"%ProgramW6432%\PHP\v7.2\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP70ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP70ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP70:
						path = @"%ProgramFiles(x86)%\PHP\v7.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP70:
						path = @"%ProgramFiles(x86)%\PHP\v7.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP73x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.3\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP73x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v7.3\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP73x64:
						path = @"%ProgramW6432%\PHP\v7.3\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP73x64:
						path = @"%ProgramW6432%\PHP\v7.3\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP54ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v5.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP54ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v5.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP54:
						path = @"%ProgramFiles(x86)%\PHP\v5.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP54:
						path = @"%ProgramFiles(x86)%\PHP\v5.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP74ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP74ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP74:
						path = @"%ProgramFiles(x86)%\PHP\v7.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP74:
						path = @"%ProgramFiles(x86)%\PHP\v7.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP71ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.1\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP71ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v7.1\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP71:
						path = @"%ProgramFiles(x86)%\PHP\v7.1\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP71:
						path = @"%ProgramFiles(x86)%\PHP\v7.1\php-cgi.exe";
						break;
					// The PHP 8.0 Xdebug IDs also carry IsCustom (0x200000), so a caller that
					// builds the ID from flags must include that bit to reach these cases.
					case (ProductIdFlags)ProductIds.XDebugForPHP80x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v8.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP80x64:
						path = @"%ProgramW6432%\PHP\v8.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP80ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v8.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP80:
						path = @"%ProgramFiles(x86)%\PHP\v8.0\ext\php_xdebug.dll";
						break;
					// The PHP 8.0 runtime IDs are the underscore-prefixed members of ProductIds.
					// Like the 8.0 Xdebug IDs, they include IsCustom, so the value must carry that
					// bit to match.
					case (ProductIdFlags)ProductIds._PHP80x64ForIISExpress:
						path = @"%ProgramW6432%\IIS Express\PHP\v8.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds._PHP80x64:
						path = @"%ProgramW6432%\PHP\v8.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds._PHP80ForIISExpress:
						path = @"%ProgramFiles(x86)%\IIS Express\PHP\v8.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds._PHP80:
						path = @"%ProgramFiles(x86)%\PHP\v8.0\php-cgi.exe";
						break;
					default:
						// Formatting the value as ProductIds prints the member name when the value
						// equals one, such as IIS, which has no path here. Any other combination
						// prints as a raw number.
						string message = string.Format("Given product ID '{0}' is not valid", (ProductIds) product); 
						Debug.Fail(message);
						throw new ArgumentException(message);
				}
			}
			else
			{
				// In the 32-bit OS branch a single %ProgramFiles% folder holds every product. No
				// Is64Bit ID appears here, so any 64-bit value reaches the default and throws.
				switch (product)
				{
					case (ProductIdFlags)ProductIds.XDebugForPHP73ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.3\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP73ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.3\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP73:
						path = @"%ProgramFiles%\PHP\v7.3\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP73:
						path = @"%ProgramFiles%\PHP\v7.3\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP55ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v5.5\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP55ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v5.5\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP55:
						path = @"%ProgramFiles%\PHP\v5.5\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP55:
						path = @"%ProgramFiles%\PHP\v5.5\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP72ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.2\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP72ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.2\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP72:
						path = @"%ProgramFiles%\PHP\v7.2\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP72:
						path = @"%ProgramFiles%\PHP\v7.2\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP56ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v5.6\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP56ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v5.6\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP56:
						path = @"%ProgramFiles%\PHP\v5.6\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP56:
						path = @"%ProgramFiles%\PHP\v5.6\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP70ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP70ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP70:
						path = @"%ProgramFiles%\PHP\v7.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP70:
						path = @"%ProgramFiles%\PHP\v7.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP74ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP74ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP74:
						path = @"%ProgramFiles%\PHP\v7.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP74:
						path = @"%ProgramFiles%\PHP\v7.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP71ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.1\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP71ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v7.1\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP71:
						path = @"%ProgramFiles%\PHP\v7.1\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP71:
						path = @"%ProgramFiles%\PHP\v7.1\php-cgi.exe";
						break;
					// The PHP 8.0 Xdebug IDs here are the 32-bit ones with IsCustom. They match
					// the x86 entries of the 64-bit branch but are rooted at %ProgramFiles%.
					case (ProductIdFlags)ProductIds.XDebugForPHP80ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v8.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP80:
						path = @"%ProgramFiles%\PHP\v8.0\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP54ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v5.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP54ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v5.4\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds.XDebugForPHP54:
						path = @"%ProgramFiles%\PHP\v5.4\ext\php_xdebug.dll";
						break;
					case (ProductIdFlags)ProductIds.PHP54:
						path = @"%ProgramFiles%\PHP\v5.4\php-cgi.exe";
						break;
					// The PHP 8.0 runtime entries for the 32-bit OS also require IsCustom in the
					// ID.
					case (ProductIdFlags)ProductIds._PHP80ForIISExpress:
						path = @"%ProgramFiles%\IIS Express\PHP\v8.0\php-cgi.exe";
						break;
					case (ProductIdFlags)ProductIds._PHP80:
						path = @"%ProgramFiles%\PHP\v8.0\php-cgi.exe";
						break;
					// This default also catches every Is64Bit ID, including PHP74x64, which the
					// 64-bit OS branch would have accepted.
					default:
						string message = string.Format("Given product ID '{0}' is not valid", (ProductIds)product);
						Debug.Fail(message);
						throw new ArgumentException(message);
				}
			}
			// Expansion happens once, after the switch, so each case only supplies a template. It
			// uses the current process environment, and a variable that is not defined stays in
			// the string as written. The result is not checked on disk, so it may name a file that
			// is not installed.
			return Environment.ExpandEnvironmentVariables(path);
		}
	}
}
