using System;

namespace PHP.VisualStudio.Language.Immutable
{
	public static class Constants
	{
		public const string PhpLanguageServiceName = "Phalanger";

		// Content type name of projected PHP content.
		public const string PHPProjectionContentType = "PHPProjection";

		/// <summary>
		/// The projection GUID differs from this one only in its final digits; keep both distinct
		/// when editing either.
		/// </summary>
		public const string PhpLanguageServiceGuidString = "16b0638d-251a-4705-98d2-5251112c4139";
		public const string PHPProjectionLanguageServiceGuidString = "16b0638d-251a-4705-98d2-5251112c4140";
		/// <summary>
		/// The Guid field and its string twin must hold the same value; attributes need the const
		/// string, code needs the Guid.
		/// </summary>
		public static readonly Guid EditorFactoryGuid = new Guid("3D2461EC-8045-4AA9-ABFB-812292AE795D");
		public const string EditorFactoryGuidString = "3D2461EC-8045-4AA9-ABFB-812292AE795D";
		/// <summary>
		/// Differs from EditorFactoryGuid only in its last character, so the two factories stay
		/// separate registrations.
		/// </summary>
		public static readonly Guid EditorCodePageFactoryGuid = new Guid("3D2461EC-8045-4AA9-ABFB-812292AE795C");
		public const string EditorCodePageFactoryGuidString = "3D2461EC-8045-4AA9-ABFB-812292AE795C";
		public const string LicensingServiceGuidString = "50857A32-3CB2-47F9-B205-7B3CFFF46693";
		public const string PhpProjectFactoryGuidString = "A0786B88-2ADB-4C21-ABE8-AA2D79766269";
		public const string PWAProjectFactoryGuidString = "73520F3B-57D4-4D7D-8280-D81F0A3C992B";
		public const string PhpToolsPkgGuidString = "9DD0D70B-6760-4C96-B1DC-03AAF937D95A";

		public const string PhpProjectPkgGuidString = "7119ccdc-017c-36f8-a4a4-ca24a8251684";

		public const string PhalangerProjectPkgGuidString = "712C84E3-B447-4283-ABF3-D00B161E63FE";
		public const string PhalangerProjectFactoryGuidString = "7FB7D0AD-ABC6-4BF8-BB4D-B2C68B00F984";
		public const string PhpLibraryServiceGuidString = "8925166e-a743-a9e2-9224-dde206545104";
		public const string PhpFeedbackServiceGuidString = "357FAC70-F2D6-4DAA-8781-F0EA91085F55";
		public const string PhpProjectEventsHandlerGuidString = "357BAB70-F2D1-4DAA-8781-F0EA91085F11";
		public const string PharFileServiceGuidString = "357BAB70-F2D1-4DAA-8781-F0EA91085A22";
		public const string LanguageClientManagerGuidString = "357BAB70-F2D2-4DAA-8781-F0EA91085A32";
	}

	/// <summary>
	/// The interface GUID is tied to this constant, so changing the constant changes the identity
	/// the service is looked up by.
	/// </summary>
	[System.Runtime.InteropServices.Guid(Constants.PhpFeedbackServiceGuidString)]
	public interface IFeedbackService
	{
		void ShowFeedbackDialog();
		void ShowCrashDialog(Exception ex);
		void TrackEvent(string name);
		/// <summary>
		/// When error is false the entry is logged as non-error; source names the reporting
		/// component.
		/// </summary>
		void LogEntry(bool error, string source, string description);
		void LogException(string source, Exception ex);
	}

	/// <summary>
	/// Implementations must keep OnChanged raised on the UI thread, as subscribers rely on it.
	/// </summary>
	[System.Runtime.InteropServices.Guid(Constants.LicensingServiceGuidString)]
	public interface ILicensingService
	{
		/// <summary>
		/// Raised when license status has changed.
		/// Note, this event is raised on the UI thread.
		/// </summary>
		event EventHandler OnChanged;

		/// <summary>
		/// Pops up a dialog to request a license for the specified product
		/// on the UI thread.
		/// </summary>
		/// <param name="productGuid">Product GUID of the dialog.</param>
		/// <param name="featureTag">What feature triggered the trial dialog.</param>
		void PopupProductDialog(System.Guid productGuid, string featureTag);

		/// <summary>
		/// Pops up a dialog to request a license for the specified product which
		/// indicates the specified locked feature triggered its display.
		/// </summary>
		/// <param name="featureName">Name in differing languages of the locked feature.</param>
		void PopupNotificationForLockedFeature(string featureName);

		/// <summary>
		/// Gets whether the package license is accepted.
		/// </summary>
		/// <param name="productGuid">Product guid</param>
		bool Contains(System.Guid productGuid);

		/// <summary>
		/// Adds the license information for a package. This is used to track
		/// what packages are using the integrated license service.
		/// </summary>
		/// <param name="package">Reference to the license instance.</param>
		/// <param name="packagesIncludedInLicense">Which packages are included into the license.</param>
		/// <param name="packageUrl">Relative URL to the package.</param>
		void AddLicenseInformation(object package, string[] packagesIncludedInLicense, string packageUrl);

        /// <summary>
        /// Requests extended trial if possible.
        /// </summary>
        /// <param name="productGuid">Product.</param>
        /// <param name="messageText">Optional. Localized message explaining why extended trial was requested.</param>
        bool RequestActivation(System.Guid productGuid, string messageText = null);

        /// <summary>
        /// Gets product URL to purchase the license.
        /// </summary>
        /// <param name="productGuid">Product.</param>
        string GetPurchaseUrl(System.Guid productGuid);

        /// <summary>
        /// Tags are key-value pairs attached to feedback; keys follow IDictionary uniqueness.
        /// </summary>
        void AddFeedbackTags(System.Collections.Generic.IDictionary<string, string> tags);
	}

	/// <summary>
	/// Identity of the service comes from PharFileServiceGuidString, which must stay unique among
	/// the service GUIDs above.
	/// </summary>
	[System.Runtime.InteropServices.Guid(Constants.PharFileServiceGuidString)]
	public interface IPharFileService
	{
		/// <summary>
		/// Takes an entry inside a PHP archive and returns a temporary file path for it.
		/// </summary>
		string TryExtractPharFileToTemp( string pharfileentry );
		/// <summary>
		/// Maps a temporary path back to its archive entry; returns false when the path is not one
		/// it produced.
		/// </summary>
		bool TryTempPathToFullPharPath( string temppath, out string fullpharpath );
	}
}
