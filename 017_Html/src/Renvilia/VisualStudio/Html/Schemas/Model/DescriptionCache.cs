/*
 * Maps numeric description ids to description text and a URL, read from an XML file beside a
 * schema file with the extension changed to "loc". The constructor starts loading on a background
 * task, and lookups return EmptyDescription until that load has finished. A second constructor
 * takes a ready map and marks it loaded at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal sealed class DescriptionCache
	{
		public IDictionary<int, IHtmlItemDescription> DescriptionsMap = new Dictionary<int, IHtmlItemDescription>();

		/// <summary>
		/// Above zero once the map is complete. It is read and set through Interlocked, so the flag
		/// is visible across threads.
		/// </summary>
		private long _loaded;

		public DescriptionCache(string schemaFile)
		{
			string directoryName = Path.GetDirectoryName(schemaFile);
			string fileName = Path.GetFileName(schemaFile);
			fileName = Path.ChangeExtension(fileName, "loc");
			string path = Path.Combine(directoryName, fileName);
			// With no such file, no task starts and _loaded stays zero, so every lookup returns
			// EmptyDescription.
			if (File.Exists(path))
			{
				Task.Factory.StartNew(delegate
				{
					Load(path);
				});
			}
		}

		public DescriptionCache(IDictionary<int, IHtmlItemDescription> descriptionsMap)
		{
			DescriptionsMap = descriptionsMap;
			_loaded = 1L;
		}

		public IHtmlItemDescription GetDescriptionById(int id)
		{
			// Checking the flag first keeps readers out of the map while the background load is
			// still adding entries.
			if (Interlocked.Read(ref _loaded) > 0 && DescriptionsMap.TryGetValue(id, out IHtmlItemDescription value))
			{
				return value;
			}
			return ItemDescription.EmptyDescription;
		}

		private void Load(string descriptionFile)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(descriptionFile);
				// Each child of root with an integer id becomes one entry. Other children are
				// skipped, and a repeated id keeps the last entry.
				XmlNodeList xmlNodeList = xmlDocument.SelectNodes("root/*");
				foreach (XmlNode item in xmlNodeList)
				{
					XmlAttribute idAttribute = item.Attributes["id"];
					XmlAttribute urlAttribute = item.Attributes["url"];
					if (idAttribute != null)
					{
						string value = string.Empty;
						if (int.TryParse(idAttribute.Value, out int result))
						{
							string text = item.InnerText.Trim();
							StringBuilder stringBuilder = new StringBuilder();
							// Runs of space, tab, CR or LF collapse to one space. For "a \r\n b":
							// 'a' is kept, ' ' follows 'a' and becomes one space, "\r\n " are
							// skipped, then 'b' is kept, giving "a b". The seed 'X' is not
							// whitespace.
							char previous = 'X';
							for (int i = 0; i < text.Length; i++)
							{
								char current = text[i];
								if (current == '\r' || current == '\n' || current == '\t' || current == ' ')
								{
									if (!char.IsWhiteSpace(previous))
									{
										stringBuilder.Append(' ');
									}
								}
								else
								{
									stringBuilder.Append(current);
								}
								previous = current;
							}
							if (urlAttribute != null && urlAttribute.Value != null)
							{
								value = urlAttribute.Value;
							}
							DescriptionsMap[result] = new ItemDescription(stringBuilder.ToString(), value);
						}
					}
				}
				// Set only after every entry is stored. If loading throws, the exception is
				// swallowed and the flag stays zero.
				Interlocked.Increment(ref _loaded);
			}
			catch (Exception)
			{
			}
		}
	}
}
