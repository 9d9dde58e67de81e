using System;
using System.Net.Sockets;

namespace PHP.Debugger.Protocols
{
	///
	/// Takes over a debugger connection of the PHP process with the given id, after its init
	/// packet has been read from the socket.
	///
	public interface IDebugConnector
	{
		/// The IDE key that connections for this connector carry.
		string GetIdeKey();

		/// Returns false when the connection is not taken.
		bool Connected(int pid, string fileUri, Version phpVersion, Socket socket);
	}
}
