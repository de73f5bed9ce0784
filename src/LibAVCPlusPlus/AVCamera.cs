/*
 * Pulls audio over HTTP from the host described by infoConnection and feeds it to playback on a
 * background thread. Start creates or resumes a thread running WorkerThread, which calls Init and
 * retries when it throws. ResponseStream opens the request and lets a reader picked by
 * infoDecode.id_row push raw sample blocks into audioPlayer. It then passes the response to
 * ReadMultipart, which splits octet or multipart bodies into blocks for DecodeAudioFrame. Every
 * read loop polls is_stop_now, which Stop and SuppendThread set and Start clears, and Status
 * reports progress as strings.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using LibAVCPlusPlus.InfoData;
using static FFmpeg.AutoGen.ffmpeg;

namespace LibAVCPlusPlus
{
    public partial class AVCamera
    {
        private InfoDataStream infoDataStream;
        private InfoConnection infoConnection;
        private InfoDecode infoDecode;
        /// <summary>
        /// Worker thread: null until the first Start, and set back to null by Stop, so the next
        /// Start creates a fresh thread instead of resuming one.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Set by Start and cleared by Stop and SuppendThread; WorkerThread keeps retrying only
        /// while it is true, and Start does nothing while it is already true.
        /// </summary>
        public bool is_running;
        /// <summary>
        /// Counts every connection attempt over the object's life; unlike WorkerThread's local
        /// counter, it is never reset here.
        /// </summary>
        public int times_loop;
        /// <summary>
        /// Polled by every read loop and by Find; once set, they end after the current read, which
        /// can still block until the stream delivers data or ends.
        /// </summary>
        public bool is_stop_now;
        public int device_speakers;
        /// <summary>
        /// Receives raw sample blocks from the id_row 5, 6 and 7 readers; none of the methods here
        /// assign it, so it must be set before a stream with those ids is read.
        /// </summary>
        public AudioPlayer audioPlayer;

        private void ResponseStream()
        {
            string url_connect = infoConnection.protocal + "://" + infoConnection.username + ":" + infoConnection.password + "@" + infoConnection.ipordomain + ":" + infoConnection.port + "/" + infoConnection.urlstream;
            HttpWebResponse httpWebResponse;
            HttpWebRequest httpWebRequest;
            httpWebRequest = (HttpWebRequest)WebRequest.Create(url_connect);
            httpWebRequest.Credentials = new NetworkCredential(infoConnection.username, infoConnection.password);
            if (httpWebRequest.Method == "POST")
            {
                // Create the http authentication header
                string login = infoConnection.username;
                string pass = infoConnection.password;
                string merge = String.Format("{0}:{1}", login, pass);
                merge = Convert.ToBase64String(Encoding.Default.GetBytes(merge));
                httpWebRequest.Headers.Add("Authorization", "Basic " + merge);
            }

            // Blocks until the headers arrive; a connection failure or an error status throws a
            // WebException here and leaves the method, and the readers still skip any status other
            // than 200.
            httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            // Ids 5, 6 and 7 get a reader that hands blocks straight to audioPlayer. Any other id,
            // including the 0 from InfoDecode's parameterless constructor, goes directly to
            // ReadMultipart, which every id reaches in the end.
            switch (infoDecode.id_row)
            {
                case 5:
                    ReadAudioTrendNet5(httpWebResponse);
                    break;
                case 6:
                    ReadAudioTrendNet6(httpWebResponse);
                    break;
                case 7:
                    ReadAudioDLink7(httpWebResponse);
                    break;
                default:
                    break;
            }
            ReadMultipart(httpWebResponse);

            httpWebResponse.Close();
        }

        /// <summary>
        /// Treats the whole body as one continuous stream: each read of up to 512 bytes goes to
        /// DecodeAudioFrame with its byte count, so a frame may be split across reads. The loop
        /// ends when Read returns 0, or when is_stop_now is seen after a block. The response is
        /// closed even when the status is not 200.
        /// </summary>
        private void ReadSimplePart(HttpWebResponse httpWebResponse)
        {
            if (httpWebResponse.StatusCode == HttpStatusCode.OK)
            {
                Stream stream = httpWebResponse.GetResponseStream();
                byte[] buff = new byte[512];
                int bytes;
                // Raised before the stop check, so subscribers see it even when the loop is
                // skipped.
                raise_Status("Deaf");
                if (!is_stop_now)
                    while ((bytes = stream.Read(buff, 0, buff.Length)) > 0)
                    {
                        DecodeAudioFrame(buff, bytes);
                        if (is_stop_now) break;
                    }
            }
            httpWebResponse.Close();
        }

        /// <summary>
        /// Chooses the framing from Content-Type. Exactly "application/octet-stream", with no
        /// parameters, goes to ReadSimplePart; a multipart type containing "mixed" is split on its
        /// boundary; anything else throws. A status other than 200 does nothing here.
        /// </summary>
        private void ReadMultipart(HttpWebResponse httpWebResponse)
        {
            if (httpWebResponse.StatusCode == HttpStatusCode.OK)
            {
                ASCIIEncoding ASCII = new ASCIIEncoding();
                string strType = httpWebResponse.ContentType;

                // The split is only on '/', so "multipart/x-mixed-replace; boundary=b" gives a
                // second element that still holds its parameters, which is why the multipart test
                // uses Contains on the whole string.
                string[] C_type = strType.Split('/');
                if (C_type[0] == "application" && C_type[1] == "octet-stream")
                {
                    ReadSimplePart(httpWebResponse);
                }
                else if (C_type[0] == "multipart" && strType.Contains("mixed"))
                {
                    int b_index;
                    string _boundary;
                    byte[] _boundaryBytes;
                    int _boundary_length;
                    bool bAnalyzed;

                    // Finds "boundary" and then the first '=' after its 8 letters; in
                    // "multipart/mixed; boundary=\"abc\"" the boundary is everything after that
                    // '='.
                    b_index = strType.IndexOf("boundary", 0);
                    if (b_index != -1)
                    {
                        b_index = strType.IndexOf("=", b_index + 8);
                    }

                    if (b_index == -1)
                    {
                        // Boundary not found.
                        ReadSimplePart(httpWebResponse);
                        return;
                    }

                    // Spaces and quotes are trimmed from both ends only, so "\"abc\"" becomes abc;
                    // any parameter written after the boundary stays in the string.
                    _boundary = strType.Substring(b_index + 1);
                    _boundary = _boundary.Trim(' ', '\"');

                    _boundaryBytes = ASCII.GetBytes(_boundary);
                    _boundary_length = _boundaryBytes.Length;
                    bAnalyzed = false;

                    // An empty boundary, as in "boundary=", falls back to ReadSimplePart.
                    if (_boundary_length > 0)
                    {
                        // 1 MiB accumulation buffer; each read appends up to 1024 bytes at
                        // totalWrite, and consumed parts are shifted out, so totalWrite drops back
                        // after each boundary.
                        int size_buffer = 1048576;
                        int pos1, totalWrite, rb, pos2, pos3;
                        int bytes = 0;
                        Stream stream = httpWebResponse.GetResponseStream();

                        byte[] buffer = new byte[size_buffer];
                        // CR LF CR LF, the blank line that ends a part's headers.
                        byte[] EndPattern = new byte[4] { 13, 10, 13, 10 };

                        // pos1 is where the current part's header end was found, pos2 where the
                        // next search starts, and totalWrite the number of bytes held. over is the
                        // state: 1 while looking for the header end, 2 while looking for the
                        // closing boundary.
                        pos1 = -1;
                        pos2 = 0;
                        totalWrite = 0;

                        int over = 1;


                        raise_Status("Deaf");
                        if (!is_stop_now)
                            do
                            {
                                if (totalWrite > size_buffer - 1024) { pos2 = 0; }
                                rb = stream.Read(buffer, totalWrite, 1024);
                                // A zero-byte read means the server ended the body; the exception
                                // propagates out through ResponseStream.
                                if (rb == 0)
                                {
                                    throw new ApplicationException();
                                }

                                totalWrite += rb;
                                bytes = rb + bytes;

                                // Runs once, on the first occurrence of the boundary in the data.
                                if (_boundary_length != 0 && bAnalyzed == false)
                                {
                                    pos2 = Find(buffer, _boundaryBytes, 0, bytes);
                                    if (pos2 == -1)
                                    {
                                        continue; /* not find */
                                    }
                                    else
                                    {
                                        // Walks back from the match to the start of its line and
                                        // prepends those bytes, so the marker used from then on is
                                        // the whole delimiter line: a line "--abc" with header
                                        // boundary abc turns the pattern into "--abc".
                                        int _index = pos2 - 1;
                                        if (_index >= 0)
                                        {
                                            while (true)
                                            {
                                                byte b = buffer[_index];
                                                if (b == 10 || b == 13) break;
                                                _boundary = (char)b + _boundary;

                                                _index = _index - 1;
                                                if (_index < 0) break;
                                            }
                                        }


                                        _boundaryBytes = ASCII.GetBytes(_boundary);
                                        _boundary_length = _boundaryBytes.Length;

                                        bAnalyzed = true;
                                    }

                                }

                                Find(buffer, ASCII.GetBytes("Content-Length:"), 0, bytes);

                                // State 1: look for the blank line from pos2; once it is found,
                                // pos2 moves 4 bytes past it to the first body byte, and bytes
                                // becomes the count held after that point.
                                if (over == 1)
                                {
                                    if (bytes < 4) continue;
                                    pos1 = Find(buffer, EndPattern, pos2, bytes);
                                    if (pos1 != -1)
                                    {
                                        pos2 = pos1 + 4;
                                        bytes = totalWrite - pos2;
                                        over = 2;
                                    }
                                    else
                                    {
                                        pos2 = totalWrite - bytes;
                                        bytes = pos2;
                                        continue; /* not yet find end pattern */
                                    }
                                }

                                if (over != 2) continue;

                                // State 2: search the bytes held after pos2 for the next boundary,
                                // cutting at most one part per pass before going back to state 1.
                                while (true)
                                {
                                    if (bytes == 0)
                                    {
                                        break;
                                    }
                                    // Too few bytes to hold a boundary, so the next read is
                                    // awaited.
                                    if (bytes < _boundary_length)
                                    {
                                        break;
                                    }

                                    byte[] _need_find;
                                    if (_boundary_length != 0)
                                        _need_find = _boundaryBytes;
                                    else
                                        _need_find = EndPattern;


                                    pos3 = Find(buffer, _need_find, pos2, bytes);
                                    if (pos3 != -1)
                                    {
                                        // The body length leaves out the 2 bytes just before the
                                        // boundary, the line break that precedes it: pos1 100
                                        // (body starting at 104) and a boundary at 300 give 194
                                        // bytes, indices 104 to 297.
                                        int content_length = (pos3 - pos1 - 6);


                                        MemoryStream memoryStream = new MemoryStream();
                                        memoryStream.Write(buffer, pos1 + 4, content_length);
                                        // GetBuffer returns the whole underlying array, which can
                                        // be longer than what was written, so content_length tells
                                        // DecodeAudioFrame how much of it is valid.
                                        byte[] bufferRaw = memoryStream.GetBuffer();
                                        DecodeAudioFrame(bufferRaw, content_length);


                                        // Everything after the boundary moves to the front of the
                                        // buffer, so the next part's headers start at index 0 and
                                        // the search restarts there in state 1.
                                        int _pos = pos3 + _boundary_length;
                                        bytes = totalWrite - _pos;

                                        Array.Copy(buffer, _pos, buffer, 0, bytes);
                                        totalWrite = bytes;

                                        pos2 = 0;
                                        over = 1;
                                    }
                                    else
                                    {
                                        // No boundary yet: keep the last boundary-length-minus-one
                                        // bytes as the next search window, so a boundary split
                                        // across two reads is found once the rest arrives.
                                        if (_boundary_length != 0)
                                        {
                                            bytes = _boundary_length - 1;
                                            pos2 = totalWrite - bytes;
                                        }
                                        else
                                        {
                                            bytes = 0;
                                            pos2 = totalWrite;
                                        }
                                    }

                                    if (totalWrite >= 2048)
                                        ReadSimplePart(httpWebResponse);

                                    if (over != 2) break;
                                }

                            } while (!is_stop_now);

                        httpWebResponse.Close();
                    }
                    else
                    {
                        ReadSimplePart(httpWebResponse);
                        return;
                    }



                }
                else
                {
                    throw new Exception("Invalid content type.");
                }
            }
        }

        /// <summary>
        /// Reads frames that each have a 40-byte header, whose bytes 8 to 11 hold the payload
        /// length as an Int32 in machine byte order; the payload after the header goes to
        /// audioPlayer. Data builds up in a 1 MiB buffer and each complete frame is shifted out, so
        /// a partial frame waits for later reads. Reading stops when the body ends or is_stop_now
        /// is set.
        /// </summary>
        private void ReadAudioTrendNet6(HttpWebResponse httpWebResponse)
        {
            if (httpWebResponse.StatusCode == HttpStatusCode.OK)
            {
                raise_Status("Deaf");

                // True once the current frame's length has been read; reset after that frame is
                // played.
                bool find = false;
                int count_bytes_get_audio = 0;
                byte[] bufferTemp = new byte[1048576];
                int bytes_write = 0;

                Stream stream = httpWebResponse.GetResponseStream();
                byte[] read = new byte[1024];
                int bytes = 0;
                if (!is_stop_now)
                    while (!is_stop_now)
                    {
                        bytes = stream.Read(read, 0, read.Length);
                        if (bytes == 0)
                        {
                            break;
                        }

                        Array.Copy(read, 0, bufferTemp, bytes_write, bytes);
                        bytes_write = bytes + bytes_write;

                        // play every whole frame that has come in
                        while (bytes_write >= 12)
                        {
                            if (find == false)
                            {
                                find = true;

                                // Needs the 12 bytes the loop guards for: bytes 8..11 = 0x40 0x01
                                // 0 0 on a little-endian machine give 320.
                                count_bytes_get_audio = BitConverter.ToInt32(bufferTemp, 8);

                            }
                            else
                            {

                                // Strictly more than header plus payload must be held, so a frame
                                // plays only once at least one byte of the next one is in. A
                                // length of 320 needs 361 bytes; bytes 40..359 are played and the
                                // rest is shifted down.
                                if (bytes_write > count_bytes_get_audio + 40)
                                {
                                    byte[] buffer = new byte[count_bytes_get_audio];
                                    Array.Copy(bufferTemp, 40, buffer, 0, count_bytes_get_audio);
                                    audioPlayer.AddSampleBuffer(buffer);

                                    int new_bytes_write;
                                    new_bytes_write = bytes_write - count_bytes_get_audio - 40;
                                    Array.Copy(bufferTemp, count_bytes_get_audio + 40, bufferTemp, 0, new_bytes_write);
                                    bytes_write = new_bytes_write;
                                    find = false;
                                }
                                else break;
                            }
                        }

                    }
            }
            httpWebResponse.Close();
        }

        /// <summary>
        /// Reads parts separated by the fixed marker "myboundary", or "--myboundary" when the body
        /// starts with "--". Each part has a header ending in CR LF CR LF, followed by 28 more
        /// bytes and then the samples. The first read only chooses the marker and notes the header
        /// end, and at most one part is cut per read after that. Each part's samples go to
        /// audioPlayer, and the data after the marker moves to the front of the buffer.
        /// </summary>
        private void ReadAudioTrendNet5(HttpWebResponse httpWebResponse)
        {
            if (httpWebResponse.StatusCode == HttpStatusCode.OK)
            {
                raise_Status("Deaf");

                Stream stream = httpWebResponse.GetResponseStream();

                byte[] read = new byte[1024];
                byte[] bufferTemp = new byte[1048576];
                int bytes_write = 0;
                bool find = false;

                byte[] Boundary = System.Text.Encoding.UTF8.GetBytes("myboundary");
                byte[] EndPattern = System.Text.Encoding.UTF8.GetBytes("\r\n\r\n");

                int pos1 = -1;
                int pos2 = -1;

                if (!is_stop_now)
                    while (!is_stop_now)
                    {
                        int bytes = stream.Read(read, 0, read.Length);
                        if (bytes <= 0)
                        {
                            break;
                        }

                        Array.Copy(read, 0, bufferTemp, bytes_write, bytes);
                        bytes_write = bytes + bytes_write;
                        if (!find)
                        {
                            find = true;
                            // The marker is chosen from how the very first received chunk begins.
                            string s = Encoding.UTF8.GetString(bufferTemp, 0, bytes_write);
                            if (s.StartsWith("--"))
                            {
                                Boundary = System.Text.Encoding.UTF8.GetBytes("--myboundary");
                            }
                            else
                            {
                                Boundary = System.Text.Encoding.UTF8.GetBytes("myboundary");
                            }

                            if (pos1 == -1)
                            {
                                pos1 = Find2(bufferTemp, bytes_write, EndPattern);
                            }
                        }
                        else
                        {
                            if (pos1 == -1)
                            {
                                pos1 = Find2(bufferTemp, bytes_write, EndPattern);
                                if (pos1 == -1)
                                {
                                    // not find
                                    continue;
                                }
                            }

                            // Moves the header end to index 0, so from here pos1 is 0 and the body
                            // starts at EndPattern.Length.
                            if (pos1 != 0)
                            {// Copy EndPattern remaining to begin
                                int countCopy = bytes_write - pos1;
                                Array.Copy(bufferTemp, pos1, bufferTemp, 0, countCopy);
                                bytes_write = countCopy;
                                pos1 = 0;
                            }

                            if (pos2 == -1)
                            {
                                pos2 = Find2(bufferTemp, bytes_write, Boundary);
                                if (pos2 == -1)
                                {
                                    continue;
                                }
                            }


                            // A marker at pos2 352 copies bytes 4..351 (348 bytes); the first 28
                            // are dropped and 320 bytes are played.
                            int index_copy_start = EndPattern.Length + pos1;
                            int countGetBoundary = pos2 - index_copy_start;

                            byte[] buffer = new byte[countGetBoundary];
                            Array.Copy(bufferTemp, index_copy_start, buffer, 0, countGetBoundary);

                            /* remove header info */
                            int buff_length = buffer.Length - 28;
                            byte[] bufferAudio = new byte[buff_length];
                            Array.Copy(buffer, 28, bufferAudio, 0, buff_length);

                            /* play audio */
                            audioPlayer.AddSampleBuffer(bufferAudio);

                            // Keeps only the bytes after the marker, and resets both positions, so
                            // the next header end and marker are searched anew.
                            int count_copy_end = Boundary.Length + pos2;
                            int bytes_remaining = bytes_write - pos2;

                            // copy data remaining
                            Array.Copy(bufferTemp, count_copy_end, bufferTemp, 0, bytes_remaining - Boundary.Length);

                            bytes_write = bytes_remaining - Boundary.Length;

                            // get first pattern
                            pos1 = -1;
                            pos2 = -1;
                        }

                    }
            }
            httpWebResponse.Close();
        }

        /// <summary>
        /// Passes each read of up to 1024 bytes to audioPlayer as it arrives, with no framing,
        /// copying it into a new array so the read buffer can be reused.
        /// </summary>
        private void ReadAudioDLink7(HttpWebResponse httpWebResponse)
        {
            if (httpWebResponse.StatusCode == HttpStatusCode.OK)
            {
                raise_Status("Deaf");
                Stream stream = httpWebResponse.GetResponseStream();
                byte[] read = new byte[1024];
                if (!is_stop_now)
                    while (!is_stop_now)
                    {
                        int bytes = stream.Read(read, 0, read.Length);
                        if (bytes == 0)
                        {
                            break;
                        }

                        byte[] buffer = new byte[bytes];
                        Array.Copy(read, 0, buffer, 0, bytes);

                        /* play audio */
                        audioPlayer.AddSampleBuffer(buffer);

                    }
            }
            httpWebResponse.Close();
        }

        /// <summary>
        /// Returns the index of the first match of _Needle that starts within [_StartIndex,
        /// _StartIndex + _SourceLength - _NeedleLen], or -1. It jumps to each occurrence of the
        /// needle's first byte with Array.IndexOf and compares the rest. After a mismatch the
        /// window restarts one past that byte: start 0 and length 100 with a failed candidate at 10
        /// give start 11 and length 89. A set is_stop_now also gives -1.
        /// </summary>
        private int Find(byte[] _Array, byte[] _Needle, int _StartIndex, int _SourceLength)
        {
            int pos;
            int _NeedleLen = _Needle.Length;
            while (!is_stop_now)
            {
                // The window can't hold the needle; an empty window ends up here too.
                if (_SourceLength < _NeedleLen) { break; }
                pos = Array.IndexOf<byte>(_Array, _Needle[0], _StartIndex, _SourceLength - _NeedleLen + 1);
                if (pos == -1) { break; }

                int i;
                for (i = 0; i < _NeedleLen; i++)
                {
                    if (_Array[i + pos] != _Needle[i]) { break; }
                }
                if (i == _NeedleLen) { return pos; }
                _SourceLength = _StartIndex - pos + _SourceLength - 1;
                _StartIndex = pos + 1;

            }
            return -1;
        }

        /// <summary>
        /// Returns the first index j, counting up from 0 to buffer_len_find - search.Length - 1, at
        /// which search occurs, or -1. With buffer_len_find 10 and a 4-byte pattern, starts 0 to 5
        /// are tried, so a match ending on the last byte isn't reported. Scanning always begins at
        /// the buffer's start.
        /// </summary>
        private int Find2(byte[] buffer, int buffer_len_find, byte[] search)
        {
            int i;
            int search_length = search.Length;
            int BufferSearch = buffer_len_find - search_length;
            if (0 < BufferSearch)
            {
                byte b = search[0];

                for (int j = 0; j < BufferSearch; j++)
                {
                    if (buffer[j] == b)
                    {
                        i = 1;
                        if (!is_stop_now)
                            for (; i < search_length && buffer[i + j] == search[i]; i++) ;

                        if (i == search_length)
                        {
                            return j;
                        }

                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Keeps the connection and decode settings by reference and calls FFmpeg's
        /// avformat_network_init; nothing is connected here.
        /// </summary>
        public AVCamera(InfoConnection infoConnection, InfoDecode infoDecode)
        {
            this.infoConnection = infoConnection;
            this.infoDecode = infoDecode;
            avformat_network_init();

        }


        /// <summary>
        /// Carries progress strings: "Deaf" when a reader starts, fixed strings from Start, Stop
        /// and SuppendThread, and from WorkerThread a string holding the exception.
        /// </summary>
        public event StatusEventHandler Status;

        public delegate void StatusEventHandler(string messageStatus);

        protected void raise_Status(string messageStatus)
        {
            // The delegate is copied first, so a subscriber leaving between the null test and the
            // call can't cause a call on null.
            StatusEventHandler handler = Status;
            if (handler != null) handler(messageStatus);
        }

        /// <summary>
        /// Calls Init until it returns normally, then ends. Each exception is logged and reported
        /// through Status; attempts 1 to 3 are followed by a 5-second wait, and the 4th failure
        /// (maxTimes 4) calls Stop and ends the loop. A Stop from another thread clears is_running,
        /// so no new attempt starts after the current one.
        /// </summary>
        public void WorkerThread()
        {
            int maxTimes = 0;

            while (is_running == true)
            {
                try
                {
                    maxTimes++;
                    times_loop++;

                    Init();

                    break;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Try connect times: ALL" + maxTimes + ex.Message);
                    string mgCamera = "((<x>))" + ex;
                    raise_Status(mgCamera);
                    if (maxTimes > 3)
                    {
                        Stop();
                        break;
                    }
                    else
                    {
                        Thread.Sleep(5000);
                    }
                }
            }
        }

        /// <summary>
        /// Records the speaker device even when already running, but only a stopped instance
        /// starts. It clears is_stop_now before setting is_running, so the read loops don't exit at
        /// once. It then creates the thread on first use, or resumes the one SuppendThread left
        /// suspended.
        /// </summary>
        public void Start(int device_speakers)
        {
            this.device_speakers = device_speakers;

            if (is_running == false)
            {
                is_stop_now = false;
                is_running = true;
                raise_Status("((<>))");
                if (thread == null)
                {
                    ThreadStart myThreadDelegate = new ThreadStart(WorkerThread);
                    thread = new Thread(myThreadDelegate);
                    thread.Start();
                }
                else
                {
                    ResumeThread();
                }
            }
        }

        /// <summary>
        /// Sets is_stop_now first so the loops see it, reports status, then aborts the worker and
        /// drops it, so the next Start makes a new thread.
        /// </summary>
        public void Stop()
        {
            is_stop_now = true;
            raise_Status("((<x>))");
            raise_Status("Listen");
            is_running = false;
            if (thread != null)
            {
                thread.Abort();
                thread = null;
            }
        }

        /// <summary>
        /// Like Stop, but keeps the thread object: the flags are cleared and the thread is
        /// suspended if it is running or blocked, so Start can resume it later. Does nothing when
        /// not running; when running, it expects thread to be non-null.
        /// </summary>
        public void SuppendThread()
        {
            if (is_running)
            {
                is_stop_now = true;
                raise_Status("((<x>))");
                raise_Status("Listen");
                is_running = false;

                if (thread.ThreadState == System.Threading.ThreadState.Running || thread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                {
                    thread.Suspend();
                }
            }
        }

        /// <summary>
        /// Resumes only a suspended thread; a thread in any other state is left as it is.
        /// </summary>
        public void ResumeThread()
        {
            if (thread.ThreadState == System.Threading.ThreadState.Suspended)
            {
                thread.Resume();
            }
        }


    }
}
