/*
 * Runs a PHP controller script as a child process through the manager's CLI environment and
 * exchanges JSON with it over the process streams. Invoke serializes a request and writes it, then
 * reads reply frames made of a method name, a colon and one JSON value. "message" frames go to the
 * manager's output, and a "return" frame ends the call. The process starts lazily on the first
 * call or after it has exited, and AfterRestart lets the owner reload extensions before the
 * pending request is sent. Calls are serialized by locking the instance.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Renvilia.PHP.Nodes.Environments;

namespace Renvilia.PHP.Editor.Extension.PhpProxy
{
    public class ApiProxy : IDisposable
    {
        private IPhpProcess _php;
        private readonly ApiProxyManager _manager;

        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public event EventHandler AfterRestart;

        public static string ApiPhpPath => Path.Combine(Path.GetDirectoryName(typeof(ApiProxy).Assembly.Location), "PhpProxy\\api.php");

        public static string ApiControllerPhpPath => Path.Combine(Path.GetDirectoryName(typeof(ApiProxy).Assembly.Location), "PhpProxy\\api.controller.php");

        internal ApiProxy(ApiProxyManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// False before the first start, and after the process has exited or been invalidated.
        /// </summary>
        public bool IsAlive => _php != null && !_php.Exited;

        /// <summary>
        /// Only a live process is disposed. An exited one stays referenced until Restart or Dispose
        /// replaces it.
        /// </summary>
        public void Invalidate()
        {
            if (IsAlive)
            {
                _php.Dispose();
                _php = null;
            }
        }

        private void Restart()
        {
            Invalidate();

            // If RunScript yields null, IsAlive stays false, no event fires, and
            // InvokeInternalNoLock returns null.
            _php = _manager.CliEnv.RunScript(ApiControllerPhpPath);

            // Handlers run inside the caller's lock on this instance. Because Monitor locks are
            // reentrant, a handler may call Invoke on the same thread, and its requests are
            // written before the pending one.
            var cb = AfterRestart;
            if (cb != null)
            {
                if (IsAlive)
                {
                    cb(this, EventArgs.Empty);
                }
            }
        }

        public T Invoke<T>(object request)
        {
            string json = null;

            lock (this)
            {
                json = InvokeInternalNoLock(request);
            }

            // A null reply, from no process or an unknown frame, yields default(T), which is null
            // for arrays.
            if (json != null)
            {
                return _serializer.Deserialize<T>(json);
            }

            return default(T);
        }

        private string InvokeInternalNoLock(object request)
        {            
            if (!IsAlive) Restart();
            
            if (_php != null)
            {
                _php.InputStream.Write(_serializer.Serialize(request));

                // Example: 'message:"hi"' logs hi and keeps reading, 'return:[1]' returns "[1]",
                // and any other name ends the exchange with null.
                while (IsAlive)
                {
                    var m = ConsumeMethod(_php.OutputStream);
                    var js = ConsumeJson(_php.OutputStream);

                    if (m == "return")
                    {
                        return js;
                    }
                    else if (m == "message")
                    {
                        _manager.OutputMessage(_serializer.Deserialize<string>(js));
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads characters until brackets balance and no quoted literal is open, skipping the
        /// character after a backslash inside quotes, so '"a\"b"' is read whole. At end of stream
        /// it returns what was read so far.
        /// </summary>
        private static string ConsumeJson(StreamReader reader)
        {
            var output = new StringBuilder();

            int nesting = 0;      // array / object nesting
            bool escape = false;  // escaping \
            char litchar = '\0';  // literal char " or '

            do
            {
                var c = reader.Read();

                if (c == -1)
                {
                    break;
                }

                char ch = (char)c;

                if (litchar != '\0')
                {
                    if (escape) escape = false;
                    else if (ch == '\\') escape = true;
                    else if (ch == litchar) litchar = '\0';
                }
                else if (ch == '"' || ch == '\'')
                {
                    litchar = ch;
                }
                else if (ch == '{' || ch == '[')
                {
                    nesting++;
                }
                else if (ch == '}' || ch == ']')
                {
                    nesting--;
                }

                output.Append(ch);
            } while (nesting != 0 || litchar != '\0');
            return output.ToString();
        }

        /// <summary>
        /// Reads through the next ':' and returns the text before it. At end of stream it returns
        /// what was read, possibly empty, which the caller treats as an unknown method.
        /// </summary>
        private static string ConsumeMethod(StreamReader reader)
        {
            StringBuilder output = new StringBuilder(8);
            char ch;
            do
            {
                var c = reader.Read();
                if (c == -1)
                {
                    break;
                }

                ch = (char)c;
                if (ch != ':') output.Append(ch);
            } while (ch != ':');

            return output.ToString();
        }

        /// <summary>
        /// Any exception from ending the process is swallowed, so Dispose does not throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Invalidate();
                _php = null;
            }
            catch
            {

            }
        }
    }
}
