/*
 * Decides whether the launcher executable on disk is a different build from the running one and,
 * if so, hands session state to a newly started copy. InstalledModuleId reads the module version
 * id straight from the file's PE and CLI metadata headers, and ModuleChanged compares it with the
 * loaded module's. Restart opens a uniquely named pipe, starts the executable with that name in a
 * /resume-update: argument, and writes the LauncherResume as one newline-terminated JSON line.
 * Receive, running in the new process, reads that line back. Both sides cap the data at 4096 bytes
 * and fail after fixed timeouts.
 */
namespace FreeStyle.Launcher
{
    public sealed class LauncherUpdatedException : System.Exception
    {
        public LauncherUpdatedException()
        {
        }
    }
    /// <summary>
    /// JavaScriptSerializer moves these public fields by name, so both processes must agree on
    /// them.
    /// </summary>
    public sealed class LauncherResume
    {
        public string Account;
        public string Password;
        public string WebCode;
        public string Client;
        public string Node;
        public bool Remember;
        public bool UpdateOnly;
        public int Resolution;
    }
    internal static class LauncherRestart
    {
        internal static bool ModuleChanged(System.Reflection.Assembly running,string installed)
        {
            return running.ManifestModule.ModuleVersionId!=InstalledModuleId(installed);
        }
        /// <summary>
        /// Any out-of-range header or failed signature check throws InvalidDataException, and the
        /// file is never loaded.
        /// </summary>
        internal static System.Guid InstalledModuleId(string path)
        {
            using(var stream=System.IO.File.OpenRead(path))
            using(var r=new System.IO.BinaryReader(stream))
            {
                if(stream.Length<256||stream.Length>64L*1024*1024)throw new System.IO.InvalidDataException("登录器文件无效。");
                // Offset 60 holds the file offset of the PE signature. The COFF header after it
                // has the section count at +6 and the optional header size at +20.
                stream.Position=60;long peOffset=r.ReadUInt32();
                stream.Position=peOffset;if(r.ReadUInt32()!=0x4550)throw new System.IO.InvalidDataException("登录器文件无效。");
                stream.Position=peOffset+6;int sections=r.ReadUInt16();
                stream.Position=peOffset+20;int optSize=r.ReadUInt16();
                long opt=peOffset+24;stream.Position=opt;int magic=r.ReadUInt16();
                if((magic!=0x10B&&magic!=0x20B)||sections<1||sections>96)throw new System.IO.InvalidDataException("登录器文件无效。");
                // Data directories start 96 bytes into a PE32 optional header and 112 bytes into
                // PE32+. Entry 14 is the CLR header, whose RVA is read here.
                stream.Position=opt+(magic==0x10B?96:112)+14*8;uint clr=r.ReadUInt32();long sectionTable=opt+optSize;
                // Maps an RVA through the section that contains it. For example, RVA 0x2050 in a
                // section at VA 0x2000 with raw pointer 0x200 gives file offset 0x250.
                System.Func<uint,long> offset=(uint rva)=>
                {
                    for(int i=0;i<sections;i++)
                    {
                        long h=sectionTable+i*40;stream.Position=h+8;uint virtualSize=r.ReadUInt32();uint va=r.ReadUInt32();uint raw=r.ReadUInt32();uint ptr=r.ReadUInt32();
                        if(rva>=va&&rva<va+(ulong)System.Math.Max(virtualSize,raw))
                        {
                            long mapped=(long)ptr+rva-va;
                            if(mapped>=0&&mapped<stream.Length)return mapped;
                        }
                    }
                    throw new System.IO.InvalidDataException("登录器文件无效。");
                };
                long com=offset(clr);stream.Position=com+8;uint metaRva=r.ReadUInt32();long meta=offset(metaRva);
                stream.Position=meta;if(r.ReadUInt32()!=0x424A5342)throw new System.IO.InvalidDataException("登录器元数据无效。");
                /*version*/stream.Position=meta+12;uint verLen=r.ReadUInt32();
                if(verLen>1024)throw new System.IO.InvalidDataException("登录器元数据无效。");
                // The version string length is padded to four bytes, so 13 becomes 16. The flags
                // word is then skipped.
                stream.Position=meta+16+((verLen+3)&~3u);
                r.ReadUInt16();
                int streams=r.ReadUInt16();
                if(streams>32)throw new System.IO.InvalidDataException("登录器元数据无效。");
                long table=0,guids=0;uint guidSize=0;
                for(int i=0;i<streams;i++)
                {
                    // Each stream header holds an offset from the metadata root, a size and a
                    // null-terminated name padded to four bytes.
                    uint sOff=r.ReadUInt32(),sSize=r.ReadUInt32();var name=new System.Text.StringBuilder();
                    byte b;while((b=r.ReadByte())!=0){if(name.Length>=32)throw new System.IO.InvalidDataException("登录器元数据无效。");name.Append((char)b);}
                    stream.Position=(stream.Position+3)&~3L;
                    if(name.ToString()=="#~"||name.ToString()=="#-")table=meta+sOff;
                    if(name.ToString()=="#GUID"){guids=meta+sOff;guidSize=sSize;}
                }
                if(table==0||guids==0||table+24>stream.Length)throw new System.IO.InvalidDataException("登录器元数据无效。");
                // Heap size flags sit at offset 6 and the valid-table mask at offset 8. One row
                // count follows for each set bit.
                stream.Position=table+6;int heapSizes=r.ReadByte();r.ReadByte();ulong valid=r.ReadUInt64();r.ReadUInt64();
                if((valid&1)==0)throw new System.IO.InvalidDataException("登录器元数据无效。");
                for(int i=0;i<64;i++)if(((long)valid&(1L<<i))!=0)
                {
                    uint rows=r.ReadUInt32();
                    // Table 0 is Module, which needs exactly one row. That row comes first after
                    // the counts.
                    if(i==0&&rows!=1)throw new System.IO.InvalidDataException("登录器元数据无效。");
                }
                // Skips the row's 2-byte Generation and its Name index, which is 4 bytes when heap
                // bit 0 is set.
                stream.Position+=2+((heapSizes&1)!=0?4:2);
                // GUID indexes are 1-based and 16 bytes each, so index 1 reads at the heap start
                // and index 3 at +32.
                uint mvidIndex=(heapSizes&2)!=0?r.ReadUInt32():r.ReadUInt16();long mvid=guids+16L*(mvidIndex-1L);
                if(mvidIndex==0||16UL*mvidIndex>guidSize||mvid+16>stream.Length)throw new System.IO.InvalidDataException("登录器元数据无效。");
                stream.Position=mvid;return new System.Guid(r.ReadBytes(16));
            }
        }
        /// <summary>
        /// Compares the loaded assembly with the file at its own location, and throws if that file
        /// can't be parsed.
        /// </summary>
        internal static bool Required()
        {
            var assembly=typeof(Api).Assembly;
            return ModuleChanged(assembly,assembly.Location);
        }
        /// <summary>
        /// Reads a faulted task's Exception so that tasks abandoned after a timeout count as
        /// observed.
        /// </summary>
        private static void Observe(System.Threading.Tasks.Task task)
        {
            task.ContinueWith(t=>{var ignored=t.Exception;},System.Threading.Tasks.TaskContinuationOptions.NotOnRanToCompletion|System.Threading.Tasks.TaskContinuationOptions.NotOnCanceled|System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
        }
        internal static async System.Threading.Tasks.Task Restart(LauncherResume state)
        {
            string name="fs-launcher-"+System.Guid.NewGuid().ToString("N");
            string executable=typeof(Api).Assembly.Location;
            using(var pipe=NativeHandoff.CreatePipe(name))
            {
                // Waiting for the connection starts before the child launches, so an early connect
                // is not missed. Process.Start runs on the thread pool so a slow start can be
                // abandoned after 15 seconds.
                var connected=System.Threading.Tasks.Task.Factory.FromAsync(pipe.BeginWaitForConnection,pipe.EndWaitForConnection,null);
                Observe(connected);
                var started=System.Threading.Tasks.Task.Run(()=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable,"/resume-update:"+name){WorkingDirectory=System.IO.Path.GetDirectoryName(executable),UseShellExecute=false}));
                Observe(started);
                if(await System.Threading.Tasks.Task.WhenAny(started,System.Threading.Tasks.Task.Delay(15000))!=started)throw new System.IO.IOException("新登录器启动超时，请关闭登录器后重新打开。");
                using(var child=await started)
                {
                    if(child==null)throw new System.IO.IOException("无法重新启动登录器。");
                    if(await System.Threading.Tasks.Task.WhenAny(connected,System.Threading.Tasks.Task.Delay(15000))!=connected)throw new System.IO.IOException("新登录器未完成交接，请重新打开登录器。");
                    await connected;
                    // The newline marks the end for Read, and the 4096-byte cap matches Read's
                    // limit.
                    byte[] bytes=System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state)+"\n");
                    if(bytes.Length>4096)throw new System.IO.IOException("登录器交接资料过长。");
                    var transfer=pipe.WriteAsync(bytes,0,bytes.Length);Observe(transfer);
                    if(await System.Threading.Tasks.Task.WhenAny(transfer,System.Threading.Tasks.Task.Delay(10000))!=transfer)throw new System.IO.IOException("登录器交接超时，请重新打开登录器。");await transfer;
                }
            }
        }
        internal static async System.Threading.Tasks.Task<LauncherResume> Receive(string name)
        {
            // Accepts only the form Restart builds: the prefix plus a GUID in N format, which is
            // 32 lowercase hex digits.
            if(!System.Text.RegularExpressions.Regex.IsMatch(name??"","\\Afs-launcher-[0-9a-f]{32}\\z"))throw new System.InvalidOperationException("登录器重启参数无效。");
            using(var pipe=new System.IO.Pipes.NamedPipeClientStream(".",name,System.IO.Pipes.PipeDirection.In,System.IO.Pipes.PipeOptions.Asynchronous))
            {
                await System.Threading.Tasks.Task.Run(()=>pipe.Connect(10000));
                var receiving=Read(pipe);Observe(receiving);
                if(await System.Threading.Tasks.Task.WhenAny(receiving,System.Threading.Tasks.Task.Delay(10000))!=receiving)throw new System.IO.IOException("登录器重启交接超时，请重新登录。");
                return await receiving;
            }
        }
        /// <summary>
        /// Reads until a chunk ends in a newline byte. Reaching end of stream first, or going over
        /// 4096 bytes, throws IOException.
        /// </summary>
        private static async System.Threading.Tasks.Task<LauncherResume> Read(System.IO.Stream pipe)
        {
            using(var ms=new System.IO.MemoryStream())
            {
                byte[] buffer=new byte[512];
                while(true)
                {
                    int read=await pipe.ReadAsync(buffer,0,buffer.Length);
                    if(read==0)throw new System.IO.IOException("登录器重启交接中断，请重新登录。");
                    ms.Write(buffer,0,read);
                    if(ms.Length>4096)throw new System.IO.IOException("登录器重启资料无效。");
                    if(buffer[read-1]==10)break;
                }
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<LauncherResume>(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }
    public sealed class RegistrationCodeReply
    {
        public bool Ok; public string QQ,Code,Message;
    }
}
