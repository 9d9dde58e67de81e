/*
 * Reads a compiled schema from a binary stream or file, supplying the primitive reads that the
 * shared SchemaItemReader uses to rebuild the schema graph. The path becomes the schema's location
 * even when a stream is given, so included schemas resolve relative to it.
 */
using System.IO;
using Renvilia.VisualStudio.Html.Schemas.Model;

namespace Renvilia.VisualStudio.Html.Schemas.Persistence
{
	internal class SchemaItemBinaryReader :	 SchemaItemReader
	{
        private BinaryReader Reader { get; set; }

		private SchemaItemBinaryReader(string path)
			: base(path)
		{ }

		internal static SchemaItem Read(string path, Stream s)
		{
			var reader = new SchemaItemBinaryReader(path);

            if (s != null)
                return reader.ReadStream(s);
            else
                return reader.ReadFile(path);
		}

        internal static SchemaItem Read(string path)
        {
            return Read(path, null);
        }

		private SchemaItem ReadFile(string path)
		{
			var item = (SchemaItem)null;

			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                item = ReadStream(fs);
            }

			return item;
		}

        private SchemaItem ReadStream(Stream inputStream)
        {
            var item = (SchemaItem)null;

            using (Reader = new BinaryReader(inputStream))
            {
                item = Read();
            }

            return item;
        }

		/// <summary>
		/// A 16-bit value is read first, and short.MaxValue marks that a full 32-bit value follows:
		/// 100 takes two bytes, while 40000 is stored as 32767 followed by four bytes.
		/// </summary>
		protected override int ReadInt()
		{
			int value = Reader.ReadInt16();

			if(value == short.MaxValue)
				value = Reader.ReadInt32();

			return value;
		}

		protected override string ReadString()
		{
			return Reader.ReadString();
		}

		protected override bool ReadBool()
		{
			return Reader.ReadBoolean();
		}

		protected override byte ReadByte()
		{
			return Reader.ReadByte();
		}
	}
}
