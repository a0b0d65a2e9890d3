/*
 * Reads and writes fixed places in one unmanaged memory block through raw pointers. Bytes 0–5 hold
 * three 16-bit indices: the bytes used in the data region, the start of the current segment, and
 * that segment's length. A fixed-layout record sits at offset 512, a length-prefixed payload at
 * 640, and the data region starts at 2048; all stored indices are relative to the data region.
 * Bytes after the current segment count as unconsumed. Editing methods such as AppendPair,
 * RemovePair and CompactBuffer move bytes and then rewrite the header, so the indices and the data
 * region must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text;

namespace AspHost
{
  internal static class SharedMemoryBlock
  {
    /// <summary>
    /// Stored indices count from this base, so index n refers to block + 2048 + n; with dataStart
    /// 100 the segment begins at block + 2148.
    /// </summary>
    public const int DataRegionOffset = 2048;

    #region Channel Offset: 0

    /// <summary>
    /// The record written by WriteRecord and read by ReadRecord takes 40 bytes here, ending at 552,
    /// before the payload at 640.
    /// </summary>
    private const int RecordOffset = 512;

    /// <summary>
    /// A 2-byte signed length comes first and the bytes follow it, so a payload fits before the
    /// data region only if it is at most 2048 - 642 = 1406 bytes.
    /// </summary>
    private const int PayloadOffset = 640;

    /// <summary>
    /// A stored length of zero or less gives null, so an empty payload and an absent one read the
    /// same.
    /// </summary>
    public static unsafe byte[] ReadLengthPrefixed(
      byte* block )
    {
      var length = *( short* )( block + PayloadOffset );
      if ( length < 1 ) return null;
      var buffer = new byte[length];
      Marshal.Copy(
        ( IntPtr )( block + PayloadOffset + 2 ),
        buffer,
        0,
        length );
      return buffer;
    }

    /// <summary>
    /// The length is stored as a short, so the caller must keep the buffer within the payload room
    /// given at PayloadOffset.
    /// </summary>
    public static unsafe void WriteLengthPrefixed(
      byte* block,
      byte[] buffer )
    {
      var length = buffer.Length;
      *( short* )( block + PayloadOffset ) = ( short )length;
      Marshal.Copy(
        buffer,
        0,
        ( IntPtr )( block + PayloadOffset + 2 ),
        length );
    }

    /// <summary>
    /// Writes the three indices every other method reads: bytes 0, 2 and 4 hold total used, segment
    /// start and segment length, each limited to the short range.
    /// </summary>
    public static unsafe void SetHeaderIndices(
      byte* block,
      short totalLength,
      short dataStart,
      short dataLength )
    {
      *( short* )( block + 0 ) = totalLength;
      *( short* )( block + 2 ) = dataStart;
      *( short* )( block + 4 ) = dataLength;
    }

    /// <summary>
    /// Each reader widens a stored short to int, so negative stored values reach callers as
    /// negative ints.
    /// </summary>
    public static unsafe int ReadTotalLength( byte* block )
    {
      return *( short* )( block + 0 );
    }

    public static unsafe int ReadDataStart( byte* block )
    {
      return *( short* )( block + 2 );
    }

    public static unsafe int ReadDataLength( byte* block )
    {
      return *( short* )( block + 4 );
    }

    #endregion

    #region Channel Offset: 512

    /// <summary>
    /// Field offsets in the comments below are relative to RecordOffset. Both addresses are stored
    /// as raw 32-bit patterns through an int cast, and keepAlive is stored as 1 or 0. Only the
    /// local copy of the pointer moves, so the caller's pointer is unchanged.
    /// </summary>
    public static unsafe void WriteRecord(
      byte* block,
      int requestId,
      int socket,
      long sslHandle,
      uint localAddress,
      uint remoteAddress,
      int localPort,
      int remotePort,
      int keepAliveCount,
      bool keepAlive )
    {
      // 0
      *( int* )( block + RecordOffset ) = requestId;
      // After the first store the pointer moves past both RecordOffset and requestId, so each
      // later field is written at the current pointer and then skipped.
      block += RecordOffset + sizeof( int );
      // 4
      *( int* )( block ) = socket;
      block += sizeof( int );
      // 8
      *( long* )( block ) = sslHandle;
      block += sizeof( long );

      // 16
      *( int* )( block ) = ( int )localAddress;
      block += sizeof( int );
      // 20
      *( int* )( block ) = ( int )remoteAddress;
      block += sizeof( int );

      // 24
      *( int* )( block ) = localPort;
      block += sizeof( int );

      // 28
      *( int* )( block ) = remotePort;
      block += sizeof( int );

      // 32
      *( int* )( block ) = keepAliveCount;
      block += sizeof( int );

      // 36
      *( int* )( block ) = keepAlive ? 1 : 0;
    }

    /// <summary>
    /// Reads only the field at record offset 4, matching where WriteRecord stores the socket.
    /// </summary>
    public static unsafe int ReadSocket( byte* block )
    {
      return *( int* )( block + RecordOffset + sizeof( int ) );
    }

    public static unsafe int ReadRequestId( byte* block )
    {
      return *( int* )( block + RecordOffset );
    }

    /// <summary>
    /// Reads fields in the same order and sizes that WriteRecord writes them, so a layout change
    /// must be made in both methods. keepAlive is true only when the stored int is exactly 1.
    /// </summary>
    public static unsafe void ReadRecord(
      byte* block,
      ref int requestId,
      ref int socket,
      ref long sslHandle,
      ref uint localAddress,
      ref uint remoteAddress,
      ref int localPort,
      ref int remotePort,
      ref int keepAliveCount,
      ref bool keepAlive )
    {
      byte* ptr = block + RecordOffset;
      requestId = ( *( int* )ptr );
      ptr += sizeof( int );
      socket = ( *( int* )ptr );
      ptr += sizeof( int );
      sslHandle = ( *( long* )ptr );
      ptr += sizeof( long );
      localAddress = ( *( uint* )ptr );
      ptr += sizeof( uint );
      remoteAddress = ( *( uint* )ptr );
      ptr += sizeof( uint );
      localPort = ( *( int* )ptr );
      ptr += sizeof( int );
      remotePort = ( *( int* )ptr );
      ptr += sizeof( int );
      keepAliveCount = ( *( int* )ptr );
      ptr += sizeof( int );
      keepAlive = ( *( int* )ptr ) == 1;
    }

    #endregion

    #region Request

    /// <summary>
    /// Returns null when dataStart is 0 or the segment is shorter than 5 bytes, so a segment
    /// starting at region byte 0 is never returned; dataStart 0 with length 200 still gives null.
    /// </summary>
    public static unsafe byte[] ReadDataBlock( byte* block )
    {
      var dataLength = ReadDataLength( block );
      var dataStart = ReadDataStart( block );
      if ( dataStart == 0 || dataLength < 5 ) return null;
      var buffer = new byte[dataLength];
      Marshal.Copy( ( IntPtr )( block + DataRegionOffset + dataStart ), buffer, 0, buffer.Length );
      return buffer;
    }

    // 移除请求处理缓存
    // 返回 0 表示缓存中已经没有剩余数据了
    public static unsafe int CompactBuffer( byte* block )
    {
      var totalLength = ReadTotalLength( block ); // 已用的 buffer 长度
      if ( totalLength < 1 ) return 0; // 没有什么可以移除的
      var dataStart = ReadDataStart( block );
      var dataLength = ReadDataLength( block );
      if ( totalLength <= dataStart + dataLength ) // 请求已经处理完成
      {
        *( short* )( block + 0 ) = 0;
        *( short* )( block + 2 ) = 0;
        *( short* )( block + 4 ) = 0;
        *( short* )( block + 6 ) = 0;
        return 0;
      }
      var doneLength = dataStart + dataLength; // 已经处理完成的数据长度
      var restLength = totalLength - doneLength; // 未处理的数据长度
      // The leftover bytes go through a managed array because source and destination overlap.
      // Example: total 300, start 10, length 90 gives done 100 and rest 200, and bytes 100–299
      // move to 0–199.
      var rest = new byte[restLength];
      Marshal.Copy(
        ( IntPtr )( block + DataRegionOffset + doneLength ),
        rest,
        0,
        restLength );
      Marshal.Copy(
        rest,
        0,
        ( IntPtr )( block + DataRegionOffset ),
        restLength );
      // After compaction the leftover bytes are the whole used area, with no current segment;
      // ReadDataBlock then returns null until the indices are set again.
      SetHeaderIndices( block, ( short )restLength, 0, 0 );
      return restLength;
    }

    /// <summary>
    /// Searches only the current segment for the ASCII key bytes through Platform.FindValue. A
    /// segment shorter than 5 bytes, or no match, gives an empty string rather than null. The value
    /// found is decoded with Encoding.Default, while the key is encoded as ASCII.
    /// </summary>
    public static unsafe string ReadDecodedText( byte* block, string keypart )
    {
      var dataLength = ReadDataLength( block );
      if ( dataLength < 5 ) return "";
      var dataStart = ReadDataStart( block );
      var keyBytes = Encoding.ASCII.GetBytes( keypart );
      var value = Platform.FindValue( block + DataRegionOffset + dataStart, keyBytes, dataLength );
      if ( value == null ) return "";
      return Encoding.Default.GetString( value );
    }

    /// <summary>
    /// RemovePair runs first so the name appears once, and the header is read only after it because
    /// RemovePair rewrites the indices. The new line goes in at the segment start, and everything
    /// from dataStart to totalLength moves right by its length. Example: a 6-byte line with start
    /// 10, length 50 and total 80 moves 70 bytes to 16–85, and the header becomes 86, 10, 56.
    /// </summary>
    public static unsafe void AppendPair(
      byte* block,
      string name,
      string value )
    {
      RemovePair( block, name );
      var line = string.Format( "{0}: {1}\r\n", name, value );
      var lineBytes = Encoding.ASCII.GetBytes( line );
      var totalLength = ReadTotalLength( block );
      var dataLength = ReadDataLength( block );
      var dataStart = ReadDataStart( block );
      var rest = new byte[totalLength - dataStart];
      Marshal.Copy(
        ( IntPtr )( block + DataRegionOffset + dataStart ),
        rest,
        0,
        rest.Length );
      Marshal.Copy(
        lineBytes,
        0,
        ( IntPtr )( block + DataRegionOffset + dataStart ),
        lineBytes.Length );
      Marshal.Copy(
        rest,
        0,
        ( IntPtr )( block + DataRegionOffset + dataStart + lineBytes.Length ),
        rest.Length );
      SetHeaderIndices( block, ( short )( totalLength + lineBytes.Length ), ( short )dataStart, ( short )( dataLength + lineBytes.Length ) );
    }

    /// <summary>
    /// Returns without changes when Platform.FindValue does not find the name in the segment.
    /// Otherwise the segment is parsed with Platform.ParsePairs, the name is removed, the rest is
    /// rejoined with Platform.JoinPairs and written back at dataStart. The unconsumed tail is then
    /// moved to follow the new segment end.
    /// </summary>
    public static unsafe void RemovePair( byte* block, string name )
    {
      var keyBytes = Encoding.ASCII.GetBytes( name );
      var dataStart = ReadDataStart( block );
      var dataLength = ReadDataLength( block );
      if ( Platform.FindValue( block + DataRegionOffset + dataStart, keyBytes, dataLength ) == null ) return;
      var totalLength = ReadTotalLength( block ); // 已用 Buffer 长度
      var restLength = totalLength - dataStart - dataLength; // 剩余部分长度
      var doneLength = dataStart + dataLength; // 完成处理部分长度
      byte[] rest = null, data = ReadDataBlock( block );
      // The tail is copied out before the segment is rewritten, because the rejoined text can be a
      // different length and would otherwise overwrite or leave a gap before the tail.
      if ( restLength > 0 )
      {
        rest = new byte[restLength];
        Marshal.Copy(
          ( IntPtr )( block + DataRegionOffset + doneLength ),
          rest,
          0,
          rest.Length );
      }
      var pairs = Platform.ParsePairs( data );
      pairs.Remove( name );
      var text = Platform.JoinPairs( pairs, "" );
      data = Encoding.ASCII.GetBytes( text );
      dataLength = data.Length;
      Marshal.Copy(
        data,
        0,
        ( IntPtr )( block + DataRegionOffset + dataStart ),
        data.Length );
      if ( restLength > 0 )
      {
        doneLength = dataStart + dataLength;
        Marshal.Copy(
          rest,
          0,
          ( IntPtr )( block + DataRegionOffset + doneLength ),
          rest.Length );
      }
      // Example: start 10, new length 45 and rest 20 give total 75. The start stays where it was.
      totalLength = dataStart + dataLength + restLength;
      SetHeaderIndices( block, ( short )totalLength, ( short )dataStart, ( short )dataLength );
    }

    /// <summary>
    /// Uses ASCII decoding. Call the other overload to choose another encoding.
    /// </summary>
    public static unsafe NameValueCollection ReadPairs( byte* block )
    {
      return ReadPairs( block, Encoding.ASCII );
    }

    public static unsafe NameValueCollection ReadPairs(
      byte* block,
      Encoding encoding )
    {
      // A null block gives null before any header byte is read.
      if ( block == ( byte* )0x0 ) return null;
      var dataLength = ReadDataLength( block );
      var dataStart = ReadDataStart( block );
      // Segments shorter than 8 bytes give null, which is a higher threshold than the 5 bytes
      // ReadDataBlock and ReadDecodedText use.
      if ( dataLength < 8 ) return null;
      return Platform.ParsePairs( block + DataRegionOffset + dataStart, dataLength, encoding );
    }

    /// <summary>
    /// Returns the segment together with the unconsumed bytes after it, from dataStart to
    /// totalLength. It gives null when dataStart is 0 or fewer than 3 bytes remain.
    /// </summary>
    public static unsafe byte[] ReadTail( byte* block )
    {
      var totalLength = ReadTotalLength( block ); // 已用 Buffer 长度
      var dataStart = ReadDataStart( block );
      var tailLength = totalLength - dataStart;
      if ( dataStart == 0 || tailLength < 3 ) return null;
      var tail = new byte[tailLength];
      Marshal.Copy(
        ( IntPtr )( block + DataRegionOffset + dataStart ),
        tail,
        0,
        tail.Length );
      return tail;
    }

    /// <summary>
    /// Copies the whole used area from region byte 0, whatever the segment indices say; it gives
    /// null when nothing is used.
    /// </summary>
    public static unsafe byte[] ReadAllData( byte* block )
    {
      var totalLength = ReadTotalLength( block ); // 已用 Buffer 长度
      if ( totalLength < 1 ) return null;
      var buffer = new byte[totalLength];
      Marshal.Copy(
        ( IntPtr )( block + DataRegionOffset ),
        buffer,
        0,
        buffer.Length );
      return buffer;
    }

    /// <summary>
    /// Copies only the bytes after the segment end. With total 300, start 10 and length 90 it
    /// returns 200 bytes taken from region byte 100.
    /// </summary>
    public static unsafe byte[] ReadUnconsumed( byte* block )
    {
      if ( block == ( byte* )0x0 ) return null;
      var totalLength = ReadTotalLength( block ); // 已用 Buffer 长度
      var dataLength = ReadDataLength( block );
      var dataStart = ReadDataStart( block );
      var restLength = totalLength - dataStart - dataLength;
      if ( restLength < 1 ) return null;
      var doneLength = dataStart + dataLength;
      var buffer = new byte[restLength];
      Marshal.Copy(
        ( IntPtr )( block + DataRegionOffset + doneLength ),
        buffer,
        0,
        buffer.Length );
      return buffer;
    }

    /// <summary>
    /// Zeroes the first 64 bytes of the block as eight 8-byte words. That covers the three indices
    /// and the bytes after them, but not the record at 512 or the payload at 640.
    /// </summary>
    public static unsafe void ClearHeader( byte* block )
    {
      var words = ( ulong* )block;
      for ( int index = 0; index < 8; ++index )
        words[index] = 0;
    }

    #endregion
  }
}
