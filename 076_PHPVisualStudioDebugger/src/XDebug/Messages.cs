/*
 * Reads Xdebug packets from a socket and turns them into typed message objects. ReadMessage first
 * reads an ASCII decimal length ending at a NUL byte. It then reads that many bytes plus one,
 * decodes them as UTF-8 and passes the text to BaseMessage.Create. Create parses the XML, retrying
 * once after sanitizing, and picks the subclass from the root element name. Subclasses expose the
 * root element's attributes through GetDocumentElementAttributeValue, which yields an empty string
 * for a missing attribute; some properties then convert that string and can throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Debugger.XDebug
{
    internal abstract class BaseMessage
    {
        public XmlDocument Doc { get; }

        /// <summary>
        /// Returns string.Empty, never null, when the root element lacks the attribute. Doc must
        /// have a root element.
        /// </summary>
        protected string GetDocumentElementAttributeValue(string attributeName)
        {
            string value = string.Empty;
            var transaction_id = (XmlAttribute)Doc.DocumentElement.Attributes.GetNamedItem(attributeName);
            if (transaction_id != null)
                value = transaction_id.Value;

            return value;
        }
        internal string TransactionID => GetDocumentElementAttributeValue("transaction_id");

        protected BaseMessage(XmlDocument doc)
        {
            Doc = doc;
        }

        internal static BaseMessage Create(string message)
        {
            // The first parse uses the raw text. On XmlException the text goes through
            // Utils.SanitizeXmlString and is parsed once more. A second failure becomes an
            // XDebugException that includes the message text.
            XmlDocument doc = new XmlDocument();
            bool shouldBeSanitized = false;
            try
            {
                doc.LoadXml(message);
            }
            catch (XmlException)
            {
                shouldBeSanitized = true;
            }

            if (shouldBeSanitized)
            {
                message = Utils.SanitizeXmlString(message);
                try
                {
                    doc.LoadXml(message);
                }
                catch (XmlException ex)
                {
                    throw new XDebugException("Message sent by Xdebug isn't in valid format.\nException: " + ex.Message
                        + "\nMessage: " + message);
                }
            }

            // The root name is lower-cased before matching, so "Response" and "response" both give
            // ResponseMessage. Any other name throws.
            string name = doc.DocumentElement.Name.ToLowerInvariant();
            switch (name)
            {
                case "init":
                    return new InitMessage(doc);
                case "response":
                    return new ResponseMessage(doc);
                case "stream":
                    return new StreamMessage(doc);
                case "notify":
                    return new NotifyMessage(doc);
                default:
                    throw new XDebugException("Unknown message type: '" + name + "'.");
            }
        }
    }

    internal sealed class InitMessage : BaseMessage
    {
        internal string FileUri
        {
            get
            {
                // The encoding is estimated from the raw fileuri attribute and then used to decode
                // that same attribute.
                Encoding encoding = Utils.EstimateEncodingSettings(GetDocumentElementAttributeValue("fileuri"));
                return Utils.DecodeUri(GetDocumentElementAttributeValue("fileuri"), encoding);
            }
        }

        /// <summary>
        /// new Version throws if the attribute is missing or is not a version string.
        /// </summary>
        internal Version ProtocolVersion => new Version(GetDocumentElementAttributeValue("protocol_version"));

        internal string IdeKey => GetDocumentElementAttributeValue("idekey");

        /// <summary>
        /// Convert.ToInt32 throws FormatException when the appid attribute is missing (an empty
        /// string) or not numeric.
        /// </summary>
        internal int AppId => Convert.ToInt32(GetDocumentElementAttributeValue("appid"));

        internal string Session => GetDocumentElementAttributeValue("session");

        internal string Thread => GetDocumentElementAttributeValue("thread");

        internal string Parent => GetDocumentElementAttributeValue("parent");

        internal string Language => GetDocumentElementAttributeValue("language");

        internal Version PHPVersion
        {
            get
            {
                try
                {
                    // Takes the first major.minor.release triple found. Example: "7.4.3-dev" gives
                    // 7.4.3. With no triple, match.Value is empty, new Version throws, and the
                    // catch falls through to 0.0.0.
                    Match match = Regex.Match(GetDocumentElementAttributeValue("xdebug:language_version"), "(?<major>[0-9]+)\\.(?<minor>[0-9]+)\\.(?<release>[0-9]+)");
                    if (match != null)
                    {
                        return new Version(match.Value);
                    }
                }
                catch {
                }
                return new Version(0, 0, 0);
            }
        }

        internal InitMessage(XmlDocument doc) : base(doc)
        { }
    }

    internal class StreamMessage : BaseMessage
    {
        internal StreamMessage(XmlDocument doc) : base(doc)
        {
        }
    }

    internal class ResponseMessage : BaseMessage
    {
        internal CommandType Command
        {
            get
            {
                var command = GetDocumentElementAttributeValue("command");
                // Parsing ignores case. An unrecognized name is reported through
                // TrackHelpers.TrackException and maps to CommandType.Unknown instead of throwing.
                if (Enum.TryParse(command, true, out CommandType cmdType))
                {
                    return cmdType;
                }
                TrackHelpers.TrackException(new ArgumentException($"'{command}' is not recognized command type.", "value"), new Dictionary<string, string> { { "value", command } });
                return CommandType.Unknown;
            }
        }
        internal bool Success
        {
            get
            {
                string val = GetDocumentElementAttributeValue("success");
                // Only "1" or "true" in any case counts as success; a missing attribute gives
                // false.
                return val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
            }
        }
        internal string Status => GetDocumentElementAttributeValue("status");
        internal ContextId Context
        {
            get
            {
                try
                {
                    // Parsing is case-sensitive here. Any failure, including a missing attribute,
                    // gives ContextId.None.
                    if (Enum.TryParse(GetDocumentElementAttributeValue("context"), out ContextId ctx))
                    {
                        return ctx;
                    }
                }
                catch {
                    //Fail silently, incosistencies observed
                }
                return ContextId.None;
            }
        }
        internal string this[string key] => GetDocumentElementAttributeValue(key);

        internal XmlElement Element => Doc.DocumentElement;
        internal XmlNodeList ChildNodes => Doc.DocumentElement.ChildNodes;

        internal ResponseMessage(XmlDocument doc) : base(doc)
        { }

        /// <summary>
        /// True only when the first child carries an exception attribute. With no children, or a
        /// first child without attributes such as a text node, it is false.
        /// </summary>
        internal bool IsException => ChildNodes.Count > 0 && ChildNodes[0].Attributes?["exception"] != null;
    }

    internal class NotifyMessage : BaseMessage
    {
        public NotifyMessage(XmlDocument doc) : base(doc)
        {
        }

        internal string Name => GetDocumentElementAttributeValue("name");

        internal XmlNodeList ChildNodes => Doc.DocumentElement.ChildNodes;
    }

    /// <summary>
    /// Helper extensions class to read xdebug protocol messages.
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// Reads the message length prefix, which is in form of: "?&lt;length of message&gt;\x0"
        /// until it finds a null character or receives a non numeric character.
        /// </summary>
        /// <param name="socket">The socket to read the data from.</param>
        /// <returns>Length of the message.</returns>
        private static int ReadMessageLength(this Socket socket)
        {
            // Reads the length one byte at a time up to the first non-digit. Example: "123\0"
            // gives 123 and the method returns 124, counting the NUL that ends the body.
            var buffer = new byte[1];
            int result = 0;
            SocketError errorCode;
            byte digit;
            for (;;)
            {
                // A zero-byte receive means the peer closed. The SocketError from the receive is
                // attached to the exception.
                if (socket.Receive(buffer, 0, 1, SocketFlags.None, out errorCode) == 0)
                    throw new XDebugException("EOF", errorCode);

                digit = buffer[0];

                if (digit < '0' || digit > '9')
                    break;

                // Checks before multiplying: result must be at most (int.MaxValue - 1 - d) / 10.
                // That keeps result * 10 + d at or below int.MaxValue - 1, so the final + 1 cannot
                // overflow.
                if (result > (int.MaxValue - 1 - (digit - '0')) / 10)
                    throw new XDebugException("The expected message length is too large.");

                result = (result * 10) + (digit - '0');
            }

            // Any stop byte other than NUL is an error; up to 255 more bytes are read to put in
            // the message. A bare "\0" returns 1, which ReadMessage rejects as too small.
            if (digit != 0)
            {
                string rest = ReadRest(socket, digit);
                throw new XDebugException(string.Format("Unexpected data '{0}' is not a number." + Environment.NewLine
                            + "Original data:\n{1}'", Convert.ToChar(digit), EscapeZeroChar(rest)));
            }

            return result + 1; // +1 add the null terminator
        }

        private static string ReadRest(Socket socket, byte b)
        {
            // Makes a single receive of up to 255 bytes after the given byte, and ignores any
            // receive error. Unfilled bytes stay zero and are decoded as NUL characters.
            byte[] buffer = new byte[256];
            buffer[0] = b;
            try
            {
                socket.Receive(buffer, 1, buffer.Length - 1, SocketFlags.None);
            }
            catch { }

            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        private static string EscapeZeroChar(string str)
        {
            // Puts a backslash in front of every '0' character.
            var builder = new StringBuilder(str.Length + 1); // Capacity = str.Length + '\\'

            for (int i = 0; i < str.Length; i++)
            {
                char chr = str[i];
                if (chr == '0')
                    builder.Append('\\');

                builder.Append(chr);
            }

            return builder.ToString();
        }

        internal static BaseMessage ReadMessage(this Socket socket)
        {
            // The length already includes the trailing NUL, so anything at or below 1 means an
            // empty body.
            int length = ReadMessageLength(socket);
            if (length <= 1)
            {
                throw new XDebugException("The expected message length is too small.");
            }

            // Reads in chunks of at most 8192 bytes until exactly length bytes have arrived.
            // Example: 20000 takes at least three receives, 8192, 8192 and 3616, and more if a
            // receive returns fewer bytes.
            int chunkSize = Math.Min(length, 8192);
            byte[] buffer = new byte[chunkSize];
            int bytesRead = 0;
            int result = 0;

            using (var received = new MemoryStream(chunkSize))
            {
                do
                {
                    result = socket.Receive(buffer, 0, Math.Min(buffer.Length, length - bytesRead), SocketFlags.None);
                    if (result == 0)
                        throw new XDebugException("EOF");
                    received.Write(buffer, 0, result);
                    bytesRead += result;
                } while (bytesRead != length);

                // GetBuffer avoids a copy; received.Length limits decoding to the bytes actually
                // written.
                return BaseMessage.Create(Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length));
            }
        }
    }
}
