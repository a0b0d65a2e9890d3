/*
 * Wraps libc pthread mutexes and the OpenSSL library through P/Invoke for server-side TLS on raw
 * socket descriptors. The static constructor starts the library and installs locking and thread-id
 * callbacks backed by one native mutex per library lock. CreateTlsContext builds an SSL_CTX from
 * PEM certificate and key files, limits protocols and ciphers, and records which host names use
 * it, choosing a default context. During a handshake the SNI callback looks up the client's
 * requested name in that map and switches the session's context. ReadExactly and WriteExactly loop
 * SSL_read and SSL_write, returning partial counts on would-block conditions and -1 on closed or
 * failed connections.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Mono.Unix.Native;

namespace AspHost
{
  [ComVisible(false)]
  internal static class SocketIo
  {
    /// <summary>
    /// Maps each host name to its SSL_CTX, and several hosts may share one context.
    /// CreateTlsContext writes it and OnServerName reads it during handshakes, which may run on
    /// other threads, so the map is a concurrent dictionary.
    /// </summary>
    private static ConcurrentDictionary<string, IntPtr> contextsByHost;
    /// <summary>
    /// OnTmpRsa returns these fields for key lengths 512, 1024 and 2048, and the static constructor
    /// sets them to zero.
    /// </summary>
    private static IntPtr tempRsa512;
    private static IntPtr tempRsa1024;
    private static IntPtr tempRsa2048;
    /// <summary>
    /// CreateTlsContext sets this from a context registered for host "*", or from the first context
    /// registered with any host.
    /// </summary>
    internal static IntPtr DefaultContext;
    /// <summary>
    /// Holds one native mutex per OpenSSL lock index, sized in InitLocking and indexed directly by
    /// OnLock.
    /// </summary>
    private static IntPtr[] lockMutexes;
    // Delegates handed to the library stay referenced here, so they are never collected.
    private static readonly Func<IntPtr, int, int, IntPtr> tmpRsaCallback = OnTmpRsa;
    private static readonly Func<IntPtr, IntPtr, IntPtr, ServernameResult> servernameCallback = OnServerName;
    private static readonly Func<UIntPtr> idCallback = PthreadSelf;
    private static readonly Action<int, int, IntPtr, int> lockingCallback = OnLock;

    /// <summary>
    /// OnTmpRsa passes this as the public exponent when it generates a key of an uncached length.
    /// </summary>
    private const int RsaF4 = 65537;
    private const string LibC = "libc";
    private const string LibSsl = "libssl";
    /// <summary>
    /// These mode flags come with each OnLock call, and only CryptoLock is tested there.
    /// </summary>
    private const int CryptoNone = 0;
    private const int CryptoLock = 1;
    private const int CryptoUnlock = 2;
    private const int CryptoRead = 4;

    #region Multi-Thread

    // http://pubs.opengroup.org/onlinepubs/009695399/basedefs/pthread.h.html
    [DllImport( "libc", EntryPoint = "pthread_mutex_init", SetLastError = true )]
    static extern int MutexInit( IntPtr mutex, IntPtr attributes );

    /// <summary>
    /// OnLock calls this from whatever thread OpenSSL is running on.
    /// </summary>
    [DllImport( "libc", EntryPoint = "pthread_mutex_lock", SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    static extern int MutexLock( IntPtr mutex );

    [DllImport( "libc", EntryPoint = "pthread_mutex_unlock", SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    static extern int MutexUnlock( IntPtr mutex );

    [DllImport( "libc", EntryPoint = "pthread_mutex_destroy", SetLastError = true )]
    static extern int MutexDestroy( IntPtr mutex );

    #endregion

    #region OpenSSL Library

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_set_cipher_list",
      SetLastError = true )]
    public static extern int SslCtxSetCipherList(
      IntPtr ptr,
      [MarshalAs( UnmanagedType.LPStr )] string st );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_set_cipher_list",
      SetLastError = true )]
    public static extern int SslSetCipherList(
      IntPtr ptr,
      [MarshalAs( UnmanagedType.LPStr )] string st );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_set_tmp_rsa_callback",
      SetLastError = true )]
    public static extern void SslCtxSetTmpRsaCallback(
      IntPtr ptr,
      [MarshalAs( UnmanagedType.FunctionPtr )] Func<IntPtr, Int32, Int32, IntPtr> callback );


    /// <summary>
    /// This entry point is loaded from libcrypto, while the others here come from libssl or libc.
    /// </summary>
    [DllImport(
      "libcrypto",
      EntryPoint = "RSA_generate_key",
      SetLastError = true )]
    public static unsafe extern IntPtr RsaGenerateKey(
      Int32 bits,
      IntPtr exponent,
      void* callback,
      void* callbackArg );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_library_init",
      SetLastError = true )]
    public static extern void SslLibraryInit();

    [DllImport(
      "libssl",
      EntryPoint = "SSL_load_error_strings",
      SetLastError = true )]
    public static extern void SslLoadErrorStrings();


    [DllImport(
      "libssl",
      EntryPoint = "TLSv1_server_method",
      SetLastError = true )]
    public static extern IntPtr Tlsv1ServerMethod();

    [DllImport(
      "libssl",
      EntryPoint = "TLSv1_1_server_method",
      SetLastError = true )]
    public static extern IntPtr Tlsv11ServerMethod();

    [DllImport(
      "libssl",
      EntryPoint = "TLSv1_2_server_method",
      SetLastError = true )]
    public static extern IntPtr Tlsv12ServerMethod();

    [DllImport(
      "libssl",
      EntryPoint = "SSLv3_server_method",
      SetLastError = true )]
    public static extern IntPtr Sslv3ServerMethod();

    [DllImport(
      "libssl",
      EntryPoint = "SSLv23_server_method",
      SetLastError = true )]
    public static extern IntPtr Sslv23ServerMethod();

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_new",
      SetLastError = true )]
    public static extern IntPtr SslCtxNew( IntPtr method );


    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_free",
      SetLastError = true )]
    public static extern void SslCtxFree( IntPtr context );

    /// <summary>
    /// There are two overloads for this entry point: one takes a raw pointer and one marshals a
    /// managed string as an ANSI C string. CreateTlsContext uses the string form.
    /// </summary>
    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_use_certificate_file",
      SetLastError = true )]
    public static unsafe extern int SslCtxUseCertificateFile( IntPtr context, void* file, SslFileType type );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_use_certificate_file",
      SetLastError = true )]
    public static extern int SslCtxUseCertificateFile(
      IntPtr context,
      [MarshalAs( UnmanagedType.LPStr )] string file,
      SslFileType type );


    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_use_PrivateKey_file",
      SetLastError = true )]
    public static unsafe extern int SslCtxUsePrivateKeyFile( IntPtr context, void* file, SslFileType type );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_use_PrivateKey_file",
      SetLastError = true )]
    public static extern int SslCtxUsePrivateKeyFile(
      IntPtr context,
      [MarshalAs( UnmanagedType.LPStr )] string file,
      SslFileType type );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_load_verify_locations",
      SetLastError = true )]
    public static unsafe extern int SslCtxLoadVerifyLocations( IntPtr context, void* file, void* path );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_load_verify_locations",
      SetLastError = true )]
    public static extern int SslCtxLoadVerifyLocations(
      IntPtr context,
      [MarshalAs( UnmanagedType.LPStr )] string file,
      [MarshalAs( UnmanagedType.LPStr )] string path );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_set_verify_depth",
      SetLastError = true )]
    public static extern void SslCtxSetVerifyDepth( IntPtr context, int depth );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_set_verify",
      SetLastError = true )]
    public static extern void SslCtxSetVerify(
      IntPtr context,
      int mode,
      [MarshalAs( UnmanagedType.FunctionPtr )] Func<int, IntPtr, int> callback );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_check_private_key",
      SetLastError = true )]
    public static extern int SslCtxCheckPrivateKey( IntPtr context );

    /// <summary>
    /// CreateTlsContext passes ASCII bytes through this char* parameter, together with their byte
    /// count.
    /// </summary>
    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_set_session_id_context",
      SetLastError = true )]
    public static unsafe extern int SslCtxSetSessionIdContext( IntPtr context, char* sessionId, int length );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_new",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    public static extern IntPtr SslNew( IntPtr context );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_set_fd",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    public static extern int SslSetFd( IntPtr ssl, Int32 fd );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_get_fd",
      SetLastError = true )]
    public static extern int SslGetFd( IntPtr ssl );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_accept",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    public static extern int SslAccept( IntPtr ssl );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_connect",
      SetLastError = true )]
    public static extern int SslConnect( IntPtr ssl );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_shutdown",
      SetLastError = true )]
    public static extern int SslShutdown( IntPtr ssl );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_free",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    public static extern void SslFree( IntPtr ssl );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_peek",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe extern int SslPeek( IntPtr ssl, byte* buffer, Int32 count );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_read",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe extern int SslRead( IntPtr ssl, byte* buffer, Int32 count );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_write",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe extern int SslWrite( IntPtr ssl, byte* buffer, Int32 count );

    [DllImport(
      "libssl",
      EntryPoint = "SSL_want",
      SetLastError = true )]
    public static extern SslWant2 SslWant( IntPtr ssl );

    /// <summary>
    /// ReadExactly and WriteExactly call this with the nonpositive result of SslRead or SslWrite to
    /// decide whether to retry, return a partial count or fail.
    /// </summary>
    [DllImport(
      "libssl",
      EntryPoint = "SSL_get_error",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    public static extern SslErrorCode SslGetError( IntPtr ssl, int result );

    [DllImport(
      "libssl",
      EntryPoint = "ERR_print_errors_fp",
      SetLastError = true )]
    public static extern void ErrPrintErrorsFp( int fp );

    [DllImport(
      "libssl",
      EntryPoint = "ERR_get_error",
      SetLastError = true )]
    public static extern ulong ErrGetError();

    [DllImport(
      "libssl",
      EntryPoint = "ERR_error_string",
      SetLastError = true )]
    public static unsafe extern void* ErrErrorString( ulong error, byte* buffer );

    /// <summary>
    /// GetErrorString passes its buffer size here so the text stays within the buffer.
    /// </summary>
    [DllImport(
      "libssl",
      EntryPoint = "ERR_error_string_n",
      SetLastError = true )]
    public static unsafe extern void ErrErrorStringN( ulong error, byte* buffer, Int32 length );

    /// <summary>
    /// These are the results the SNI callback hands back to the library; OnServerName returns Ok or
    /// NoAck.
    /// </summary>
    private enum ServernameResult
    {
      Ok = 0,
      AlertWarning = 1,
      AlertFatal = 2,
      NoAck = 3
    }

    /// <summary>
    /// Codes returned by SslGetError, matched case by case in ReadExactly, WriteExactly and
    /// DescribeSslError.
    /// </summary>
    public enum SslErrorCode
    {
      None = 0,
      Ssl = 1,
      WantRead = 2,
      WantWrite = 3,
      WantX509Lookup = 4,
      Syscall = 5,
      ZeroReturn = 6,
      WantConnect = 7,
      WantAccept = 8
    }

    /// <summary>
    /// Only Pem is used, for both the certificate and the private key.
    /// </summary>
    public enum SslFileType
    {
      Pem = 1,
      Asn1 = 2,
      Raw = 4
    }

    public enum SslWant2
    {
      Nothing = 1,
      Reading = 2,
      Writing = 3,
      X509Lookup = 4
    }

    /// <summary>
    /// InitLocking registers the lockingCallback field here after every mutex exists, so OnLock
    /// never indexes an empty array.
    /// </summary>
    [DllImport(
      "libssl",
      EntryPoint = "CRYPTO_set_locking_callback",
      SetLastError = true )]
    static extern void CryptoSetLockingCallback(
      [MarshalAs( UnmanagedType.FunctionPtr )] Action<int, int, IntPtr, int>
        callback );

    [DllImport(
      "libssl",
      EntryPoint = "CRYPTO_set_id_callback",
      SetLastError = true )]
    static extern void CryptoSetIdCallback(
      [MarshalAs( UnmanagedType.FunctionPtr )] Func<UIntPtr> callback );

    // The CRYPTO_num_locks() function returns the number of locks to allocate. 
    [DllImport(
      "libssl",
      EntryPoint = "CRYPTO_num_locks",
      SetLastError = true )]
    static extern Int32 CryptoNumLocks();


    // The SSL_CTX_callback_ctrl() and the SSL_callback_ctrl() functions are used to support 
    // other callback functions. See the respective manual pages for more information.
    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_callback_ctrl",
      SetLastError = true )]
    static extern int SslCtxCallbackCtrl( IntPtr context, int command, IntPtr callback );

    // SSL_CTX_ctrl() manipulates ctx according to cmd . 
    // Depending on the command, arg is a numeric argument or a void * argument.
    [DllImport(
      "libssl",
      EntryPoint = "SSL_CTX_ctrl",
      SetLastError = true )]
    static extern int SslCtxCtrl( IntPtr context, int command, int larg, IntPtr parg );

    // The SSL_set_SSL_CTX() function sets the SSL_CTX object of ssl to 
    // ctx and updates the contextementries associated with ssl
    [DllImport(
      "libssl",
      EntryPoint = "SSL_set_SSL_CTX",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    static extern IntPtr SslSetSslCtx( IntPtr ssl, IntPtr context );

    // The SSL_get_SSL_CTX() function returns a pointer to 
    // the SSL_CTX object, from which ssl was created.
    [DllImport(
      "libssl",
      EntryPoint = "SSL_get_SSL_CTX",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    static extern IntPtr SslGetSslCtx( IntPtr ssl );

    // SSL_get_servername() returns the servername name that was requested 
    // by the client, or NULL if the client did not specify a server name. 
    [DllImport(
      "libssl",
      EntryPoint = "SSL_get_servername",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    static extern unsafe sbyte* SslGetServername( IntPtr ssl, int type );

    // SSL_state(3) returns the state if the protocol state machine. 
    // The return value is SSL_ST_ACCEPT in server mode and SSL_ST_CONNECT in client mode.
    [DllImport(
      "libssl",
      EntryPoint = "SSL_state",
      SetLastError = true )]
    static extern Int32 SslState( IntPtr ssl );

    // SSL_get_version() returns a string describing the protocol version of ssl .
    [DllImport(
      "libssl",
      EntryPoint = "SSL_get_version",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    static extern IntPtr SslGetVersion( IntPtr ssl );

    /// <summary>
    /// Used as the id callback so OpenSSL can tell the calling threads apart.
    /// </summary>
    [DllImport(
      "libc",
      EntryPoint = "pthread_self",
      SetLastError = true )]
    [SuppressUnmanagedCodeSecurity]
    static extern UIntPtr PthreadSelf();

    /// <summary>
    /// Runs once before any other member of the class is used, so every context and session is
    /// created after the library is started and the locking callbacks are in place.
    /// </summary>
    static SocketIo()
    {
      contextsByHost = new ConcurrentDictionary<string, IntPtr>();
      tempRsa512 = IntPtr.Zero;
      tempRsa1024 = IntPtr.Zero;
      tempRsa2048 = IntPtr.Zero;
      DefaultContext = IntPtr.Zero;
      SslLibraryInit();
      SslLoadErrorStrings();
      InitLocking();
    }

    #endregion

    /// <summary>
    /// 创建 ssl_ctx 
    /// </summary>
    /// <param name="certificateFile">证书文件（公钥）</param>
    /// <param name="privateKeyFile">私钥</param>
    /// <param name="protocols">SSL 版本，SSLv3, SSLv23, TLS1, TLS1.1, TLS1.2 etc.</param>
    /// <param name="hosts">域名列表</param>
    /// <param name="ciphers">加密套件列表</param>
    /// <returns></returns>
    public static unsafe IntPtr CreateTlsContext(
      string certificateFile,
      string privateKeyFile,
      string protocols,
      string[] hosts,
      string ciphers = null )
    {
      // An empty or null path raises ArgumentNullException with no parameter name; a missing file
      // raises a general Exception.
      if ( string.IsNullOrEmpty( certificateFile ) || string.IsNullOrEmpty( privateKeyFile ) )
        throw new ArgumentNullException();
      if ( !File.Exists( certificateFile ) || !File.Exists( privateKeyFile ) )
        throw new Exception( "Can't find certificate file or private key file." );
      // The context is made with the SSLv23 method, and the allowed protocols are narrowed later
      // by ApplyProtocols through option bits.
      var context = SslCtxNew( Sslv23ServerMethod() );
      if ( context == IntPtr.Zero )
        throw new Exception( "Create ssl ctx failure. error:" + GetErrorString( ErrGetError() ) );
      // The certificate file is also given as the verify location, and the return values of this
      // call and the next are not checked.
      SslCtxLoadVerifyLocations( context, certificateFile, null );
      SslCtxSetVerifyDepth( context, 10 );
      var sessionIdBuffer = Marshal.AllocHGlobal( 31 );
      // The session id is "JSS-" plus the hexadecimal hash code of the hosts array, or "JSS-00000"
      // when there are no hosts. An int in hex has at most 8 digits, so the id is at most 12
      // bytes, under the 30-byte cap below.
      var sessionId = "JSS-" + ( hosts != null && hosts.Length >= 1
                ? hosts.GetHashCode()
                  .ToString( "x" )
                : "00000" );
      var sessionIdBytes = Encoding.ASCII.GetBytes( sessionId );
      var sessionIdLength = sessionIdBytes.Length < 30 ? sessionIdBytes.Length : 30;
      Marshal.Copy( sessionIdBytes, 0, sessionIdBuffer, sessionIdLength );
      SslCtxSetSessionIdContext( context, ( char* )( void* )sessionIdBuffer, sessionIdLength );
      // Loads the PEM certificate, then the PEM key, then checks that they match; any step
      // returning other than 1 throws.
      if ( SslCtxUseCertificateFile( context, certificateFile, SslFileType.Pem ) != 1 )
        throw new Exception( "Use certificate failure." );
      if ( SslCtxUsePrivateKeyFile( context, privateKeyFile, SslFileType.Pem ) != 1 )
        throw new Exception( "Use privateKey failure." );
      if ( SslCtxCheckPrivateKey( context ) != 1 )
        throw new Exception( "Check private key failure." );
      // The delegates passed here are kept in static fields, so native code can call them for the
      // context's whole life.
      SslCtxSetTmpRsaCallback( context, tmpRsaCallback );
      SetServernameCallback( context, servernameCallback );
      ApplyProtocols( context, protocols );
      // Ciphers are set before any host is registered, so a context that ApplyCipherList frees and
      // throws on never enters contextsByHost.
      ApplyCipherList( context, ciphers );
      // Empty names are skipped. A new name maps to this context. A name already on another
      // context is moved to this one; that older context is freed once no host uses it, and it is
      // replaced as default if it was the default. With a null or empty list, DefaultContext is
      // left unchanged.
      if ( hosts != null )
        foreach ( var host in hosts )
        {
          if ( string.IsNullOrEmpty( host ) ) continue;
          if ( !contextsByHost.ContainsKey( host ) )
            contextsByHost[host] = context;
          else if ( contextsByHost[host] != context )
          {
            var previous = contextsByHost[host];
            var wasDefault = previous == DefaultContext;
            contextsByHost[host] = context;
            // The earlier context is freed once no host is left on it.
            if ( !contextsByHost.Values.Contains( previous ) ) FreeContext( previous );
            if ( wasDefault ) DefaultContext = context;
          }
          // Host "*" always makes this context the default; otherwise it becomes the default only
          // when no default exists yet.
          if ( host == "*" || DefaultContext == IntPtr.Zero ) DefaultContext = context;
        }
      return context;
    }

    /// <summary>
    /// An empty list means "TLSv1.1,TLSv1.2". Spaces take priority over commas as separators, so
    /// "tls1.1, tls1.2" splits on the space into "tls1.1," and "tls1.2". The first part matches no
    /// case and falls to the default branch, which allows TLS 1.1 and 1.2.
    /// </summary>
    private static void ApplyProtocols( IntPtr context, string protocols )
    {
      // https://www.openssl.org/docs/ssl/SSL_CTX_set_options.html
      if ( string.IsNullOrEmpty( protocols ) ) protocols = "TLSv1.1,TLSv1.2";
      string[] names;
      if ( protocols.IndexOf( " " ) != -1 )
        names = protocols.Split( new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
      else if ( protocols.IndexOf( "," ) != -1 )
        names = protocols.Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
      else names = new[] { protocols };
      var allowSsl3 = false; // ssl3
      var allowTls10 = false; // tls1.0
      var allowTls11 = false; // tls1.1
      var allowTls12 = false; // tls1.2
      // Names are compared in lower case. An unknown name allows TLS 1.1 and 1.2, and "sslv23"
      // allows TLS 1.0 to 1.2 but not SSLv3.
      foreach ( var value in names )
        switch ( value.ToLower() )
        {
          case "ssl3":
          case "sslv3":
            allowSsl3 = true;
            break;
          case "sslv23":
            allowTls10 = true;
            allowTls11 = true;
            allowTls12 = true;
            break;
          case "tls1":
          case "tls1.0":
          case "tls1_0":
          case "tlsv1":
          case "tlsv1.0":
          case "tlsv1_0":
            allowTls10 = true;
            break;
          case "tls1.1":
          case "tls1_1":
          case "tlsv1_1":
          case "tlsv1.1":
            allowTls11 = true;
            break;
          case "tls1.2":
          case "tls1_2":
          case "tlsv1_2":
          case "tlsv1.2":
            allowTls12 = true;
            break;
          default:
            allowTls11 = true;
            allowTls12 = true;
            break;
        }
      // Each protocol not allowed adds one bit. With only "tls1.2", the bits for SSLv3, TLS 1.0
      // and TLS 1.1 give 0x02000000 | 0x04000000 | 0x10000000 = 0x16000000.
      var options = 0;
      if ( !allowSsl3 ) options |= 0x02000000;
      if ( !allowTls10 ) options |= 0x04000000;
      if ( !allowTls11 ) options |= 0x10000000;
      if ( !allowTls12 ) options |= 0x08000000;
      if ( context != IntPtr.Zero )
      {
        // These two fixed values are applied to every context before the protocol bits, whatever
        // the protocol list says.
        ApplyOptions( context, 1048576 );
        ApplyOptions( context, 16777216 );
        if ( options != 0 )
        {
          ApplyOptions( context, options );
        }
      }
    }


    /// <summary>
    /// With no cipher string the library's default list stays. On failure the error text is read
    /// before the context is freed, and then an exception is thrown.
    /// </summary>
    private static void ApplyCipherList( IntPtr context, string ciphers )
    {
      if ( string.IsNullOrEmpty( ciphers ) ) return;
      if ( SslCtxSetCipherList( context, ciphers ) != 1 )
      {
        var err = GetErrorString( ErrGetError() );
        SslCtxFree( context );
        context = IntPtr.Zero;
        throw new Exception( "*** Set Ssl Ciphers Failed: " + err );
      }
    }

    /// <summary>
    /// Returns the cached key for 512, 1024 or 2048 bits. Any other length generates a fresh key
    /// with exponent 65537 on every call.
    /// </summary>
    private static unsafe IntPtr OnTmpRsa( IntPtr ssl, Int32 isExport, int keyLength )
    {
      switch ( keyLength )
      {
        case 512:
          return tempRsa512;
        case 1024:
          return tempRsa1024;
        case 2048:
          return tempRsa2048;
      }
      return RsaGenerateKey( keyLength, ( IntPtr )RsaF4, null, null );
    }

    /// <summary>
    /// If the library reports no locks, neither the mutexes nor the callbacks are set up. Otherwise
    /// each mutex gets 40 bytes of unmanaged memory and default attributes, and the id and locking
    /// callbacks are registered after all mutexes exist.
    /// </summary>
    private static void InitLocking()
    {
      var count = CryptoNumLocks();
      if ( count < 1 ) return;
      lockMutexes = new IntPtr[count];
      for ( var index = 0; index < count; index++ )
      {
        lockMutexes[index] = Marshal.AllocHGlobal( 40 );
        MutexInit( lockMutexes[index], IntPtr.Zero );
      }
      CryptoSetIdCallback( idCallback );
      CryptoSetLockingCallback( lockingCallback );
    }

    /// <summary>
    /// A mode with the CryptoLock bit locks the indexed mutex, and any other mode unlocks it; the
    /// read flag is not examined and the index is not range-checked.
    /// </summary>
    private static void OnLock( Int32 mode, Int32 index, IntPtr file, Int32 line )
    {
      if ( ( mode & CryptoLock ) == CryptoLock )
      {
        MutexLock( lockMutexes[index] );
      }
      else
      {
        MutexUnlock( lockMutexes[index] );
      }
    }

    /// <summary>
    /// This callback is used by openssl to know if a certain server name
    /// is hosted by our server, and to help pick the SSL_CTX* object to 
    /// use to secure the connection.
    /// </summary>
    /// <returns></returns>
    private static ServernameResult OnServerName( IntPtr ssl, IntPtr alert, IntPtr arg )
    {
      // A null session, or a name that is not in the map, gives NoAck, and the handshake keeps the
      // session's current context. A mapped name switches the session to its context only if that
      // differs from the one already set.
      if ( ssl == IntPtr.Zero ) return ServernameResult.NoAck;
      // When the client sends no name the native pointer is null, and new string on a null sbyte*
      // gives an empty string. Empty hosts are never registered, so that lookup fails and NoAck is
      // returned.
      var name = GetServerName( ssl );
      IntPtr ctx;
      if ( !contextsByHost.TryGetValue( name, out ctx ) )
        ctx = IntPtr.Zero;
      if ( ctx == IntPtr.Zero )
        return ServernameResult.NoAck;
      if ( ctx != SslGetSslCtx( ssl ) )
        SslSetSslCtx( ssl, ctx );
      return ServernameResult.Ok;
    }

    private static unsafe string GetServerName( IntPtr ssl )
    {
      var ptr = SslGetServername( ssl, 0 );
      return new string( ptr );
    }

    /// <summary>
    /// 释放 ssl ctx
    /// </summary>
    /// <param name="context"></param>
    public static void FreeContext( IntPtr context )
    {
      // A zero handle is ignored. Freeing does not remove the context from contextsByHost, so
      // callers must drop any mapping that still points to it.
      if ( context == IntPtr.Zero ) return;
      SslCtxFree( context );
    }

    /// <summary>
    /// 释放 ssl 
    /// </summary>
    /// <param name="ssl"></param>
    public static void FreeSession( IntPtr ssl )
    {
      // Calls shutdown before free, and ignores the shutdown result.
      if ( ssl == IntPtr.Zero ) return;
      SslShutdown( ssl );
      SslFree( ssl );
    }

    /// <summary>
    /// Treats EWOULDBLOCK, EINTR and EAGAIN as retryable; every other errno counts as a failure.
    /// </summary>
    private static bool IsTransientError( Errno error )
    {
      if ( error == Errno.EWOULDBLOCK || error == Errno.EINTR || error == Errno.EAGAIN )
        return true;
      return false;
    }

    internal static unsafe string GetErrorString( ulong error )
    {
      // The buffer is on the stack and the _n call bounds the text by its size; the managed string
      // is read up to the first NUL byte.
      const int size = 1024;
      var buffer = stackalloc byte[size];
      ErrErrorStringN( error, buffer, size );
      return Marshal.PtrToStringAnsi( ( IntPtr )( void* )buffer );
    }

    /// <summary>
    /// 循环读取 count 长度数据
    /// </summary>
    /// <param name="ssl"></param>
    /// <param name="buffer"></param>
    /// <param name="offset"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    public static unsafe int ReadExactly( IntPtr ssl, byte[] buffer, int offset, int count )
    {
      // Pins the array for the whole read so the pointer overload can write into it.
      fixed ( byte* ptr = buffer )
        return ReadExactly( ssl, ptr, offset, count );
    }

    /// <summary>
    /// Loops until count bytes arrive. It returns the bytes read so far on WantRead, and -1 on a
    /// zero result, Syscall, or an unrecoverable error, even after partial data. Example: count
    /// 100, a first read of 60 and then WantRead returns 60. On None, WantWrite or WantX509Lookup
    /// with nothing read yet, it sleeps 10 ms and retries.
    /// </summary>
    public static unsafe int ReadExactly( IntPtr ssl, byte* buffer, int offset, int count )
    {
      var read = 0;
      var start = buffer + offset;
      while ( read < count )
      {
        var result = SslRead( ssl, start + read, count - read );
        if ( result > 0 )
        {
          read += result;
          continue;
        }
        if ( result == 0 ) return -1;
        var error = SslGetError( ssl, result );
        // errno is taken right after SslGetError, before any other native call can change it.
        var errno = Stdlib.GetLastError();
        switch ( error )
        {
          case SslErrorCode.WantRead:
            return read;
          case SslErrorCode.None:
          case SslErrorCode.WantWrite:
          case SslErrorCode.WantX509Lookup:
            if ( read > 0 ) return read;
            Thread.Sleep( 10 );
            continue;
          case SslErrorCode.Syscall: // Maybe remote client closed connection.
            return -1;
          case SslErrorCode.Ssl:
            if ( IsTransientError( errno ) || errno == 0 ) return read;
            return -1;
          default:
            // Codes such as ZeroReturn reach here; unless errno is transient, the details are
            // written to debug output and the read fails.
            if ( IsTransientError( errno ) ) return read;
            Debug.Write( string.Format(
              "DEBUG: SSLAPIs.READ: SSL_ERROR={0}, ERRNO={1}, SSL_read Return={2}, read bytes sum={3}", DescribeSslError( error ),
              errno, result, read ) );
            return -1;
        }
      }

      return read;
    }

    public static unsafe int WriteExactly( IntPtr ssl, byte[] buffer, int offset, int count )
    {
      // Pins the array for the whole write so the pointer overload can read from it.
      fixed ( byte* ptr = buffer )
        return WriteExactly( ssl, ptr, offset, count );
    }

    /// <summary>
    /// Writes in chunks of at most 16384 bytes, so 40000 bytes go out as 16384, 16384 and 7232.
    /// WantWrite returns the count written so far, and None, WantRead or WantX509Lookup with
    /// nothing written sleep 10 ms and retry. A zero result or Syscall returns -1.
    /// </summary>
    public static unsafe int WriteExactly( IntPtr ssl, byte* buffer, int offset, int count )
    {
      var remaining = count;
      var written = 0;
      buffer += offset;
      while ( remaining > 0 )
      {
        var chunk = Math.Min( 16384, remaining );
        var result = SslWrite( ssl, buffer + written, chunk );
        if ( result > 0 )
        {
          remaining -= result;
          written += result;
          continue;
        }
        if ( result == 0 ) return -1;
        var error = SslGetError( ssl, result );
        var errno = Stdlib.GetLastError();
        switch ( error )
        {
          case SslErrorCode.Syscall: // SSL_ERROR_SYSCALL
            return -1;
          case SslErrorCode.Ssl: // SSL_ERROR_SSL
            if ( IsTransientError( errno ) || errno == 0 ) return written;
            return -1;
          case SslErrorCode.WantWrite: // SSL_ERROR_WANT_WRITE
            return written;
          case SslErrorCode.None: // SSL_ERROR_NONE
          case SslErrorCode.WantRead: // SSL_ERROR_WANT_READ
          case SslErrorCode.WantX509Lookup: // SSL_ERROR_WANT_x509_LOOKUP
            if ( written > 0 ) return written;
            Thread.Sleep( 10 );
            continue;
        }
        // Codes not listed above, such as ZeroReturn, WantConnect and WantAccept, end the write
        // with -1.
        return -1;
      }

      return written;
    }

    public static string DescribeSslError( SslErrorCode error )
    {
      switch ( error )
      {
        case SslErrorCode.ZeroReturn: return "SSL_ERROR_ZERO_RETURN";
        case SslErrorCode.WantX509Lookup: return "SSL_ERROR_WANT_x509_LOOKUP";
        case SslErrorCode.WantWrite: return "SSL_ERROR_WANT_WRITE";
        case SslErrorCode.WantRead: return "SSL_ERROR_WANT_READ";
        case SslErrorCode.WantConnect: return "SSL_ERROR_WANT_CONNECT";
        case SslErrorCode.WantAccept: return "SSL_ERROR_WANT_ACCEPT";
        case SslErrorCode.Syscall: return "SSL_ERROR_SYSCALL";
        case SslErrorCode.Ssl: return "SSL_ERROR_SSL";
        case SslErrorCode.None: return "SSL_ERROR_NONE";
      }
      // Values outside the listed cases fall back to the enum's own ToString, which gives the
      // number for undefined values.
      return error.ToString();
    }

    public static int ApplyOptions( IntPtr context, int options )
    {
      // Sends control command 32 with the option bits as the numeric argument. ApplyOptionsBits
      // below makes the same call.
      return SslCtxCtrl( context, 32, options, IntPtr.Zero );
    }

    public static int ApplyOptionsBits( IntPtr context, int options )
    {
      return SslCtxCtrl( context, 32, options, IntPtr.Zero );
    }

    /// <summary>
    /// SSL_CTX_set_tlsext_servername_callback()
    /// </summary>
    /// <param name="context"></param>
    /// <param name="callback"></param>
    private static int SetServernameCallback( IntPtr context, Func<IntPtr, IntPtr, IntPtr, ServernameResult> callback )
    {
      // Registers the callback through callback-control command 53. The native side keeps only the
      // function pointer, so the delegate must stay referenced, as the servernameCallback field
      // does.
      return SslCtxCallbackCtrl(
        context,
        53,
        Marshal.GetFunctionPointerForDelegate( callback ) );
    }

    /// <summary>
    /// Set the callback argument to be passed to any SNI callback.
    /// SSL_CTX_set_tlsext_servername_arg()
    /// </summary>
    /// <param name="context"></param>
    /// <param name="arg"></param>
    private static int SetServernameArg( IntPtr context, IntPtr arg )
    {
      // Sends control command 54 with arg as the pointer argument and 0 as the numeric one.
      return SslCtxCtrl(
        context,
        54,
        0,
        arg );
    }

    internal static bool IsHandshakeDone( IntPtr ssl )
    {
      return SslState( ssl ) == 3; // SSL_ST_OK = 3
    }
  }
}
