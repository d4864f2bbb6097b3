/*
 * Runs a local helper that listens on loopback for length-prefixed text commands and answers each
 * `getfile` request with file bytes, either read from disk or fetched from a remote base URL. An
 * `initmd5` command downloads a compressed MD5 list once into `serverMD5Map` and fills
 * `localMD5Map` from the saved `updatelist.dat`, or from the same download when that file is
 * absent. `FileLoader` compares the two maps to decide whether a file on disk is stale. After a
 * fetch it writes the file and copies the server MD5 into the local map, raising `localmd5Change`.
 * A background thread persists the local map once a minute when that flag is set. A second
 * listener serves a cross-domain policy document, and a counter of open client connections drives
 * a 15-second exit check once it drops to zero.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.Timers;
using System.Diagnostics;
using System.Reflection;

namespace dcjhelper
{
    class Program
    {
        /// <summary>
        /// Local MD5 list file name; `saveMD5File` also derives `.tmp`, `.zlib` and `.txt`
        /// companions from it.
        /// </summary>
        public static string MD5FILE_NAME = "updatelist.dat";

        /// <summary>
        /// 客户端发送来加载资源命令
        /// </summary>
        static string CMD_GETFILE = "getfile";
        /// <summary>
        /// 客户端发送来加载md5列表命令
        /// </summary>
        static string CMD_INITMD5 = "initmd5";




        static Socket serverSocket;
        static Socket securitySocket;
        /// <summary>
        /// 监听端口号
        /// </summary>
        static int myPort = 8484;
        /// <summary>
        /// 安全策略监听端口
        /// </summary>
        static int securityPort = 8585;

        /// <summary>
        /// 本地md5保存
        /// </summary>
        public static Hashtable localMD5Map = null;
        /// <summary>
        /// 服务器md5保存
        /// </summary>
        public static Hashtable serverMD5Map = null;
        /// <summary>
        /// md5文件是否有修改
        /// </summary>
        public static object localmd5Change = false;
        /// <summary>
        /// Held by the save thread while it checks and resets `localmd5Change`, and by
        /// `updateFileMD5` while it sets the flag, so the two threads take turns on it.
        /// </summary>
        public static object localmd5ChangeLock = new object();
        /// <summary>
        /// md5列表服务器地址
        /// </summary>
        public static string updatelisturl = null;

        /// <summary>
        /// 当前在线数
        /// </summary>
        static object runCount = 0;
        /// <summary>
        /// Guards `runCount`, which `ReceiveMessage` raises on entry and lowers on exit from any
        /// client thread.
        /// </summary>
        static object runCountLock = new object();

        /// <summary>
        /// md5是否加载完成
        /// </summary>
        static object isMD5Loaded = false;
        static object md5LoadLock = new object();

        /// <summary>
        /// Fires every 15 seconds once started; `ReceiveMessage` starts it when the last client
        /// disconnects, and the handler exits only if the count is still zero at that tick.
        /// </summary>
        static System.Timers.Timer checkExitTime = new System.Timers.Timer(15000);
        

        /// <summary>
        /// Sets up the listeners and worker threads and then returns; the threads are created as
        /// foreground threads, so the process keeps running after `Main` ends.
        /// </summary>
        static void Main(string[] args)
        {
          
            try
            {
                // Clears the previous run's log so `debugLog.txt` only holds this session; a
                // failure such as a locked file is ignored.
                File.Delete("debugLog.txt");
            }
            catch (Exception e)
            {
            }
            // Nulling the default proxy makes later `WebClient` and `WebRequest` calls connect
            // directly instead of through the system proxy.
            WebRequest.DefaultWebProxy = null;

           

            // A second copy started from the same executable path quits here, before it tries to
            // bind the ports the first copy holds.
            if (!RunOne())
            {
                return;
            }
            OutputDebugLog("启动成功");

            // Both listeners bind to loopback only, so only processes on this machine can connect.
            IPAddress serverip = IPAddress.Parse("127.0.0.1");
            try
            {
                serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                serverSocket.Bind(new IPEndPoint(serverip, myPort));
                serverSocket.Listen(255);
            } 
            catch(Exception e)
            {
                OutputDebugLog("启动监听失败");
                return;
            }
            OutputDebugLog("监听成功");

            Console.WriteLine("大裁决帮手v0.1");
            Console.WriteLine("启动监听{0}成功", serverSocket.LocalEndPoint.ToString());
            // Each accepted command connection gets its own thread, started from the accept loop
            // in `ListenClientConnect`.
            System.Threading.Thread myserverThread = new System.Threading.Thread(new System.Threading.ThreadStart(ListenClientConnect));
            myserverThread.Start();
            OutputDebugLog("启动等待监听");

            // Binding is not wrapped in try here, so a failure on the policy port throws out of
            // `Main` after the command listener thread has already started.
            securitySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            securitySocket.Bind(new IPEndPoint(serverip, securityPort));
            securitySocket.Listen(10);
            System.Threading.Thread securityThread = new System.Threading.Thread(new System.Threading.ThreadStart(ListenSecurityConnect));
            securityThread.Start();
            OutputDebugLog("启动安全策略监听");

            // Periodic persistence of the local MD5 map runs on its own thread, independent of
            // client traffic.
            System.Threading.Thread saveMD5tickThread = new System.Threading.Thread(new System.Threading.ThreadStart(tickSaveMD5list));
            saveMD5tickThread.Start();
            OutputDebugLog("启动MD5保存");

            // Only attaches the handler; the timer is started from `ReceiveMessage` when the
            // connection count reaches zero.
            checkExitTime.Elapsed += new ElapsedEventHandler(checkExitTime_Elapsed);
           
        }

        /// <summary>
        /// Timer callback: terminates the whole process if no client reconnected since the timer
        /// was started; taking the lock keeps this check from interleaving with a count change.
        /// </summary>
        public static void checkExitTime_Elapsed(object source, ElapsedEventArgs e)
        {
            lock (runCountLock)
            {
                if ((int)runCount <= 0)
                {
                    Environment.Exit(0);
                }   
            }
            
        }

        /// <summary>
        /// Returns false when another process with the same process name runs from the same
        /// executable path, so copies started from different folders can run side by side.
        /// </summary>
        static bool RunOne()
        {
            Process currentProcess = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

            foreach (Process process in processes)
            {
                if (process.Id != currentProcess.Id)
                {
                    // The assembly location is normalised to backslashes before comparing it with
                    // the other process's main module path.
                    if (Assembly.GetExecutingAssembly().Location.Replace("/", "\\") ==
                           process.MainModule.FileName)
                    {
                        return false;
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// 定时器保存MD5
        /// </summary>
        static void tickSaveMD5list()
        {
            // Wakes every 60 seconds; while the MD5 list is not loaded the check is skipped, and
            // once loaded a pending change is written and the flag cleared, both under
            // `localmd5ChangeLock`.
            while (true)
            {
                Thread.Sleep(60 * 1000);
                lock (localmd5ChangeLock)
                {
                    // Reads `isMD5Loaded` under a lock so the flag set at the end of
                    // `downloadMD5list` is seen; `continue` returns to the sleep without saving.
                    lock(isMD5Loaded)
                    {
                        if(!(bool)isMD5Loaded)
                        {
                            continue;
                        }
                    }
                    
                    // `localmd5Change` holds the string `"1"` after `updateFileMD5` marks a
                    // change, and `"0"` after a save.
                    if (localmd5Change == "1")
                    {
                        saveMD5File();
                        localmd5Change = "0";
                    }
                }

            }
        }



        /// <summary>
        /// Serves one policy document per connection: it waits for one receive of up to 1024 bytes
        /// (contents unused), replies, and closes the socket whether or not the send failed.
        /// </summary>
        static void ListenSecurityConnect()
        {
            byte[] buff = new byte[1024];
            while (true)
            {
                Socket securityClientSocket = securitySocket.Accept();
                try
                {
                    // The request bytes are only awaited, never parsed; any request gets the same
                    // reply.
                    securityClientSocket.Receive(buff);
                    SendCrossdomain(securityClientSocket);
                    Console.WriteLine("发送安全文件{0}！", securityClientSocket.RemoteEndPoint.ToString());
                    OutputDebugLog("发送安全文件");
                }
                catch (Exception e)
                {
                }
                securityClientSocket.Close();
            }
        }


        /// <summary>
        /// 监听客户端连接
        /// </summary>
        static void ListenClientConnect()
        {
            while (true)
            {
                // Blocks until a client connects; the socket is handed to the thread and is owned
                // and closed there.
                Socket myClientSocket = serverSocket.Accept();
                Thread thread = new Thread(ReceiveMessage);
                thread.Start(myClientSocket);
                OutputDebugLog("启动一个客户端");
                Console.WriteLine("客户端{0}连接成功", myClientSocket.RemoteEndPoint.ToString());
            }
        }
        ///<summary>
        ///发送安全策略文件
        ///</summary>
        ///<param name="myClientSocket"></param>
        static void SendCrossdomain(Socket myClientSocket)
        {
            // The policy allows any domain to connect to the command port only, and the trailing
            // zero byte terminates the XML on the wire.
            string sFile = "<?xml version=\"1.0\"?><cross-domain-policy><site-control permitted-cross-domain-policies=\"all\"/><allow-access-from domain=\"*\" to-ports=\"" + myPort + "\"/></cross-domain-policy>" + '\0';
            if (myClientSocket != null)
            {
                myClientSocket.Send(Encoding.UTF8.GetBytes(sFile));
            }
        }

        /// <summary>
        /// 接收客户端消息
        /// </summary>
        /// <param name="clientSocket">客户端的Socket</param>
        static void ReceiveMessage(object clientSocket)
        {
           
            // The buffer starts at 1024 bytes and is only ever enlarged, so it is reused across
            // messages on this connection.
            byte[] resultMsg = new byte[1024];
            Socket acceptSocket = (Socket)clientSocket;
            // One `FileLoader` per connection, so every reply it sends goes back to this client's
            // socket.
            FileLoader loader = new FileLoader(acceptSocket);
            
            //读取包头长度
            int headLeng = 4;
            int currentPosition = 0;
            int receiveCount;


            //计算器增加
            lock (runCountLock)
            {
                // Counted once per connection thread; the matching decrement after the loop runs
                // on both normal close and errors.
                runCount = (int)runCount + 1;
            }

            while (true)
            {
                try
                {
                    // Reads only what is still missing from the current frame: first 4 header
                    // bytes, then `headLeng` body bytes, so one read never consumes bytes of the
                    // next frame.
                    receiveCount = acceptSocket.Receive(resultMsg, currentPosition, headLeng - currentPosition, SocketFlags.None);
                    currentPosition += receiveCount;
                    if (receiveCount == 0)
                    {
                        Console.WriteLine("客户端{0}断开连接", acceptSocket.RemoteEndPoint.ToString());
                        OutputDebugLog("客户端断开连接");
                        break;
                    }
                    
                    // A complete 4-byte header is read as a native-endian Int32 body length. For
                    // example, bytes `14 00 00 00` on little-endian give 20, so the next 20 bytes
                    // form the command, and the buffer stays at 1024 since that is larger.
                    if (headLeng == 4 && currentPosition == 4)
                    {
                        headLeng = BitConverter.ToInt32(resultMsg, 0);
                        // Grows the buffer only when a body exceeds its current size, such as a
                        // 3000-byte command resizing it to 3000.
                        Array.Resize(ref resultMsg, Math.Max(resultMsg.Length, headLeng));
                        currentPosition = 0;
                        continue;
                    }

                    // The body is still partial; the loop goes back to read the remainder.
                    if (headLeng > currentPosition)
                    {
                        continue;
                    }
                    
                    // A full body has arrived; the header state is reset before dispatch so the
                    // next read starts a new frame.
                    string result = Encoding.UTF8.GetString(resultMsg, 0, headLeng);
                    headLeng = 4;
                    currentPosition = 0;

                    // Commands are comma-separated, such as `getfile,<relative path>,<base url>`
                    // or `initmd5,<list url>`; any other command name or field count is silently
                    // ignored.
                    string[] arr = result.Split(',');
                    if (arr[0] == CMD_GETFILE && arr.Length == 3)
                    {
                        Console.WriteLine("{0}请求加载资源{1}", acceptSocket.RemoteEndPoint.ToString(), arr[1]);
                        OutputDebugLog("请求加载资源" + arr[1]);
                        loader.GetFileData(arr[1], arr[2]);
                    }
                    else if (arr[0] == CMD_INITMD5 && arr.Length == 2)
                    {
                        // Only the first `initmd5` across all clients triggers a download; later
                        // ones see a non-null `serverMD5Map` and do nothing, and the lock makes
                        // concurrent first requests wait rather than download twice.
                        lock (md5LoadLock)
                        {
                            if (serverMD5Map == null)
                            {
                                updatelisturl = arr[1];
                                downloadMD5list();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    OutputDebugLog(e.Message);
                    // On any error, including a failed MD5 download, the connection is shut down
                    // and closed, and the loop ends.
                    try
                    {
                        acceptSocket.Shutdown(SocketShutdown.Both);
                        acceptSocket.Close();
                    }
                    catch (Exception erre)
                    {

                    }
                    break;
                }
            }
            lock (runCountLock)
            {
                // When this was the last open connection, the exit timer starts; a client
                // connecting within 15 seconds keeps the process alive, since the handler checks
                // the count again.
                runCount = (int)runCount - 1;
                if ((int)runCount == 0)
                {
                    checkExitTime.Start();
                }  
            }


        }


        private static int timeGetTime()
        {
            // Masking off the sign bit keeps the tick count non-negative after
            // `Environment.TickCount` wraps past `Int32.MaxValue`; the value is only used for the
            // elapsed-time logs.
            return Environment.TickCount & Int32.MaxValue;
        }

        /// <summary>
        /// 下载服务器md5
        /// </summary>
        static void downloadMD5list()
        {

            string url = updatelisturl;
            Console.WriteLine("{开始加载md5list列表...");
            OutputDebugLog("{开始加载md5list列表...");
            WebClient downClient = new WebClient();
            int curtime = timeGetTime();
            byte[] data;
            // A failed download is retried once; a second failure throws to the caller's catch in
            // `ReceiveMessage`.
            try
            {
                data = downClient.DownloadData(url);
            }
            catch(Exception e)
            {
                data = downClient.DownloadData(url);
            }
            Console.WriteLine("下载MD5耗时:" + (timeGetTime() - curtime));
            OutputDebugLog("下载MD5耗时:" + (timeGetTime() - curtime));
            // Both maps are replaced with fresh synchronized tables before loading, so other
            // threads reading them through `FileLoader` go through the synchronized wrapper.
            serverMD5Map = Hashtable.Synchronized(new Hashtable());
            localMD5Map = Hashtable.Synchronized(new Hashtable());
            //读取服务器上MD5等

            curtime = timeGetTime();
            loadmd5List(data, serverMD5Map);
            Console.WriteLine("加载serverMD5耗时:" + (timeGetTime() - curtime));
            OutputDebugLog("加载serverMD5耗时:" + (timeGetTime() - curtime));

            //读取本地MD5替换
            if (File.Exists(MD5FILE_NAME))
            {
                // An existing local list file wins, so MD5s recorded for files fetched in earlier
                // runs are kept.
                curtime = timeGetTime();
                loadmd5List(MD5FILE_NAME, localMD5Map);
                Console.WriteLine("加载localMD5耗时:" + (timeGetTime() - curtime));
                OutputDebugLog("加载localMD5耗时:" + (timeGetTime() - curtime));
            }
            else
            {
                // With no local file, the local map starts as a copy of the server list, and the
                // raw compressed download is saved as the local file in the same format
                // `loadmd5List(string, ...)` reads.
                curtime = timeGetTime();
                loadmd5List(data, localMD5Map);
                Console.WriteLine("加载localMD5耗时:" + (timeGetTime() - curtime));
                OutputDebugLog("加载localMD5耗时:" + (timeGetTime() - curtime));
                //这个时候保存一下MD5
                FileStream files = new FileStream(MD5FILE_NAME, System.IO.FileMode.Create);
                // Disposing the writer also closes `files`; the following `Close` call runs on an
                // already closed stream.
                using (BinaryWriter w = new BinaryWriter(files))
                {
                    w.Write(data, 0, data.Length);
                }
                files.Close();
            }
            // Set last, so the save thread only persists once both maps are fully built.
            lock (isMD5Loaded)
            {
                isMD5Loaded = true;
            }
            Console.WriteLine("加载md5list列表完成.");
            OutputDebugLog("加载md5list列表完成.");
        }


        /// <summary>
        /// 从zlib中读取md5列表
        /// </summary>
        /// <param name="data"></param>
        /// <param name="table"></param>
        static void loadmd5List(byte[] data, Hashtable table)
        {
           
            // Copies the downloaded bytes into a stream rewound to its start so the `ZInputStream`
            // overload can decode them from the beginning.
            MemoryStream ms = new MemoryStream();
            ms.Write(data, 0, data.Length);
            ms.Position = 0;
            
            ZInputStream ZIn = new ZInputStream(ms);
           
            loadmd5List(ZIn, table);
            ZIn.Close();


        }


        /// <summary>
        /// 从zlib中读取md5列表
        /// </summary>
        /// <param name="inFile"></param>
        /// <param name="table"></param>
        static void loadmd5List(string inFile, Hashtable table)
        {
            // Opens the saved list read-only and passes it through the same `ZInputStream`
            // decoding path as the download.
            FileStream inFileStream = System.IO.File.Open(inFile, FileMode.Open, FileAccess.Read);
            ZInputStream ZIn = new ZInputStream(inFileStream);

            loadmd5List(ZIn, table);
            ZIn.Close();


        }
        /// <summary>
        /// 从zlib中读取md5列表
        /// </summary>
        /// <param name="inZStream"></param>
        /// <param name="table"></param>
        static void loadmd5List(ZInputStream inZStream, Hashtable table)
        {
            // Clears the target first, so a reload replaces entries rather than merging them.
            table.Clear();
            int len = 0;
            MemoryStream ms = new MemoryStream();
            int curtime = timeGetTime();
            // Decodes the whole stream one byte at a time into memory until `Read` returns -1,
            // then parses the buffered bytes.
            while ((len = inZStream.Read()) != -1)
            {
                ms.WriteByte((byte)len);
            }
            int curtime2 = timeGetTime();
            Console.WriteLine("解压耗时:" + (curtime2 - curtime));
            ms.Position = 0;
            byte[] buff = new byte[1024];
            // Each record is a one-byte key length, the UTF-8 key, a one-byte value length, then
            // the UTF-8 value; lengths fit in 0–255, so the 1024-byte buffer always holds one
            // field. For example, `03 'a' 'b' 'c' 02 'x' 'y'` yields key `abc` and value `xy`.
            while (ms.Position < ms.Length)
            {
                //key
                int keyLength = ms.ReadByte();
                // `ReadByte` returns -1 at end of stream, so a record cut short after its last
                // full field ends the parse with an exception from the negative length.
                ms.Read(buff, 0, keyLength);
                string keystr = Encoding.UTF8.GetString(buff, 0, keyLength);
                //value
                int valuelength = ms.ReadByte();
                ms.Read(buff, 0, valuelength);
                string valuestr = Encoding.UTF8.GetString(buff, 0, valuelength);
                // `Hashtable.Add` throws on a repeated key, so a list with a duplicate key aborts
                // the load.
                table.Add(keystr,valuestr);
            }
            Console.WriteLine("解压耗时:" + (curtime2 - curtime));
        }


        
        /// <summary>
        /// 保存本地MD5文件
        /// </summary>
        static void saveMD5File()
        {
            FileStream fs = null;
            try
            {
                // Writes each key and value with `BinaryWriter.Write(string)`, which prefixes a
                // 7-bit encoded length. For strings under 128 UTF-8 bytes that prefix is one byte,
                // the same layout `loadmd5List` reads back.
                if(File.Exists(MD5FILE_NAME +".tmp"))
                {
                    File.Delete(MD5FILE_NAME + ".tmp");
                }
                
                fs = new FileStream(MD5FILE_NAME+".tmp", FileMode.Create);
                using (BinaryWriter w = new BinaryWriter(fs))
                {


                    // Locking `SyncRoot` keeps other threads from changing the synchronized table
                    // while it is enumerated; without it the enumeration could throw.
                    lock (localMD5Map.SyncRoot)
                    {
                        foreach (DictionaryEntry de in localMD5Map)
                        {
                            w.Write(de.Key as String);
                            w.Write(de.Value as String);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            // The plain `.tmp` file is compressed into `.zlib`, which then replaces
            // `updatelist.dat`, so the list file is removed and recreated from a completed
            // compressed copy.
            if (File.Exists(MD5FILE_NAME + ".zlib"))
            {
                File.Delete(MD5FILE_NAME + ".zlib");
            }
            //写完在压缩

          compressFile(MD5FILE_NAME + ".tmp", MD5FILE_NAME + ".zlib");
            // `File.Move` fails if the target exists, hence the delete first.
            if(File.Exists(MD5FILE_NAME))
            {
                File.Delete(MD5FILE_NAME);
            }
            File.Move(MD5FILE_NAME + ".zlib",MD5FILE_NAME);

            //写一份文本格式，方便编辑
            using (StreamWriter w = new StreamWriter(MD5FILE_NAME + ".txt"))
            {
                // Also writes a readable `key,value` line per entry to `updatelist.dat.txt`; that
                // copy is not read back by this code.
                lock (localMD5Map.SyncRoot)
                {
                    foreach (DictionaryEntry de in localMD5Map)
                    {
                        w.Write((de.Key as String) + ",");
                        w.WriteLine(de.Value as String);
                    }
                }
            }
        }


        public static void CopyStream(Stream input, Stream output)
        {
            // Copies in 2000-byte chunks until `Read` returns 0 and then flushes the output;
            // neither stream is closed here.
            byte[] buffer = new byte[2000];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
            output.Flush();

        }

        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="inFile"></param>
        /// <param name="outFile"></param>
        
        static void compressFile(string inFile, string outFile)
        {
           
            // Compresses `inFile` into `outFile` at the default level, creating or truncating the
            // output; all three streams are closed in the finally block even if the copy throws.
            FileStream outFileStream = new FileStream(outFile, FileMode.Create);
            ZOutputStream outZStream = new ZOutputStream(outFileStream, zlibConst.Z_DEFAULT_COMPRESSION);//压缩率

            FileStream inFileStream = new FileStream(inFile, FileMode.Open);
         
            try
            {
                CopyStream(inFileStream, outZStream);
            }
            finally
            {
                outZStream.Close();
                outFileStream.Close();
               
                inFileStream.Close();
            }
        }
        static object logLock = new object();
        public static void OutputDebugLog(string info)
        {

            // One shared lock serialises log writes from all threads; the file is opened in append
            // mode per call and each line is prefixed with the local time.
            lock (logLock)
            {
                using (StreamWriter w = new StreamWriter("debugLog.txt", true))
                {

                    info = DateTime.Now.ToLongTimeString() + "  " + info;
                    w.WriteLine(info);
                }
            }

        }
    }

    /// <summary>
    /// Handles `getfile` requests for one client socket: it validates the path, serves it from disk
    /// when fresh, or fetches it asynchronously and caches it on disk.
    /// </summary>
    class FileLoader
    {
        /// <summary>
        /// Used only by the synchronous `DownloadFile`; `DownloadFileAsync` creates its own client
        /// per request.
        /// </summary>
        private WebClient client = new WebClient();
        private byte[] tempBuff;
        private ManualResetEvent manualEvent;
        private Socket myClientSocket;

        /// <summary>
        /// Last base URL passed to `DownloadFileAsync`; the completion callback strips it from the
        /// request URL to get back the relative path.
        /// </summary>
        private string cdn;
        public FileLoader(Socket socket)
        {
            myClientSocket = socket;
            tempBuff = new byte[4096];
            manualEvent = new ManualResetEvent(false);
        }

        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {

        }

        /// <summary>
        /// 得到文件数据
        /// </summary>
        /// <param name="path"></param>
        /// <param name="url"></param>
        public void GetFileData(string path,string url)
        {
           
            // Paths that resolve outside the working directory get the one-byte 0xff failure
            // reply, keyed by the requested path, and are not read or downloaded.
            if (!IsInBaseFolder(path))
            {
                byte[] failData = new byte[1];
                failData[0] = 0xff;
                SendData(failData, path);
                return;
            }
           
            // Missing files, or files whose local MD5 differs from the server's, are fetched; the
            // reply is then sent later from `DownloadDataCallback`, not here.
            if (!File.Exists(path) || checkDownload(path))
            {
                DownloadFileAsync(url, path);
                return;
            }

            // `LoadFile` returns null on any read error, which becomes the 0xff failure reply.
            byte[] data = LoadFile(path);
            if (data != null)
            {
                SendData(data,path);
            
            }
            else
            {
                byte[] failData = new byte[1];
                failData[0] = 0xff;
                SendData(failData,path);
            }

        }


        /// <summary>
        /// Resolves both the working directory and the path to absolute form and checks a
        /// case-insensitive prefix; paths that cannot be resolved count as outside.
        /// </summary>
        private static bool IsInBaseFolder(string path)
        {
            string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            // The trailing separator stops sibling folders from matching. For example, base
            // `C:\game\` does not prefix `C:\gamedata\x`, while plain `C:\game` would.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                return false;
            }
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private bool checkDownload(string path)
        {
            // Map keys are looked up in lower case, matching `updateFileMD5`'s lower-cased key
            // from the callback.
            string key = path.ToLower();
            if (Program.serverMD5Map == null || Program.localMD5Map == null)
            {
                return false;
            }
            // No server entry, or no loaded maps, means the file is never treated as stale, so an
            // existing local copy is served as is.
            string serverMD5Value = Program.serverMD5Map[key] as string;
            if (serverMD5Value == null)
            {
                return false;
            }
            
            // A server entry with no local entry means the file has not been recorded locally, so
            // it is fetched again.
            string localMD5Value = Program.localMD5Map[key] as string;
            if (localMD5Value == null)
            {
                return true;
            }
            // MD5 strings are compared case-insensitively, so `AB12` and `ab12` count as equal.
            if (localMD5Value.ToLower() != serverMD5Value.ToLower())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records the server's MD5 as the local one for a just-saved file and marks the local list
        /// dirty for the save thread; files with no server entry leave both untouched.
        /// </summary>
        void updateFileMD5(string path)
        {
            // `path` is expected in lower case, as passed from `DownloadDataCallback`.
            string serverMD5Value = Program.serverMD5Map[path] as string;
            if (serverMD5Value != null)
            {
                if (Program.localMD5Map[path] == null)
                {
                    Program.localMD5Map.Add(path, serverMD5Value);
                }
                else
                {
                    Program.localMD5Map[path] = serverMD5Value;
                }

                lock (Program.localmd5ChangeLock)
                {
                    Program.localmd5Change = "1";
                }

            }
        }



        /// <summary>
        /// 加载文件
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        byte[] LoadFile(string path)
        {
            Console.WriteLine("准备读取文件"+path);
            Program.OutputDebugLog("准备读取文件" + path);
            FileStream fs = null;
            BinaryReader r = null;
            byte[] resData = null;
            // Reads the entire file in one call, so the whole file is held in memory; on any
            // failure `resData` stays null.
            try
            {
                 fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                 r = new BinaryReader(fs);
                 resData = r.ReadBytes((int)fs.Length);
            }
            catch(Exception e)
            {

            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
               
            }
            Console.WriteLine("读取文件完毕"+path);
            Program.OutputDebugLog("读取文件完毕" + path);
            return resData;

        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        public void SendData(byte[] data,string key)
        {
            // Frames a reply as a 2-byte key length, the UTF-8 key, a 4-byte data length, then the
            // data, all native-endian. For example, key `a/b.png` (7 bytes) with 100 data bytes
            // sends 2+7+4+100 = 113 bytes. Empty data sends nothing and only logs.
            if (data.Length != 0)
            {

                //发送数据长度
                MemoryStream ms = new MemoryStream();
                byte[] keyByte = Encoding.UTF8.GetBytes(key);
                ms.Write(BitConverter.GetBytes((UInt16)keyByte.Length), 0, 2);//key名字长度
                ms.Write(keyByte, 0, keyByte.Length);//key名字
                ms.Write(BitConverter.GetBytes(data.Length), 0, 4);//加载文件的大小
                ms.Write(data, 0, data.Length);//加载的数据
                ms.Position = 0;
                byte[] reData = new byte[ms.Length];
                ms.Read(reData, 0, (int)ms.Length);

                try
                {
                    // Send errors such as a closed client are swallowed, so the caller cannot tell
                    // whether the client got the reply.
                    myClientSocket.Send(reData);

                }
                catch (Exception e)
                {
                }
                ms.Close();
            }
            else
            {
                try
                {
                    Console.WriteLine("{0}文件下载失败{1}",myClientSocket.RemoteEndPoint.ToString(),key);
                    Program.OutputDebugLog("文件下载失败{1}" + key);
                }
                catch (Exception e)
                {
                   
                }
            }
        }
        /// <summary>
        ///  同步方法，底层socket同步接收字节
        /// </summary>
        /// <param name="file">http://localhost:8088/ccc/</param>
        /// <param name="strFileName">aaa.txt</param>
        /// <returns></returns>
        public byte[] DownloadFile(string file, string strFileName)
        {

            file += strFileName;
            Console.WriteLine("准备下载文件"+file);
            Program.OutputDebugLog("准备下载文件" + file);
            try
            {

                // Only `WebException` is turned into a null result; other exceptions reach the
                // caller.
                return client.DownloadData(file);
            }
            catch (WebException)
            {
                Console.WriteLine("下载文件失败" + file);
                Program.OutputDebugLog("下载文件失败" + file);
                return null;
            }
        }

        /// <summary>
        /// 异步方法，底层socket异步接收字节
        /// </summary>
        /// <param name="cdnurl"></param>
        /// <param name="strFileName"></param>
        public void DownloadFileAsync(string cdnurl, string strFileName)
        {
            // Remembers the base URL so `DownloadDataCallback` can turn the full URL back into the
            // relative file path.
            if (cdn != cdnurl)
            {
                cdn = cdnurl;
            }

            string url = cdnurl + strFileName;
            CWebClient client = new CWebClient(url);
            // The no-cache policy forces each fetch to go to the server rather than a local HTTP
            // cache, so the fetched bytes match the server's current file.
            client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(DownloadDataCallback);
            client.DownloadDataAsyncWithTimeout(new Uri(url));
        }

        public void DownloadDataCallback(object sender, DownloadDataCompletedEventArgs e)
        {
            // The reply and the disk write are skipped entirely if the client has disconnected
            // before the download finished.
            if (myClientSocket == null || !myClientSocket.Connected)
                return;
            Program.OutputDebugLog("DownloadDataCallback");
            // The client's `key` is treated as the full request URL: removing `cdn` from it yields
            // the relative path that was requested.
            string url = (sender as CWebClient).key;


            if (e.Error == null && e.Result.Length > 0 && !e.Cancelled)
            {
                Console.WriteLine("{0}下载文件成功{1}", myClientSocket.RemoteEndPoint.ToString(), url);
                Program.OutputDebugLog("下载文件成功" + url);
                url = url.Replace(cdn,"");
                // The client receives the bytes before they are written to disk, so a failed save
                // still leaves the client served.
                SendData(e.Result, url);

                FileStream fs = null;
                try
                {
                    // The derived path is re-checked against the working directory because it
                    // comes from the URL, not from the validated request path.
                    if (!IsInBaseFolder(url))
                    {
                        throw new IOException("路径不在资源目录内: " + url);
                    }
                    if (File.Exists(url))
                    {
                        File.Delete(url);
                    }
                    // Creates any missing parent folders of the target before writing.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(url)));
                    fs = new FileStream(url, FileMode.Create);
                    fs.Write(e.Result, 0, e.Result.Length);

                    // The MD5 is only updated after the file is written; if the write throws, the
                    // local map keeps its old value and the file is fetched again next time.
                    updateFileMD5(url.ToLower());

                    Console.WriteLine("{0}创建文件成功{1}", myClientSocket.RemoteEndPoint.ToString(), url);
                    Program.OutputDebugLog("创建文件成功" + url);
                }
                catch (Exception exp)
                {
                    string info = "loader:" + exp.Message;
                    Console.WriteLine(info);
                    Program.OutputDebugLog(info);
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }


            }
            else
            {
                // Errors, cancellation and empty bodies all produce the 0xff failure reply under
                // the relative path.
                url = url.Replace(cdn, "");
                byte[] failData = new byte[1];
                failData[0] = 0xff;
                SendData(failData,url);
                Console.WriteLine("{0}下载文件失败{1}", myClientSocket.RemoteEndPoint.ToString(), url);
                Program.OutputDebugLog("下载文件失败" + url);
            }
        }

        /// <summary>
        /// 异步保存文件
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="data">文件数据</param>
        private void AsyncSaveFile(string path, byte[] data)
        {

            // Opens the file in append mode, so data is added after any existing content; the
            // stream is handed to `WriteDone` through the async state.
            FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write);// 创建写入文件 
            fs.BeginWrite(data, 0, data.Length, new AsyncCallback(WriteDone), fs);
        }
        /// <summary>
        /// Completes the asynchronous write and disposes the stream that `AsyncSaveFile` opened.
        /// </summary>
        private void WriteDone(IAsyncResult asr)
        {
            using (Stream stream = (Stream)asr.AsyncState)
            {
                stream.EndWrite(asr);
                stream.Close();
            }
        }
   }
}
