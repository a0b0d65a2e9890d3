/*
 * Wraps libc socket, file and poll calls for a Unix host and builds helpers on them for
 * connecting, tuning options, sending file data and buffers, receiving, peeking and waiting. The
 * static constructor fills the platform-dependent option and flag values (Linux defaults, BSD
 * values elsewhere, then overrides from an os.def file beside the assembly), picks the sendfile
 * variant and probes the unix socket address layout. The helpers read these shared statics. The
 * descriptor-based send helpers return a byte count, 0 for a transient errno and -1 for other
 * failures. They advance caller-owned position and count variables by ref, so the caller repeats
 * the call until the counts reach zero. The ...Handle variants route the same work through
 * AspHost.SocketIo instead of raw descriptors.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace App.IoPolling
{
	/// <summary>
	/// Static-only holder of native entry points and constants; every platform-dependent value
	/// below is settled once in the static constructor, so it is fixed before any helper runs.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	internal sealed class UnixSocketApis
	{
		// values of domain parameter
		public const ushort AddressFamilyUnix = 1;
		/// <summary>
		/// Same value as AddressFamilyUnix.
		/// </summary>
		public const ushort AddressFamilyLocal = 1;
		public const ushort AddressFamilyInet = 2;
		public const ushort AddressFamilyInet6 = 23;

		/// <summary>
		/// Values passed to the how argument of Shutdown are the Shutdown... constants: 0 for read,
		/// 1 for write and 2 for both.
		/// </summary>
		public const int PollOut = 4;
		public const int ShutdownBoth = 2;
		public const int PollHangup = 11;
		public const int ShutdownRead = 0;
		public const int ShutdownWrite = 1;

		// values of socket types
		public static readonly ushort SockStream;
		/// <summary>
		/// These readonly values hold the Linux numbers unless the static constructor swaps in BSD
		/// numbers or os.def entries.
		/// </summary>
		public static readonly ushort SockDgram;

		public const ushort IpProtocolIp = 0;
		/// <summary>
		/// Used as the level argument for TCP-level options such as TcpNoDelay, TcpCork and
		/// TcpDeferAccept.
		/// </summary>
		public const ushort IpProtocolTcp = 6;
		public const ushort IpProtocolUdp = 17;

		public static readonly int TcpNoDelay;
		public static readonly int TcpCork;
		public static readonly int MsgOob;
		public static readonly int MsgPeek;
		public static readonly int MsgWaitAll;
		public static readonly ushort NonBlockFlag;
		public static readonly int SendBufferOption;
		public static readonly int ReceiveBufferOption;
		public static readonly int ReuseAddrOption;
		public static readonly int SendTimeoutOption;
		public static readonly int ReceiveTimeoutOption;
		public static readonly int LingerSocketOption;
		public static readonly int SocketErrorOption;
		/// <summary>
		/// Every SOL_SOCKET-level option helper passes this value together with one of the
		/// ...Option values above, so the two must come from the same platform table.
		/// </summary>
		public static readonly ushort SocketLevel;			// SOL_SOCKET value for setsockopt and getsockopt
		public static readonly int NoSignalFlag;
		/// <summary>
		/// 0 when a Linux-style unix address (family as a 16-bit value, 108 path bytes) binds, 1
		/// otherwise; it drives UnixAddressSize and EncodeUnixPath.
		/// </summary>
		public static readonly int AddressLayout;

		/// <summary>
		/// Chosen in the static constructor: SendFileLinux by default, SendFileBsd on non-Linux
		/// hosts.
		/// </summary>
		private static readonly SendFileHandler sendFile;

		/*	--------	--------	--------	--------	--------	-------- */

		public static Action<string> LogSink;

		/// <summary>
		/// Private and absent from the os.def keys, so this TCP option number cannot be overridden
		/// at run time.
		/// </summary>
		private const int TcpDeferAccept = 9;

		/*	--------	--------	--------	--------	--------	-------- */

		[DllImportAttribute("libc", EntryPoint = "socket", SetLastError = true)]
		public static extern int Socket(int domain, int type, int protocol);

		/// <summary>
		/// SetLastError is true on every import here, so errno survives for
		/// Marshal.GetLastWin32Error and Mono's Stdlib.GetLastError after a failing call.
		/// </summary>
		[DllImportAttribute("libc", EntryPoint = "connect", SetLastError = true)]
		public static extern int Connect(int fd, [MarshalAs(UnmanagedType.LPArray)] byte[] address, uint addressLength);

		[DllImportAttribute("libc", EntryPoint = "bind", SetLastError = true)]
		public static extern int Bind(int fd, [MarshalAs(UnmanagedType.LPArray)] byte[] address, uint addressLength);

		[DllImportAttribute("libc", EntryPoint = "listen", SetLastError = true)]
		public static extern int Listen(int fd, int backlog);

		/// <summary>
		/// Two overloads bind the same accept entry point: an untyped address buffer, or an
		/// InetSockAddr filled in place.
		/// </summary>
		[DllImportAttribute("libc", EntryPoint = "accept", SetLastError = true)]
		public static unsafe extern int Accept(int fd, void* address, int* addressLength);

		[DllImportAttribute("libc", EntryPoint = "accept", SetLastError = true)]
		public static unsafe extern int Accept(int fd, InetSockAddr* address, int* addressLength);


		[DllImportAttribute("libc", EntryPoint = "getsockopt", SetLastError = true)]
		public static unsafe extern int GetSockOpt(int fd, int level, int option, void* value, int* valueLength);

		[DllImportAttribute("libc", EntryPoint = "setsockopt", SetLastError = true)]
		public static unsafe extern int SetSockOpt(int fd, int level, int option, void* value, int valueLength);


		[DllImportAttribute("libc", EntryPoint = "recvmsg", SetLastError = true)]
		public static unsafe extern int RecvMsg(int fd, MessageHeader* message, int flags);

		[DllImportAttribute("libc", EntryPoint = "sendmsg", SetLastError = true)]
		public static unsafe extern int SendMsg(int fd, MessageHeader* message, int flags);

		[DllImportAttribute("libc", EntryPoint = "writev", SetLastError = true)]
		public static unsafe extern int WriteV(int fd, void* vectors, int vectorCount);


		/// <summary>
		/// The ref length is in/out: the caller passes the buffer size and gets back the actual
		/// address length.
		/// </summary>
		[DllImportAttribute("libc", EntryPoint = "getpeername", SetLastError = true)]
		public static extern int GetPeerName(int fd, IntPtr address, ref int addressLength);

		[DllImportAttribute("libc", EntryPoint = "getsockname", SetLastError = true)]
		public static extern int GetSockName(int fd, IntPtr address, ref int addressLength);


		/// <summary>
		/// The length is IntPtr to match the native size_t argument width on both 32-bit and 64-bit
		/// processes.
		/// </summary>
		[DllImportAttribute("libc", EntryPoint = "recv", SetLastError = true)]
		public static unsafe extern int Recv(int fd, [Out] byte* buffer, IntPtr length, int flags);


		[DllImportAttribute("libc", EntryPoint = "send", SetLastError = true)]
		public static unsafe extern int Send(int fd, byte* buffer, IntPtr length, int flags);

		/// <summary>
		/// Linux sendfile(out, in, offset, count): the kernel reads from inFd at *offset and
		/// advances offset by the bytes sent, so the ref value is updated natively.
		/// </summary>
		[DllImportAttribute("libc", EntryPoint = "sendfile", SetLastError = true)]
		private static extern int NativeSendFile(int outFd, int inFd, ref long offset, IntPtr count);

		/// <summary>
		/// BSD-style sendfile takes the file first, the socket second, and the offset by value; the
		/// bytes sent come back through the sent pointer.
		/// </summary>
		[DllImportAttribute("libc", EntryPoint = "sendfile", SetLastError = true)]
		private static unsafe extern int NativeSendFileBsd(int fileFd, int socket, long offset, IntPtr count, void* headers, long* sent, int flags);


		[DllImportAttribute("libc", EntryPoint = "sendto", SetLastError = true)]
		public static unsafe extern int SendTo(int fd, byte* buffer, int length, int flags, byte* address, int addressLength);

		[DllImportAttribute("libc", EntryPoint = "recvfrom", SetLastError = true)]
		public static unsafe extern int RecvFrom(int fd, [Out] byte* buffer, int length, int flags, [Out] byte* address, ref int addressLength);


		[DllImportAttribute("libc", EntryPoint = "shutdown", SetLastError = true)]
		public static extern int Shutdown(int fd, int how);

		[DllImportAttribute("libc", EntryPoint = "close", SetLastError = true)]
		public static extern int Close(int fd);

		[DllImportAttribute("libc", EntryPoint = "ioctl", SetLastError = true)]
		public static unsafe extern int Ioctl(int fd, int request, void* argument);

		[DllImportAttribute("libc", EntryPoint = "open", SetLastError = true)]
		public static extern int Open(string path, int flags, int mode);

		/// <summary>
		/// Returns IntPtr to carry the native signed size result: -1 on error, otherwise the byte
		/// count.
		/// </summary>
		[DllImportAttribute("libc", EntryPoint = "read", SetLastError = true)]
		public static unsafe extern IntPtr Read(int fd, void* buffer, IntPtr count);

		[DllImportAttribute("libc", EntryPoint = "write", SetLastError = true)]
		public static unsafe extern IntPtr Write(int fd, void* buffer, IntPtr count);


		/// <summary>
		/// On success the array, which must hold two ints, receives both connected descriptors.
		/// </summary>
		[DllImportAttribute("libc", EntryPoint = "socketpair", SetLastError = true)]
		public static extern int SocketPair(int domain, int type, int protocol, [MarshalAs(UnmanagedType.LPArray)] int[] fds);

		[DllImportAttribute("libc", EntryPoint = "poll", SetLastError = true)]
		public static unsafe extern int Poll(Mono.Unix.Native.Pollfd* fds, int count, int timeout);

		/*	--------	--------	--------	--------	--------	-------- */


		static UnixSocketApis()
		{
			// Linux values first; the block below replaces several of them on other platforms.
			SockStream = 1;
			SockDgram = 2;
			TcpNoDelay = 1;
			TcpCork = 3;
			MsgOob = 1;
			MsgPeek = 2;
			MsgWaitAll = 256;
			NonBlockFlag = 2048;
			SendBufferOption = 7;
			ReceiveBufferOption = 8;
			ReuseAddrOption = 2;
			SendTimeoutOption = 21;
			ReceiveTimeoutOption = 20;
			LingerSocketOption = 13;
			SocketErrorOption = 4;
			SocketLevel = 1;
			NoSignalFlag = 16384;

			// Linux sendfile is the default; the non-Linux branch swaps in SendFileBsd.
			sendFile = SendFileLinux;
			LogSink = null;

			// Must run after SockDgram is assigned above, because the probe creates a datagram
			// socket; it also runs before os.def is read, so an os.def SOCK_DGRAM entry does not
			// affect detection.
			AddressLayout = DetectAddressLayout();
			// Non-Linux platforms use BSD flag and option values and SOL_SOCKET 0xFFFF, and send
			// files through the BSD-style sendfile.
			if (!AspHost.Platform.IsLinux())
			{
				NoSignalFlag = 131072;
				NonBlockFlag = 4;

				SocketLevel = 0xFFFF;
				SendBufferOption = 4097;
				ReceiveBufferOption = 4098;
				ReuseAddrOption = 4;
				SendTimeoutOption = 4101;
				ReceiveTimeoutOption = 4102;
				LingerSocketOption = 128;
				SocketErrorOption = 4103;

				sendFile = SendFileBsd;
			}

			// The file name is appended to the directory string with no separator added; when the
			// file is absent the built-in values stand.
			string s = AspHost.Platform.AssemblyDirectory() + "os.def";
			if (!System.IO.File.Exists(s))
				return;

			using (System.IO.FileStream fs = System.IO.File.Open(s, System.IO.FileMode.Open, System.IO.FileAccess.Read))
			using (System.IO.StreamReader sr = new System.IO.StreamReader(fs))
			{
				for (string l = sr.ReadLine(); l != null; l = sr.ReadLine())
				{
					if (string.IsNullOrEmpty(l))
						continue;

					// Each line is "KEY: value". For example "SO_SNDBUF: 7" splits into
					// "SO_SNDBUF" and " 7". A line with a second colon yields three parts and is
					// skipped.
					string[] parts = l.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length != 2)
						continue;

					string k = parts[0].Trim();
					string v = parts[1].Trim();
					if (string.IsNullOrEmpty(k) || string.IsNullOrEmpty(v))
						continue;

					// Parsing uses the untrimmed parts[1]; integer TryParse accepts surrounding
					// whitespace by default. Non-numeric or out-of-range values, such as 70000 for
					// a ushort key, fail to parse and leave the current value.
					int i4value = 0;
					ushort u16value = 0;

					// Unknown keys fall through and are ignored; when a key appears twice, the
					// later line wins.
					switch (k)
					{
						case "SOCK_STREAM": if (!ushort.TryParse(parts[1], out u16value)) continue; SockStream = u16value; continue;
						case "SOCK_DGRAM": if (!ushort.TryParse(parts[1], out u16value)) continue; SockDgram = u16value; continue;
						case "SO_SNDBUF": if (!int.TryParse(parts[1], out i4value)) continue; SendBufferOption = i4value; continue;
						case "SO_RCVBUF": if (!int.TryParse(parts[1], out i4value)) continue; ReceiveBufferOption = i4value; continue;
						case "SO_SNDTIMEO": if (!int.TryParse(parts[1], out i4value)) continue; SendTimeoutOption = i4value; continue;
						case "SO_RCVTIMEO": if (!int.TryParse(parts[1], out i4value)) continue; ReceiveTimeoutOption = i4value; continue;
						case "SO_LINGER": if (!int.TryParse(parts[1], out i4value)) continue; LingerSocketOption = i4value; continue;
						case "SO_REUSEADDR": if (!int.TryParse(parts[1], out i4value)) continue; ReuseAddrOption = i4value; continue;
						case "SO_ERROR": if (!int.TryParse(parts[1], out i4value)) continue; SocketErrorOption = i4value; continue;
						case "TCP_NODELAY": if (!int.TryParse(parts[1], out i4value)) continue; TcpNoDelay = i4value; continue;
						case "TCP_CORK": if (!int.TryParse(parts[1], out i4value)) continue; TcpCork = i4value; continue;
						case "MSG_OOB": if (!int.TryParse(parts[1], out i4value)) continue; MsgOob = i4value; continue;
						case "MSG_PEEK": if (!int.TryParse(parts[1], out i4value)) continue; MsgPeek = i4value; continue;
						case "MSG_WAITALL": if (!int.TryParse(parts[1], out i4value)) continue; MsgWaitAll = i4value; continue;
						case "SOL_SOCKET": if (!ushort.TryParse(parts[1], out u16value)) continue; SocketLevel = u16value; continue;
						case "O_NONBLOCK": if (!ushort.TryParse(parts[1], out u16value)) continue; NonBlockFlag = u16value; continue;
					}
				}
			}
		}

		/*	--------	--------	--------	--------	--------	-------- */

		// 0 when a Linux-style unix socket address binds, otherwise 1.
		private static unsafe int DetectAddressLayout()
		{
			// A random name under /tmp keeps the bind from colliding with an existing file.
			string tmpPath = "/tmp/";
			Guid id = Guid.NewGuid();
			string tmpFilePath = tmpPath + id.ToString("N");
			byte[] PathBytes = System.Text.Encoding.ASCII.GetBytes(tmpFilePath);

			int sockLinuxStream = Socket(AddressFamilyUnix, SockDgram, 0);
			// 110 bytes is a 2-byte family field plus 108 path bytes; the bytes after the copied
			// path stay zero, so the path is terminated.
			byte[] LinuxByteArr = new byte[110];

			// Writes the family as a native 16-bit value, which on a little-endian host puts bytes
			// 1,0 at offsets 0 and 1, matching layout 0 in EncodeUnixPath.
			fixed (byte* numPtr = &LinuxByteArr[0])
			{
				*((short*)numPtr) = (short)AddressFamilyUnix;
			}

			System.Buffer.BlockCopy(PathBytes, 0, LinuxByteArr, 2, PathBytes.Length);
			// If Socket failed and returned -1, this bind fails too, so detection falls back to
			// layout 1.
			int bind = Bind(sockLinuxStream, LinuxByteArr, 110);

			// Close socket.
			Close(sockLinuxStream);

			// Delete tmpPath file.
			try { System.IO.File.Delete(tmpFilePath); } catch { }

			// Any bind failure, including a socket that could not be created, selects the
			// alternate layout.
			if (bind != 0)
				return 1;

			return 0;
		}

		/// <summary>
		/// Swaps unconditionally, with no host-endianness check.
		/// </summary>
		public static uint ToNetworkOrder32(uint value)
		{
			return SwapBytes32(value);
		}

		public static uint SwapBytes32(uint value)
		{
			// Reverses the four bytes. For example 0x11223344 gives 0x11 + 0x2200 + 0x330000 +
			// 0x44000000 = 0x44332211.
			return (value >> 24) + ((value >> 8) & 0xff00) + ((value & 0xff00) << 8) + ((value & 0xff) << 24);
		}

		public static ushort ToNetworkOrder16(ushort value)
		{
			return SwapBytes16(value);
		}

		public static ushort SwapBytes16(ushort value)
		{
			// For example port 8080 (0x1F90) becomes 0x901F, its big-endian byte order read as a
			// native value.
			return (ushort)((value >> 8) + ((value & 0xff) << 8));
		}

		/// <summary>
		/// Reports through count how many bytes are queued for reading; the return value is the raw
		/// ioctl result, 0 on success.
		/// </summary>
		public static unsafe int GetPendingBytes(int fd, ref int count)
		{
			int status = 0;
			// FIONREAD is 0x541B on Linux and 0x4004667F on BSD.
			int rtnValue = Ioctl(fd, AspHost.Platform.IsLinux() ? 0x541B : 0x4004667F, &status);
			count = status;
			return rtnValue;
		}

		/// <summary>
		/// Reads a sockaddr_in-shaped buffer: port at bytes 2-3 and IPv4 address at bytes 4-7.
		/// rawAddress keeps the bytes as stored; address and port are byte-swapped. The endpoint
		/// must hold at least 8 bytes, and the method always returns true.
		/// </summary>
		public static unsafe bool ParseInetEndpoint(byte[] endpoint, ref uint rawAddress, ref uint address, ref ushort port)
		{
			fixed (byte* numPtr = endpoint)
			{
				port = *((ushort*)(numPtr + 2));
				port = SwapBytes16(port);
				rawAddress = *((uint*)(numPtr + 4));
				address = ToNetworkOrder32(rawAddress);
				return true;
			}
		}

		public static int InetAddressSize
		{
			get { return 16; }
		}

		/// <summary>
		/// 110 for layout 0 and 106 for layout 1; each size is the 2-byte header plus the path
		/// area.
		/// </summary>
		public static int UnixAddressSize
		{
			get
			{
				if (AddressLayout != 0)
					return 106;
				return 110;
			}
		}

		public static byte[] EncodeUnixPath(string path)
		{
			// With layout 0, maxLength is 108. The path must be strictly shorter so at least one
			// zero byte terminates it.
			int maxLength = UnixAddressSize - 2;
			byte[] pathBytes = System.Text.Encoding.ASCII.GetBytes(path);
			if (pathBytes.Length >= maxLength)
				throw new Exception("socket path too long.");

			// The result is exactly UnixAddressSize bytes. For example "/tmp/a.sock" (11 bytes)
			// fills offsets 2-12 and the rest stays zero.
			byte[] rtnValue = new byte[2 + maxLength];
			// Layout 0 stores the family as a little-endian 16-bit value. Layout 1 leaves byte 0
			// zero and puts the family in byte 1, the one-byte length/one-byte family form.
			if (AddressLayout == 0)
			{
				rtnValue[0] = 1;
				rtnValue[1] = 0;
			}
			else
			{
				rtnValue[0] = 0;
				rtnValue[1] = 1;
			}

			System.Buffer.BlockCopy(pathBytes, 0, rtnValue, 2, pathBytes.Length);
			rtnValue[rtnValue.Length - 1] = 0;
			return rtnValue;
		}

		/// <summary>
		/// Returns a bound unix datagram socket that the caller owns and must close; on a bind
		/// failure the socket is closed before the exception is thrown.
		/// </summary>
		public static int BindUnixSocket(string path)
		{
			byte[] addr = EncodeUnixPath(path);
			int s = Socket(AddressFamilyUnix, SockDgram, 0);
			// Descriptors below 3, including the -1 failure value, are treated as failure.
			if (s < 3)
				throw new System.Net.Sockets.SocketException();

			if (Bind(s, addr, (uint)addr.Length) != 0)
			{
				Close(s);
				throw new Exception("Error: UnixSocketApis: Bind failure. Path: " + path);
			}

			return s;
		}

		/// <summary>
		/// Builds a 16-byte sockaddr_in: family at 0, big-endian port at 2, the first four address
		/// bytes at 4, zeros after. Returns null when the host is not a literal IP address; no name
		/// lookup is done.
		/// </summary>
		public static unsafe byte[] EncodeInetEndpoint(string host, ushort port)
		{
			byte[] rtnValue = new byte[16];
			Array.Clear(rtnValue, 0, rtnValue.Length);

			fixed (byte* numPtr = rtnValue)
			{
				System.Net.IPAddress parsed;
				if (!System.Net.IPAddress.TryParse(host, out parsed))
					return null;

				byte[] address = parsed.GetAddressBytes();
				fixed (byte* numPtr2 = address)
				{
					*((short*)numPtr) = (short)AddressFamilyInet;
					*((ushort*)(numPtr + 2)) = ToNetworkOrder16(port);
					*((int*)(numPtr + 4)) = *((int*)numPtr2);
				}
			}

			return rtnValue;
		}


		/// <summary>
		/// Returns a connected non-blocking TCP descriptor, or -1 after closing the socket on any
		/// failure. The wait is spent in poll for writability, with at most three poll rounds.
		/// </summary>
		public static unsafe int ConnectInetWithTimeout(string host, int port, int timeoutMs)
		{
			byte[] addr = EncodeInetEndpoint(host, (ushort)port);
			if (addr == null)
				return -1;

			int rtnValue = 0;
			Mono.Unix.Native.Errno errorCode = 0;

			int s = Socket(AddressFamilyInet, SockStream, 0);
			if (s < 3)
				return -1;

			// Set O_NONBLOCK
			if (SetNonBlocking(s, false) < 0)
			{
				Close(s);
				return -1;
			}

			// Retries connect immediately while it is interrupted or reports EAGAIN; any other
			// errno ends the loop with errorCode holding it.
			while ((rtnValue = Connect(s, addr, (uint)addr.Length)) == -1)
			{
				errorCode = Mono.Unix.Native.Stdlib.GetLastError();
				if (errorCode != Mono.Unix.Native.Errno.EINTR && errorCode != Mono.Unix.Native.Errno.EAGAIN)
					break;
			}

			// EISCONN means an earlier retry already completed the connection.
			if (rtnValue == 0 || errorCode == Mono.Unix.Native.Errno.EISCONN)
				return s;

			// A non-blocking connect normally ends here with EINPROGRESS; completion is detected
			// as writability.
			if (errorCode == Mono.Unix.Native.Errno.EINPROGRESS || errorCode == Mono.Unix.Native.Errno.EALREADY)
			{
				Mono.Unix.Native.Pollfd[] pfds = new Mono.Unix.Native.Pollfd[1];
				pfds[0].fd = s;
				pfds[0].events = Mono.Unix.Native.PollEvents.POLLOUT;

				int isw = 0;
				while (true)
				{
					isw++;
					long msVal = AspHost.Platform.NowMs();

					rtnValue = Mono.Unix.Native.Syscall.poll(pfds, timeoutMs);
					// Zero ready descriptors means the full timeout elapsed without the connection
					// completing.
					if (rtnValue == 0)
					{
						Close(s);
						return -1;
					}

					if (rtnValue > 0)
					{
						if ((pfds[0].revents & Mono.Unix.Native.PollEvents.POLLOUT) == Mono.Unix.Native.PollEvents.POLLOUT)
						{
							int srvErrCode = 0;
							int size = 4;
							// Writability alone does not mean success; SO_ERROR holds the outcome
							// of the asynchronous connect, with 0 meaning connected.
							GetSockOpt(s, SocketLevel, SocketErrorOption, &srvErrCode, &size);
							if (srvErrCode != 0)
							{
								Close(s);
								return -1;
							}
							return s;
						}

						// Ready without POLLOUT means only an error or hangup was reported.
						Close(s);
						return -1;
					}

					// Only a failing poll reaches here. Time spent is deducted; for example, 1000
					// ms with 400 ms used leaves 600. The loop gives up at 10 ms or less, or after
					// the third round.
					timeoutMs -= (int)(AspHost.Platform.NowMs() - msVal);
					if (timeoutMs <= 10 || isw >= 3)
						break;

					errorCode = Mono.Unix.Native.Stdlib.GetLastError();
					if (errorCode != Mono.Unix.Native.Errno.EINTR && errorCode != Mono.Unix.Native.Errno.EAGAIN)
						break;

					System.Threading.Thread.Sleep(1);

					// Poll will update revents, MUST be set again
					pfds[0].fd = s;
					pfds[0].events = Mono.Unix.Native.PollEvents.POLLOUT;
					pfds[0].revents = 0;
				}

				Close(s);
				return -1;
			}

			Close(s);
			return -1;
		}

		/// <summary>
		/// first and second are written only on success; on failure the caller's values are left as
		/// they were.
		/// </summary>
		public static bool CreateSocketPair(ref int first, ref int second)
		{
			int[] fds = new int[2];
			if (SocketPair(AddressFamilyUnix, SockStream, 0, fds) != 0)
			{
				return false;
			}
			first = fds[0];
			second = fds[1];
			return true;
		}

		/// <summary>
		/// The int is passed by address with its 4-byte size; the return value is the raw
		/// setsockopt result.
		/// </summary>
		public static unsafe int SetSendBuffer(int fd, int size)
		{
			int length = Marshal.SizeOf(size);
			return SetSockOpt(fd, SocketLevel, SendBufferOption, &size, length);
		}

		public static unsafe int GetSendBuffer(int fd, ref int size)
		{
			int newVal = 0;
			int length = Marshal.SizeOf(newVal);
			int rtnValue = GetSockOpt(fd, SocketLevel, SendBufferOption, &newVal, &length);
			size = newVal;
			return rtnValue;
		}

		public static unsafe int SetReceiveBuffer(int fd, int size)
		{
			int length = Marshal.SizeOf(size);
			return SetSockOpt(fd, SocketLevel, ReceiveBufferOption, &size, length);
		}

		public static unsafe int GetReceiveBuffer(int fd, ref int size)
		{
			int newVal = 0;
			int length = Marshal.SizeOf(newVal);
			int rtnValue = GetSockOpt(fd, SocketLevel, ReceiveBufferOption, &newVal, &length);
			size = newVal;
			return rtnValue;
		}


		/// <summary>
		/// Splits milliseconds into a timeval. For example 2500 gives sec 2 and usec 500000; 750
		/// gives sec 0 and usec 750000.
		/// </summary>
		public static unsafe int SetSendTimeout(int fd, long timeoutMs)
		{
			Mono.Unix.Native.Timeval t = new Mono.Unix.Native.Timeval();
			long ms = timeoutMs;
			long sec = 0;
			long usec = 0;

			if (ms >= 1000)
			{
				sec = ms / 1000;
				ms = ms - (sec * 1000);
			}

			usec = ms * 1000; // one thousand

			t.tv_sec = sec;
			t.tv_usec = usec;

			return SetSockOpt(fd, SocketLevel, SendTimeoutOption, &t, Marshal.SizeOf(t));
		}

		public static unsafe int GetSendTimeout(int fd, ref long timeoutMs)
		{
			Mono.Unix.Native.Timeval t = new Mono.Unix.Native.Timeval();
			t.tv_sec = 0;
			t.tv_usec = 0;
			int size = Marshal.SizeOf(t);
			int rtnValue = GetSockOpt(fd, SocketLevel, SendTimeoutOption, &t, &size);

			// The reverse of the set conversion: 2 s and 500000 us read back as 2500;
			// sub-millisecond parts are truncated.
			timeoutMs = (t.tv_usec / 1000) + (t.tv_sec * 1000);

			return rtnValue;
		}

		/// <summary>
		/// Same conversion as SetSendTimeout, applied to the receive timeout option.
		/// </summary>
		public static unsafe int SetReceiveTimeout(int fd, long timeoutMs)
		{
			Mono.Unix.Native.Timeval t = new Mono.Unix.Native.Timeval();
			long ms = timeoutMs;
			long sec = 0;
			long usec = 0;

			if (ms >= 1000)
			{
				sec = ms / 1000;
				ms = ms - (sec * 1000);
			}

			usec = ms * 1000; // one thousand

			t.tv_sec = sec;
			t.tv_usec = usec;

			return SetSockOpt(fd, SocketLevel, ReceiveTimeoutOption, &t, Marshal.SizeOf(t));
		}

		public static unsafe int GetReceiveTimeout(int fd, ref long timeoutMs)
		{
			Mono.Unix.Native.Timeval t = new Mono.Unix.Native.Timeval();
			t.tv_sec = 0;
			t.tv_usec = 0;

			int size = Marshal.SizeOf(t);
			int rtnValue = GetSockOpt(fd, SocketLevel, ReceiveTimeoutOption, &t, &size);

			timeoutMs = (t.tv_usec / 1000) + (t.tv_sec * 1000);

			return rtnValue;
		}

		public static unsafe int SetReuseAddr(int fd, bool enable)
		{
			int num = 0;
			if (enable)
				num = 1;

			// The option takes a 4-byte int flag, 1 or 0.
			return SetSockOpt(fd, SocketLevel, ReuseAddrOption, &num, 4);
		}

		public static unsafe int GetReuseAddr(int fd, ref bool enabled)
		{
			int num = 0;
			int size = 4;

			int rtnValue = GetSockOpt(fd, SocketLevel, ReuseAddrOption, &num, &size);
			enabled = (num != 0 ? true : false);
			return rtnValue;
		}

		public static unsafe int SetNoDelay(int fd, bool enable)
		{
			int num = 0;
			if (enable)
				num = 1;

			// Set at the TCP protocol level, not at SocketLevel.
			return SetSockOpt(fd, IpProtocolTcp, TcpNoDelay, &num, 4);
		}

		public static unsafe int GetNoDelay(int fd, ref bool enabled)
		{
			int num = 0;
			int size = Marshal.SizeOf(num); // 4
			int rtnValue = GetSockOpt(fd, IpProtocolTcp, TcpNoDelay, &num, &size);
			enabled = (num == 0 ? false : true);
			return rtnValue;
		}

		public static unsafe int SetLinger(int fd, bool enable, int seconds)
		{
			// Matches struct linger: two ints, on/off and the linger time in seconds.
			LingerOption lingerValue = new LingerOption { OnOff = (enable ? 1 : 0), Seconds = seconds };
			return SetSockOpt(fd, SocketLevel, LingerSocketOption, &lingerValue, Marshal.SizeOf(lingerValue));
		}

		/// <summary>
		/// Linux only; elsewhere it returns -1 without a system call, which SendWithFile ignores.
		/// </summary>
		public static unsafe int SetTcpCork(int fd, bool enable)
		{
			if (!AspHost.Platform.IsLinux())
				return -1;
			int num = 0;
			if (enable)
				num = 1;

			return SetSockOpt(fd, IpProtocolTcp, TcpCork, &num, IntPtr.Size);
		}

		public static unsafe int GetTcpCork(int fd, ref bool enabled)
		{
			if (!AspHost.Platform.IsLinux())
				return -1;
			int num = 0;
			int size = IntPtr.Size;
			int num2 = GetSockOpt(fd, IpProtocolTcp, TcpCork, &num, &size);
			enabled = num != 0;
			return num2;
		}

		// blocking=false sets O_NONBLOCK, blocking=true clears it.
		public static int SetNonBlocking(int fd, bool blocking)
		{
			// Reads the current status flags first so that only the NonBlockFlag bit changes; the
			// result is the raw fcntl return.
			int flags = Mono.Unix.Native.Syscall.fcntl(fd, Mono.Unix.Native.FcntlCommand.F_GETFL, 0L);
			if (!blocking)
				return Mono.Unix.Native.Syscall.fcntl(fd, Mono.Unix.Native.FcntlCommand.F_SETFL, (long)(flags | NonBlockFlag));
			return Mono.Unix.Native.Syscall.fcntl(fd, Mono.Unix.Native.FcntlCommand.F_SETFL, (long)(flags & (~NonBlockFlag)));
		}

		public static int GetNonBlocking(int fd, ref bool blocking)
		{
			int flags = Mono.Unix.Native.Syscall.fcntl(fd, Mono.Unix.Native.FcntlCommand.F_GETFL, 0L);
			// blocking comes out true when the flag bit is clear; the return value is the raw
			// flags word, or -1 when fcntl fails.
			blocking = ((flags & NonBlockFlag) != NonBlockFlag);
			return flags;
		}


		/// <summary>
		/// Returns bytes sent, 0 for a transient condition, or -1. On a 32-bit process, offsets
		/// beyond int.MaxValue - 1 are copied through user space instead of the native sendfile.
		/// </summary>
		public static int SendFileChunk(int socket, int fileFd, ref long offset, long count)
		{
			if (IntPtr.Size < 8 && offset > int.MaxValue - 1)
			{
				return CopyFileChunk(socket, fileFd, ref offset, count);
			}
			return sendFile(socket, fileFd, ref offset, count);
		}

		/*	--------	----------	--------	----------	--------	----------	 */

		public static int SendWithFile(int socket, byte[] header, ref int headerPos, ref int headerCount, int fileFd, ref long offset, ref long remaining)
		{
			// With no header pending, this is a plain file chunk; remaining is left unchanged in
			// this branch, and only the path below subtracts file bytes from it.
			if (header == null || headerCount < 1)
				return SendFileChunk(socket, fileFd, ref offset, remaining);

			// Corking holds partial frames so that the header and the first file bytes can leave
			// together.
			SetTcpCork(socket, true);
			int byteCount = SendBytes(socket, header, headerPos, headerCount);
			if (byteCount > 0)
			{
				headerPos = headerPos + byteCount;
				headerCount = headerCount - byteCount;
			}

			// A failed, would-block or partial header send uncorks and returns the header result;
			// the caller retries with the advanced headerPos and headerCount.
			if (byteCount < 1 || (headerCount > 0))
			{
				SetTcpCork(socket, false);
				return byteCount;
			}


			int rtnValue = byteCount;
			int count;
			// The copy fallback sends through plain send, so the socket is uncorked first. On the
			// sendfile path, uncorking after the call releases header and file data together.
			if (IntPtr.Size < 8 && offset > int.MaxValue - 1)
			{
				SetTcpCork(socket, false);
				count = SendFileChunk(socket, fileFd, ref offset, remaining);
			}
			else
			{
				count = SendFileChunk(socket, fileFd, ref offset, remaining);
				SetTcpCork(socket, false);
			}

			// The header counters were already advanced, so a -1 here does not cause the header to
			// be resent.
			if (count < 0)
				return -1;

			remaining = remaining - count;
			// Counts header plus file bytes. For example a 200-byte header and a 4096-byte chunk
			// return 4296, and remaining drops by 4096 only.
			return (rtnValue + count);
		}

		private static unsafe int CopyFileChunk(int socket, int fileFd, ref long offset, long count)
		{
			// Copies at most 32 KiB per call; for example a count of 100000 uses a 32768-byte
			// buffer.
			byte[] buffer = new byte[count > 32768L ? 32768L : count];
			fixed (byte* ptr = buffer)
			{
				// An offset of 0 skips the seek and reads from the descriptor's current position.
				if (offset > 0L)
				{
					Mono.Unix.Native.Syscall.lseek(fileFd, offset, Mono.Unix.Native.SeekFlags.SEEK_SET);
				}
				long num = Mono.Unix.Native.Syscall.read(fileFd, ptr, (ulong)(buffer.Length));
				// End of file or a read error both give -1.
				if (num < 1L)
				{
					return -1;
				}
				num = SendPointerNoSignal(socket, ptr, 0, (int)(num));
				if (num < 0L)
				{
					return -1;
				}
				// A transient send returns 0, so offset stays where it was and the next call
				// rereads the same bytes.
				offset += num;
				return (int)(num);
			}
		}

		/// <summary>
		/// Does one step per call: while header bytes remain, it sends only header bytes and
		/// returns; file data goes only once headerCount reaches 0. No corking is applied on this
		/// path.
		/// </summary>
		public static int SendWithFileHandle(IntPtr handle, byte[] header, ref int headerPos, ref int headerCount, int fileFd, ref long offset, ref long remaining)
		{
			if (headerCount > 0)
			{
				int num = SendBytesHandle(handle, header, headerPos, headerCount);
				if (num > 0)
				{
					headerPos += num;
					headerCount -= num;
				}
				return num;
			}
			int num2 = SendFileChunkFromHandle(handle, fileFd, ref offset, remaining);
			if (num2 < 0)
			{
				return -1;
			}
			remaining = remaining - num2;
			return num2;
		}

		public static unsafe int SendFileChunkFromHandle(IntPtr handle, int fileFd, ref long offset, long count)
		{
			// Reads at most 16 KiB per call. A count of 0 reads nothing, which returns -1.
			byte[] buffer = new byte[Math.Min(16384L, count)];
			fixed (byte* ptr = buffer)
			{
				if (offset > 0L)
				{
					Mono.Unix.Native.Syscall.lseek(fileFd, offset, Mono.Unix.Native.SeekFlags.SEEK_SET);
				}
				long num = Mono.Unix.Native.Syscall.read(fileFd, ptr, (ulong)(buffer.Length));
				if (num < 1L)
				{
					return -1;
				}
				num = SendPointerHandle(handle, ptr, 0, (int)(num));
				if (num < 0L)
				{
					return -1;
				}
				offset += num;
				return (int)(num);
			}
		}

		private static int SendFileLinux(int socket, int fileFd, ref long offset, long count)
		{
			// On 32-bit processes the count is clamped so it fits the IntPtr size argument.
			if (IntPtr.Size < 8 && count > int.MaxValue - 1)
			{
				count = int.MaxValue - 1;
			}

			int num = NativeSendFile(socket, fileFd, ref offset, (IntPtr)count);
			if (num >= 0)
			{
				return num;
			}
			// EAGAIN, EINTR or an unset errno mean "try again" and become 0 bytes.
			Mono.Unix.Native.Errno num2 = Mono.Unix.Native.Stdlib.GetLastError();
			switch (num2)
			{
				case 0:
				case Mono.Unix.Native.Errno.EAGAIN:
				case Mono.Unix.Native.Errno.EINTR:
					return 0;
			}
			return -1;
		}

		private static unsafe int SendFileBsd(int socket, int fileFd, ref long offset, long count)
		{
			long sent = 0;
			// On 32-bit processes the count is clamped to a fixed limit that fits the IntPtr size
			// argument.
			if (IntPtr.Size < 8 && count > 2147482623L)
			{
				count = 2147482623L;
			}

			// A call that returns -1 but reports bytes sent counts as a partial success; the
			// offset is advanced here because this sendfile form does not update it.
			if (NativeSendFileBsd(fileFd, socket, offset, (IntPtr)count, null, &sent, 0) >= 0 || sent > 0L)
			{
				offset = offset + sent;
				return (int)sent;
			}

			Mono.Unix.Native.Errno num2 = Mono.Unix.Native.Stdlib.GetLastError();
			switch (num2)
			{
				case 0:
				case Mono.Unix.Native.Errno.EAGAIN:
				case Mono.Unix.Native.Errno.EINTR:
					return 0;
			}
			return -1;
		}

		/// <summary>
		/// Sends from only one buffer per call: first until it drains, then second. Returns 0 when
		/// both are empty.
		/// </summary>
		public static int SendTwoBuffersHandle(IntPtr handle, byte[] first, ref int firstPos, ref int firstCount, byte[] second, ref int secondPos, ref int secondCount)
		{
			if (firstCount > 0)
			{
				int byteCount = SendBytesHandle(handle, first, firstPos, firstCount);
				if (byteCount > 0)
				{
					firstPos = firstPos + byteCount;
					firstCount = firstCount - byteCount;
				}
				return byteCount;
			}

			if (secondCount > 0)
			{
				int num2 = SendBytesHandle(handle, second, secondPos, secondCount);
				if (num2 > 0)
				{
					secondPos = secondPos + num2;
					secondCount = secondCount - num2;
				}
				return num2;
			}
			return 0;
		}

		/// <summary>
		/// Pinning a null array yields a null pointer, which WriteVectors treats as an empty
		/// buffer.
		/// </summary>
		public static unsafe int SendTwoBuffers(int fd, byte[] first, ref int firstPos, ref int firstCount, byte[] second, ref int secondPos, ref int secondCount)
		{
			fixed (byte* ptr = first)
			fixed (byte* ptr2 = second)
			{
				return WriteVectors(fd, ptr, ref firstPos, ref firstCount, ptr2, ref secondPos, ref secondCount);
			}
		}

		public static unsafe int WriteVectors(int fd, byte* first, ref int firstPos, ref int firstCount, byte* second, ref int secondPos, ref int secondCount)
		{
			// n counts the non-empty buffers. An empty or null buffer has its count forced to 0 so
			// the accounting below skips it.
			int n = 2;
			if (second == null || secondCount < 1)
			{
				secondCount = 0;
				n--;
			}

			if (first == null || firstCount < 1)
			{
				firstCount = 0;
				n--;
			}

			// Returns -1 with nothing to send, without a system call.
			if (n < 1)
				return -1;

			IoVector[] buffer = new IoVector[n];

			int index = 0;
			if (firstCount > 0)
			{
				buffer[index].Base = first + firstPos;
				buffer[index].Length = (UIntPtr)((ulong)firstCount);
				++index;
			}

			if (secondCount > 0)
			{
				buffer[index].Base = second + secondPos;
				buffer[index].Length = (UIntPtr)((ulong)secondCount);
			}

			int byteCount = 0;
			fixed (IoVector* ptr = buffer)
			{
				byteCount = WriteV(fd, ptr, n);
			}

			// Zero bytes written returns 0 with no positions moved.
			if (byteCount == 0)
				return 0;

			if (byteCount > 0)
			{
				// Credits written bytes to the first buffer, then the second. With counts 100 and
				// 50 and 120 bytes written, i=100 and j=20, leaving the second buffer with 30.
				// With 60 bytes written, j is -40, so i=60 and j=0.
				int i = firstCount;
				int j = byteCount - i;
				if (j < 0)
				{
					i = byteCount;
					j = 0;
				}
				firstPos = firstPos + i;
				firstCount = firstCount - i;
				secondPos = secondPos + j;
				secondCount = secondCount - j;
				return byteCount;
			}


			// A negative writev result lands here; the same transient errno set used by the send
			// helpers maps to 0.
			Mono.Unix.Native.Errno errorCode = Mono.Unix.Native.Stdlib.GetLastError();
			switch (errorCode)
			{
				case 0:
				case Mono.Unix.Native.Errno.EAGAIN: // EWOULDBLOCK: Resource temporarily unavailable
				case Mono.Unix.Native.Errno.ENOENT:
				case Mono.Unix.Native.Errno.EINTR:
					return 0;
			}

			return -1;
		}

		/*	--------	----------	--------	----------	--------	----------	 */

		public static unsafe int SendBytes(int fd, byte[] buffer, int offset, int count)
		{
			fixed (byte* numPtr = buffer)
			{
				// The offset is applied to the pointer here, so SendPointerNoSignal receives an
				// offset of 0.
				return SendPointerNoSignal(fd, numPtr + offset, 0, count);
			}
		}

		public static unsafe int SendPointerNoSignal(int fd, byte* buffer, int offset, int count)
		{
			byte* ptr = buffer + offset;
			// NoSignalFlag is the platform's MSG_NOSIGNAL value, so a closed peer gives an error
			// result instead of a signal.
			int rtnValue = Send(fd, ptr, (IntPtr)count, NoSignalFlag);
			if (rtnValue >= 0)
			{
				return rtnValue;
			}

			// A transient errno returns 0, indistinguishable from zero bytes sent; callers treat
			// both as "retry later".
			Mono.Unix.Native.Errno errorCode = Mono.Unix.Native.Stdlib.GetLastError();
			switch (errorCode)
			{
				case 0:
				case Mono.Unix.Native.Errno.ENOENT:
				case Mono.Unix.Native.Errno.EAGAIN:
				case Mono.Unix.Native.Errno.EINTR:
					return 0;
			}

			return -1;
		}

		public static unsafe int SendBytesHandle(IntPtr handle, byte[] buffer, int offset, int count)
		{
			// An empty count returns 0 here, unlike SendPointerHandle, which returns -1 for the
			// same input.
			if (count < 1)
				return 0;

			fixed (byte* numPtr = buffer)
			{
				return SendPointerHandle(handle, numPtr, offset, count);
			}
		}

		public static unsafe int SendPointerHandle(IntPtr handle, byte* buffer, int offset, int count)
		{
			if (handle == IntPtr.Zero || buffer == null || count < 1)
				return -1;

			// The offset is passed through rather than applied to the pointer.
			return AspHost.SocketIo.WriteExactly(handle, buffer, offset, count);
		}

		public static unsafe int ReceiveBytes(int fd, byte[] buffer, int offset, int count, ref int errorCodeR)
		{
			fixed (byte* numPtr = buffer)
			{
				return ReceivePointer(fd, numPtr, offset, count, ref errorCodeR);
			}
		}

		public static unsafe int ReceivePointer(int fd, byte* buffer, int offset, int count, ref int errorCodeR)
		{
			// Blocks with retries until data arrives. Returns the byte count, or -1 on peer close,
			// on a hard error (errno into errorCodeR) or after retries run out.
			buffer = buffer + offset;

			int si = 0;
			int tmp;
			while (true)
			{
				tmp = Recv(fd, buffer, (IntPtr)count, NoSignalFlag);
				if (tmp > 0)
					return tmp;

				// An orderly shutdown by the peer reads as 0 bytes and is reported as -1, with
				// errorCodeR untouched.
				if (tmp == 0)
					return -1;

				// si counts transient retries. The 32nd failing receive stops here after 31
				// one-millisecond sleeps, again leaving errorCodeR untouched.
				if (si > 30)
					return -1;

				Mono.Unix.Native.Errno errCode = Mono.Unix.Native.Stdlib.GetLastError();
				switch (errCode)
				{
					case 0:
					case Mono.Unix.Native.Errno.ENOENT:
					case Mono.Unix.Native.Errno.EAGAIN:
					case Mono.Unix.Native.Errno.EINTR:
						System.Threading.Thread.Sleep(1);
						++si;
						continue;
				}

				errorCodeR = (int)errCode;
				return -1;
			}
		}

		/// <summary>
		/// Zero handle or empty count gives -1; there is no retry loop, unlike ReceivePointer.
		/// </summary>
		public static unsafe int ReceivePointerHandle(IntPtr handle, byte* buffer, int offset, int count)
		{
			if (handle == IntPtr.Zero)
				return -1;

			if (count < 1)
				return -1;

			return AspHost.SocketIo.ReadExactly(handle, buffer, offset, count);
		}

		public static unsafe int ReceiveBytesHandle(IntPtr handle, byte[] buffer, int offset, int count)
		{
			fixed (byte* numPtr = buffer)
			{
				return ReceivePointerHandle(handle, numPtr, offset, count);
			}
		}

		/*	----	----	----	----	----	----	----	----	*/

		public static unsafe int PeekBytes(int fd, byte* buffer, int count)
		{
			int attempts = 0;
			int rtnValue;
			while (true)
			{
				attempts++;
				// MsgPeek leaves the data queued, so a later receive returns the same bytes.
				rtnValue = Recv(fd, buffer, (IntPtr)count, MsgPeek | NoSignalFlag);
				if (rtnValue >= 0)
					return rtnValue;

				// At most 8 attempts are made, each yielding the thread between tries.
				int errno = Marshal.GetLastWin32Error();
				if ((errno != (int)Mono.Unix.Native.Errno.EINTR && errno != (int)Mono.Unix.Native.Errno.EAGAIN) || attempts >= 8)
					break;

				System.Threading.Thread.Sleep(0);
			}

			// On failure the last negative result is returned as is.
			return rtnValue;
		}

		public static unsafe int PeekBytesAt(int fd, byte[] buffer, int offset, int count)
		{
			// Descriptor 0 is rejected as "no socket".
			if (fd == 0)
				return -1;

			fixed (byte* numPtr = buffer)
			{
				byte* ptr = numPtr + offset;
				return PeekBytes(fd, ptr, count);
			}
		}

		/// <summary>
		/// Same retry scheme as PeekBytes, using the errno left by the peek call.
		/// </summary>
		public static unsafe int PeekBytesHandle(IntPtr handle, byte* buffer, int count)
		{
			int attempts = 0;
			int rtnValue;
			while (true)
			{
				attempts++;
				rtnValue = AspHost.SocketIo.SslPeek(handle, buffer, count);
				if (rtnValue >= 0)
					return rtnValue;

				int errno = Marshal.GetLastWin32Error();
				if ((errno != (int)Mono.Unix.Native.Errno.EINTR && errno != (int)Mono.Unix.Native.Errno.EAGAIN) || attempts >= 8)
					break;

				System.Threading.Thread.Sleep(0);
			}

			return rtnValue;
		}

		public static unsafe int PeekBytesHandleAt(IntPtr handle, byte[] buffer, int offset, int count)
		{
			if (handle == IntPtr.Zero)
				return -1;

			fixed (byte* numPtr = buffer)
			{
				byte* ptr = numPtr + offset;
				return PeekBytesHandle(handle, ptr, count);
			}
		}

		/// <summary>
		/// Returns 1 when readable, 0 on timeout, -1 on hangup or error without data. The timeout
		/// is clamped to 20-65535 ms.
		/// </summary>
		public static int WaitReadable(int fd, int timeoutMs)
		{
			if (timeoutMs < 20)
				timeoutMs = 20;
			if (timeoutMs > 65535)
				timeoutMs = 65535;

			Mono.Unix.Native.Pollfd[] pfds = new Mono.Unix.Native.Pollfd[1];
			pfds[0].fd = fd;
			pfds[0].events = Mono.Unix.Native.PollEvents.POLLIN | Mono.Unix.Native.PollEvents.POLLHUP; // 17

			long connectionTime;
			int tConsumed;
			Mono.Unix.Native.Errno connectCode;
			int ready;

			while (true)
			{
				connectionTime = AspHost.Platform.NowMs();

				ready = Mono.Unix.Native.Syscall.poll(pfds, 1u, timeoutMs);
				if (ready > 0)
				{
					// POLLIN wins even when POLLHUP is also set, so data still pending before a
					// hangup is read first.
					if ((pfds[0].revents & Mono.Unix.Native.PollEvents.POLLIN) == Mono.Unix.Native.PollEvents.POLLIN)
						return 1;

					return -1;
				}
				if (ready == 0)
					return 0;

				connectCode = Mono.Unix.Native.Stdlib.GetLastError();
				switch (connectCode)
				{
					case 0:
					case Mono.Unix.Native.Errno.EINTR:
					case Mono.Unix.Native.Errno.EAGAIN:
						break;

					default:
						return -1;
				}

				// Only an interrupted poll reaches here. For example, 100 ms with 30 ms spent
				// leaves 70 for the next round; under 5 ms left counts as a timeout.
				tConsumed = (int)(AspHost.Platform.NowMs() - connectionTime);
				timeoutMs = timeoutMs - tConsumed;
				if (timeoutMs < 5)
					return 0;

				System.Threading.Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Mirrors WaitReadable for POLLOUT, but only the lower 20 ms bound is enforced, and it
		/// stops once 5 ms or less remain.
		/// </summary>
		public static int WaitWritable(int fd, int timeoutMs)
		{
			if (timeoutMs < 20)
				timeoutMs = 20;

			Mono.Unix.Native.Pollfd[] pfds = new Mono.Unix.Native.Pollfd[1];
			pfds[0].fd = fd;
			pfds[0].events = Mono.Unix.Native.PollEvents.POLLOUT | Mono.Unix.Native.PollEvents.POLLHUP; // 20

			long connectionTime;
			int tConsumed;
			Mono.Unix.Native.Errno connectCode;
			int ready;

			while (true)
			{
				connectionTime = AspHost.Platform.NowMs();

				ready = Mono.Unix.Native.Syscall.poll(pfds, 1u, timeoutMs);
				if (ready > 0)
				{
					if ((pfds[0].revents & Mono.Unix.Native.PollEvents.POLLOUT) == Mono.Unix.Native.PollEvents.POLLOUT)
						return 1;

					return -1;
				}
				if (ready == 0)
					return 0;


				connectCode = Mono.Unix.Native.Stdlib.GetLastError();
				switch (connectCode)
				{
					case 0:
					case Mono.Unix.Native.Errno.EINTR:
					case Mono.Unix.Native.Errno.EAGAIN:
						break;

					default:
						return -1;
				}

				tConsumed = (int)(AspHost.Platform.NowMs() - connectionTime);
				timeoutMs = timeoutMs - tConsumed;
				if (timeoutMs <= 5)
					return 0;

				System.Threading.Thread.Sleep(1);
			}
		}

		/// <summary>
		/// False for the same transient set (unset, EINTR, EAGAIN, ENOENT) that the send helpers
		/// map to 0.
		/// </summary>
		private static bool IsFatalError(Mono.Unix.Native.Errno errCode)
		{
			switch (errCode)
			{
				case 0:
				case Mono.Unix.Native.Errno.EINTR:
				case Mono.Unix.Native.Errno.EAGAIN:
				case Mono.Unix.Native.Errno.ENOENT:
					return false;
			}

			return true;
		}

		/// <summary>
		/// Linux only; elsewhere, or when the first read fails, it returns 0. A value at or above
		/// minimum is kept. Otherwise minimum is set and the value the kernel reports afterwards is
		/// returned; the set result is not checked, so a failed set returns the old value.
		/// </summary>
		public static unsafe int EnsureTcpOption(int fd, int minimum)
		{
			if (!AspHost.Platform.IsLinux())
				return 0;

			int curVal = 0;
			int size = 4; // sizeof(int);
			int rtnValue = GetSockOpt(fd, IpProtocolTcp, TcpDeferAccept, &curVal, &size);
			if (rtnValue != 0)
				return 0;

			if (curVal >= minimum)
				return curVal;


			curVal = minimum;
			SetSockOpt(fd, IpProtocolTcp, TcpDeferAccept, &curVal, 4);
			curVal = 0;
			GetSockOpt(fd, IpProtocolTcp, TcpDeferAccept, &curVal, &size);
			return curVal;
		}

		/// <summary>
		/// A result of 0 may mean a non-Linux host, a failed read or an actual value of 0.
		/// </summary>
		public static unsafe int ReadTcpOption(int fd)
		{
			if (!AspHost.Platform.IsLinux())
				return 0;

			int curVal = 0;
			int size = 4; // sizeof(int);
			int rtnValue = GetSockOpt(fd, IpProtocolTcp, TcpDeferAccept, &curVal, &size);
			if (rtnValue != 0)
				return 0;

			return curVal;
		}

		/*	----	----	----	----	----	----	----	----	*/

		// struct sockaddr_in
		internal struct InetSockAddr
		{
			/// <summary>
			/// Field order and sizes (2+2+4+8 = 16 bytes) follow sockaddr_in, so Accept can fill
			/// this struct directly.
			/// </summary>
			private readonly short family;
			private readonly ushort port;
			private readonly uint address;
			private readonly long padding;

			/// <summary>
			/// Takes host-order values and stores them in network order; Port and Address swap them
			/// back.
			/// </summary>
			internal InetSockAddr(uint address, ushort port)
			{
				padding = 0;
				family = (short)AddressFamilyInet;
				this.address = UnixSocketApis.ToNetworkOrder32(address);
				this.port = UnixSocketApis.ToNetworkOrder16(port);
			}

			internal ushort Port
			{
				get { return UnixSocketApis.SwapBytes16(port); }
			}

			internal uint Address
			{
				get { return UnixSocketApis.SwapBytes32(address); }
			}
		}

		// struct msghdr
		public unsafe struct MessageHeader
		{
			/// <summary>
			/// Field order follows msghdr; default sequential layout aligns the pointer fields that
			/// follow the 4-byte NameLength.
			/// </summary>
			public void* Name;
			public uint NameLength;
			public IoVector* IoVectors;
			public UIntPtr IoVectorCount;
			public ControlHeader* ControlBuffer;
			public UIntPtr ControlLength;
			public int MessageFlags;
		}

		/// <summary>
		/// Two 4-byte ints in sequence, 8 bytes in all, passed by address to setsockopt.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct LingerOption
		{
			public int OnOff;
			public int Seconds;
		}

		// struct iovec
		public unsafe struct IoVector
		{
			/// <summary>
			/// One writev entry: start pointer and byte length; WriteVectors passes an array of
			/// these.
			/// </summary>
			public void* Base;
			public UIntPtr Length;
		}

		// struct cmsghdr
		public struct ControlHeader
		{
			/// <summary>
			/// Length, level and type follow cmsghdr; Payload sits right after them, room for one
			/// int of data.
			/// </summary>
			public UIntPtr Length;
			public int Level;
			public int Type;
			public int Payload;
		}

		/// <summary>
		/// Shared signature of SendFileLinux and SendFileBsd: it returns bytes sent, 0 for a
		/// transient condition or -1, and advances offset by the bytes sent.
		/// </summary>
		private delegate int SendFileHandler(int socket, int fileFd, ref long offset, long count);
	}
}
