/*
 * Reads exact byte counts and big-endian integers from a stream through an internal read-ahead
 * buffer. The bytes between _bufferReadPos and _bufferWritePos in _buffer are received but not yet
 * consumed; the integer and byte getters serve from that window when it holds enough and otherwise
 * call GetBytesAsync. GetBytesAsync first drains the window, then reads from the stream into
 * _buffer in chunks and copies the requested part out, leaving any surplus buffered for the next
 * call. When the write position reaches _newBufferThresh, unread bytes move to the start of the
 * buffer, which may double in size. Dispose nulls the stream and buffer, and the repeated null
 * checks let a read in progress on another thread return quietly.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Networking
{
    public class UpStream : IDisposable
    {
        internal Stream NetworkStream;
        
        private readonly int _maxBufferSize;
        private          int _bufferLen;           //the actual current length of the buffer, can change in number-of-bytes-only-increasing if the existing doesn't hold a requested num bytes
        private          byte[] _buffer;           //the current buffer
        private          int _newBufferThresh;     //if the received data is larger than this, or the main buffer will exceed this, clear the main buffer after copying the data to the requested array
        /// <summary>
        /// Unread data lies in [_bufferReadPos, _bufferWritePos); equal positions mean nothing is
        /// buffered.
        /// </summary>
        private          int _bufferReadPos, _bufferWritePos;

        /// <summary>
        /// Fixed 1-, 2-, 4- and 8-byte arrays for the slow path of the getters, so reading a number
        /// allocates nothing.
        /// </summary>
        private readonly byte[]  _byteBuff, _shortBuff, _intBuff, _longBuff;

        /// <summary>
        /// Requests above this size are served from the shared ArrayPool; smaller ones use
        /// _reusedSmallBuffer.
        /// </summary>
        internal const int MaxSmallBufferBytes = 8192;
        private byte[] _reusedSmallBuffer; 

        /// <summary>
        /// With the defaults the buffer starts at 8 KiB, is compacted once 6 KiB has been written,
        /// and can double up to 64 KiB.
        /// </summary>
        internal UpStream(Stream stream, int maxBufferSize = 64 * 1024, int startBufferSize = 8 * 1024, int startBufferClearThresholdBytes = 6 * 1024)
        {
            NetworkStream  = stream;

            _maxBufferSize = maxBufferSize;
            _bufferLen     = startBufferSize;
            _buffer        = new byte[_bufferLen];
            _byteBuff      = new byte[1];
            _shortBuff     = new byte[2];
            _intBuff       = new byte[4];
            _longBuff      = new byte[8];
            _reusedSmallBuffer = new byte[1024];
            _newBufferThresh  = startBufferClearThresholdBytes;
        }

        public async Task<short> GetInt16Async()
        {
            // Fast path: enough unread bytes are buffered, so the position is advanced first and
            // the value read two bytes back.
            if(_bufferWritePos - _bufferReadPos >= 2)
            {
                _bufferReadPos += 2;
                // Stream bytes are big-endian; NetworkToHostOrder converts them, so bytes 0x01
                // 0x02 give 258.
                return IPAddress.NetworkToHostOrder(BitConverter.ToInt16(_buffer, _bufferReadPos - 2));
            }
            
            await GetBytesAsync(_shortBuff).ConfigureAwait(false);
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt16(_shortBuff, 0));
        }

        public async Task<int> GetInt32Async()
        {
            if(_bufferWritePos - _bufferReadPos >= 4)
            {
                _bufferReadPos += 4;
                return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(_buffer, _bufferReadPos - 4));
            }

            await GetBytesAsync(_intBuff).ConfigureAwait(false);
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(_intBuff, 0));
        }

        public async Task<long> GetInt64Async()
        {
            if(_bufferWritePos - _bufferReadPos >= 8)
            {
                _bufferReadPos += 8;
                return IPAddress.NetworkToHostOrder(BitConverter.ToInt64(_buffer, _bufferReadPos - 8));
            }

            await GetBytesAsync(_longBuff).ConfigureAwait(false);
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt64(_longBuff, 0));
        }


        internal async Task<byte> GetByteAsync()
        {
            if(_bufferWritePos - _bufferReadPos > 0)
            {
                _bufferReadPos ++;
                return _buffer[_bufferReadPos - 1];
            }

            await GetBytesAsync(_byteBuff).ConfigureAwait(false);
            
            return _byteBuff[0];
        }

        


        /// <summary>
        /// The returned array can be longer than numBytes (a rented array or the shared small
        /// buffer), so callers use only its first numBytes; the small buffer is overwritten by the
        /// next call.
        /// </summary>
        internal async Task<byte[]> GetReusedBufferBytesAsync(int numBytes)
        {
            byte[] bytes = null;
            if(numBytes > MaxSmallBufferBytes)
            {
                if(Message.ArrayPool == null)
                {
                    // The pool is created on first use.
                    Message.SetArrayPool(true);
                }
                try
                {
                    bytes = Message.ArrayPool.Rent(numBytes);
                }
                catch(OutOfMemoryException ex)
                {
                    if(bytes != null)
                    {
                        try
                        {
                            Message.ArrayPool.Return(bytes);
                        }
                        catch{}
                    }
                    // If renting runs out of memory, a plain array of the exact size is allocated
                    // instead.
                    bytes = new byte[numBytes];
                }
            }
            else
            {
                if(numBytes > _reusedSmallBuffer.Length)
                {
                    // Grows to 1.3 times the request, capped at 8192: 2000 bytes gives 2600, 7000
                    // gives 8192.
                    _reusedSmallBuffer = new byte[Math.Min((int)(numBytes * 1.3), MaxSmallBufferBytes)];
                }
                bytes = _reusedSmallBuffer;
            }

            await GetBytesAsync(bytes, numBytes);
            return bytes;
        }

        internal async Task GetBytesAsync(byte[] bytes, int numBytes = -1)
        {
            // A negative count, the default, means fill the whole array; zero reads nothing.
            if(numBytes < 0)
            {
                numBytes = bytes.Length;
            }
            var resultArrayPos = 0;
            // Buffered bytes are consumed first; if they cover the request, no stream read
            // happens.
            if(_bufferReadPos < _bufferWritePos)
            {
                var firstToRead = Math.Min(numBytes, _bufferWritePos - _bufferReadPos);
                if(_buffer == null) return;   //if the session was disposed by another thread
                try
                {
                    Array.Copy(_buffer, _bufferReadPos, bytes, 0, firstToRead);
                }
                catch
                {
                    if(_buffer == null) return;   //if the session was disposed by another thread
                    throw;
                }
                _bufferReadPos += firstToRead;
                if(numBytes == firstToRead) return;
                numBytes -= firstToRead;
                resultArrayPos = firstToRead;
            }

            var grandTotalReceived = 0;
            Exception streamException = null;
            var  totalReadMillis = 0d;
            var  totalBufferExpandMillis = 0d;
            var  numReads        = 0;
            long startTimestamp  = 0;
            // Reads continue until the request is met, the stream is nulled by Dispose, or a read
            // throws.
            while(grandTotalReceived < numBytes && NetworkStream != null && streamException == null)
            {
                var remainingToReceive     = numBytes - grandTotalReceived;
                var bufferReceived         = 0;
                // A chunk stops at the compaction threshold: with threshold 6144, write position
                // 5000 and 3000 bytes wanted, toReceive is 1144.
                var toReceive              = Math.Min(remainingToReceive, _newBufferThresh - _bufferWritePos);
                int startBufferWritePos    = _bufferWritePos;
                var lastReceived           = 0;
                while(bufferReceived < toReceive && NetworkStream != null)
                {
                    if(_buffer == null) return;   //if the session was disposed by another thread
                    if(numReads == 0)
                    {
                        startTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                    }
                    var localStartTimeStamp = numReads == 0 ? startTimestamp : Stopwatch.GetTimestamp();
                    numReads++;
                    try
                    {
                        // A read may fill the whole free buffer, beyond toReceive; the surplus
                        // stays between the read and write positions for later calls.
                        lastReceived = await NetworkStream.ReadAsync(_buffer, _bufferWritePos, _bufferLen - _bufferWritePos).ConfigureAwait(false);
                    }
                    catch(Exception ex)
                    {
                        if(_buffer == null) return; //if the session was disposed by another thread
                        streamException = ex;
                        
                        break;
                    }

                    if(lastReceived == 0)
                    {
                        // A zero-byte read means the stream has ended, so it throws instead of
                        // looping forever.
                        throw new IOException("Stream returned zero bytes, indicating the session is closed");
                    }

                    var elapsed = localStartTimeStamp.GetElapsedMillis();
                    totalReadMillis += elapsed;
                    // Only time spent inside ReadAsync counts. After 30 s in total, or 10 s over
                    // more than one read, an unfinished request under 100000 bytes or below 100
                    // bytes per ms throws when time is past 30 s or the projected remainder
                    // exceeds 10 s; 10000 of 50000 bytes in 12000 ms projects (5-1)*12000 = 48000
                    // ms and throws.
                    if(totalReadMillis > 30000 || (totalReadMillis > 10000 && numReads > 1))
                    {
                        var totalReceived = grandTotalReceived + bufferReceived + lastReceived;
                        if(totalReceived < numBytes)
                        {
                            if(numBytes < 100000 || totalReceived / totalReadMillis < 100)
                            {
                                if(totalReadMillis > 30000 || (totalReadMillis * ((numBytes / Math.Max(1, totalReceived)) - 1) > 10000))
                                {
                                    throw new IOException(String.Format("Stream is too slow; received {0} bytes out of {1} requested in {2} milliseconds (in read = {3}; in buffer expand = {4}); num reads = {5}; last read bytes = {6}; last read millis = {7}", totalReceived, numBytes, Math.Round(startTimestamp.GetElapsedMillis(), 3), Math.Round(totalReadMillis, 3), Math.Round(totalBufferExpandMillis, 3), numReads, lastReceived, Math.Round(elapsed, 3)));
                                }
                            }
                        }
                    }

                    bufferReceived += lastReceived;
                    _bufferWritePos += lastReceived;
                }

                grandTotalReceived += bufferReceived;
                // The copy is capped at what is still wanted, so surplus bytes from the last read
                // are not consumed.
                var toCopy = Math.Min(remainingToReceive, bufferReceived);
                
                if(_buffer == null) return; //if the session was disposed by another thread
                try
                {
                    Array.Copy(_buffer, startBufferWritePos, bytes, resultArrayPos, toCopy);
                }
                catch
                {
                    if(_buffer == null) return; //if the session was disposed by another thread
                    throw;
                }
                resultArrayPos += toCopy;
                _bufferReadPos += toCopy;


                // Compacting here keeps the next chunk's read room at or below the threshold.
                if(_bufferWritePos >= _newBufferThresh && _buffer != null) //first bool represents a possibility of a race condition that it appears there is more data than there really is.  We don't want to clear the buffer unnecessarily early in this incorrect case
                {
                    var oldBuffer = _buffer;

                    // The buffer doubles only when the whole chunk arrived in a single read, it is
                    // below _maxBufferSize and no read failed; the threshold doubles with it, so
                    // 8192/6144 becomes 16384/12288.
                    if(lastReceived == bufferReceived && _bufferLen < _maxBufferSize && streamException == null)
                    {
                        _bufferLen *= 2;
                        if(NetworkStream == null) //if the session was disposed by another thread
                        {
                            break;
                        }
                        var startNew = Stopwatch.GetTimestamp();
                        _buffer    =  new byte[_bufferLen];
                        totalBufferExpandMillis += startNew.GetElapsedMillis();
                        _newBufferThresh   *= 2;
                    }

                    //copy everything up to the coppied data point in the buffer to the new internal buffer

                    var recopyLen = _bufferWritePos - _bufferReadPos;
                    if(_buffer == null) return; //if the session was disposed by another thread
                    try
                    {
                        // Unread surplus moves to index 0; without expansion oldBuffer is _buffer,
                        // and Array.Copy handles the overlapping copy correctly.
                        Array.Copy(oldBuffer, _bufferReadPos, _buffer, 0, recopyLen);
                    }
                    catch
                    {
                        if(_buffer == null) return; //if the session was disposed by another thread
                        throw;
                    }
                    _bufferWritePos = recopyLen;
                    _bufferReadPos = 0;
                }
            }

            if(streamException != null && grandTotalReceived < numBytes && NetworkStream != null)   //the last check is to determine if the session happened to be disposed by another thread while waiting for the stream.   
            {
                // A stored read error is rethrown only if the request is still short, the stream
                // was not nulled by Dispose and the message does not mention disposal.
                if(!(streamException.Message ?? "").ToLower().Contains("disposed"))
                {
                    throw streamException;
                }
            }


        }

        public void Dispose()
        {
            try
            {
                // Errors from flushing and disposing are ignored; nulling both fields afterwards
                // tells reads in progress to stop.
                NetworkStream.Flush();
            }
            catch{}

            try
            {
                NetworkStream.Dispose();
            }
            catch{} //don't care if this doesn't dispose right

            NetworkStream = null;
            _buffer       = null;
        }
    }
}
