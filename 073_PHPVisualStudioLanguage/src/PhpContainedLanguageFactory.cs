/*
 * Hands out one PhpContainedLanguage per project item. GetLanguage keys a dictionary by ModuleId,
 * the pair of hierarchy and item id, and builds a language only when the key is missing. ModuleId
 * overrides equality and hashing so that separate key objects for the same pair match.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.VisualStudio.Language
{
	public class PhpContainedLanguageFactory : IVsContainedLanguageFactory
	{
		private Dictionary<ModuleId, PhpContainedLanguage> languages;
		private PhpIntellisenseProvider intellisenseProject;

		internal PhpContainedLanguageFactory(PhpIntellisenseProvider intellisenseProject)
		{
			languages = new Dictionary<ModuleId, PhpContainedLanguage>();
			this.intellisenseProject = intellisenseProject;
		}

		#region IVsContainedLanguageFactory Members

		public int GetLanguage(IVsHierarchy pHierarchy, uint itemid, IVsTextBufferCoordinator pBufferCoordinator, out IVsContainedLanguage ppLanguage)
		{
			ModuleId moduleId = new ModuleId(pHierarchy, itemid);
			PhpContainedLanguage language;
			// When an entry already exists, the cached language is returned and the buffer
			// coordinator passed in this call is not given to it.
			if (!languages.TryGetValue(moduleId, out language))
			{
                language = new PhpContainedLanguage(pBufferCoordinator, intellisenseProject, itemid, pHierarchy);
                languages.Add(moduleId, language);
            }

			ppLanguage = language;
			return VSConstants.S_OK;
		}

		#endregion
	}

	sealed class ModuleId
	{
		private readonly IVsHierarchy ownerHierarchy;
		private readonly uint itemId;

		public ModuleId(IVsHierarchy owner, uint id)
		{
			this.ownerHierarchy = owner;
			this.itemId = id;
		}

		public IVsHierarchy Hierarchy
		{
			get { return this.ownerHierarchy; }
		}

		public uint ItemID
		{
			get { return this.itemId; }
		}

		/// <summary>
		/// The hash is the hierarchy's hash XOR the item id, with a null hierarchy counted as 0;
		/// for example, a hash of 0x10 and item 3 give 0x13.
		/// </summary>
		public override int GetHashCode()
		{
			int result = 0;
			if (ownerHierarchy != null)
				result = ownerHierarchy.GetHashCode();
			result = result ^ unchecked((int)itemId);
			return result;
		}

		/// <summary>
		/// Two ids are equal when their hierarchies are equal by Equals and their item ids match;
		/// null or any other type gives false.
		/// </summary>
		public override bool Equals(object obj)
		{
			ModuleId rhs = obj as ModuleId;
			if (rhs == null)
				return false;
			if (!ownerHierarchy.Equals(rhs.ownerHierarchy))
				return false;
			return (this.itemId == rhs.itemId);
		}
	}
}
