/*
 * Abstract contracts the broker relies on. BaseMessage takes logs, unload notices and a site's
 * extension list. BaseWorker is one client connection, which the broker closes when a request
 * can't be handled.
 */
using System.Collections;

namespace zenneLio
{
	public abstract class BaseMessage
	{
		public abstract void WriteSysLog(string msg);

		public abstract void AppHostUnloaded(string siteName, zenneLioHostBroker clsObject);

		public abstract void RegAspxExts(string siteName, ArrayList exts);
	}

	public abstract class BaseWorker
	{
		public abstract int Read(byte[] buffer, int position, int size);

		public abstract void Write(byte[] buffer, int position, int size);

		public abstract void Write(byte[] buf_A, int offse_A, int size_A, byte[] buf_B, int offse_B, int size_B);

		public abstract void Close();

		public abstract void Close(bool isKeepAlive);

		public abstract void Flush();

		public abstract bool IsConnected();

		/// <summary>
		/// Zero unless a subclass overrides it.
		/// </summary>
		public virtual int GetRemainingReuses()
		{
			return 0;
		}

		public abstract void WriteSysLog(string log);
	}
}
